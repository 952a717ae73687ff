/*
 * Handles process startup by routing on command-line arguments. Development test flags end the app
 * with exit code 1. Past that point, a handler logs unhandled UI exceptions to a temp file and
 * keeps the app running. Service setup, update, uninstall and install arguments each run their own
 * path and return. Otherwise the code checks the profile name, awaits the licence gate, then
 * builds and shows the main window for that profile.
 */
using System.Text.Json;
using System.IO;
using System.Windows;
using Hive.Licensing.Windows;
using Hive.Windows.Services;

namespace Hive.Windows;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Any of these flags ends startup before the other arguments are read.
        if (e.Args.Any(a => a is "--smoke" or "--ui-tour" or "--approval-smoke" or "--approval-request-only" or "--approval-resume" || a.StartsWith("--server-loopback=", StringComparison.Ordinal) || a.StartsWith("--output=", StringComparison.Ordinal)))
        {
            MessageBox.Show("Development test commands are unavailable in the distributed app.", "Hive Gateway");
            Shutdown(1);
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "HiveGateway-error.log"), DateTimeOffset.Now + " " + args.Exception + Environment.NewLine);
            MessageBox.Show(args.Exception.Message, "Hive Gateway", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the log line and message
            // box.
            args.Handled = true;
        };
        if (e.Args.Contains("--setup-vpn-service") || e.Args.Contains("--remove-vpn-service")) { VpnServiceSetup.Bootstrap(e.Args); return; }
        if (e.Args.Contains("--apply-update"))
        {
            WindowsUpdater.Apply(e.Args);
            return;
        }
        if (e.Args.Contains("--uninstall")) { _ = RemoveApplication(); return; }
        // A process whose file name starts with the setup prefix opens the installer even without
        // --install.
        if (e.Args.Contains("--install") || Path.GetFileNameWithoutExtension(Environment.ProcessPath)!.StartsWith("HiveGateway-Setup", StringComparison.OrdinalIgnoreCase))
        { MainWindow = new InstallerWindow(); MainWindow.Show(); return; }
        var profileArgument = e.Args.FirstOrDefault(a => a.StartsWith("--profile="));
        // Skips the 10-character "--profile=" prefix, so "--profile=work" gives "work"; with no
        // such argument the value stays null.
        var profileArgumentValue = profileArgument?[10..];
        // Rejects names longer than 40 characters or holding anything but letters, digits and
        // hyphens; an empty name passes.
        if (profileArgumentValue is { Length: > 40 } || profileArgumentValue?.Any(c => !char.IsLetterOrDigit(c) && c != '-') == true)
        { MessageBox.Show("Profile names may contain only letters, digits and hyphens.", "Hive Gateway"); Shutdown(1); return; }
        // Closing a window during the licence check then cannot end the process before the main
        // window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var session = await LicenseGate.EnsureAsync("hive-vpn", "Hive VPN Client");
        if (session is null) { Shutdown(1); return; }
        var window = new MainWindow(new SettingsStore(profileArgumentValue));
        if (e.Args.Contains("--startup")) window.WindowState = WindowState.Minimized;
        MainWindow = window; ShutdownMode = ShutdownMode.OnMainWindowClose;
        session.Attach(window, window.StopForLicenseAsync, VpnService.RefreshLicense);
        { var health = e.Args.FirstOrDefault(a => a.StartsWith("--update-health="))?[16..];
          // The health value is acknowledged only once the window has loaded.
          if (health != null) window.Loaded += (_, _) => WindowsUpdater.AcknowledgeHealth(health); }
        window.Show();
    }

    async Task RemoveApplication()
    {
        // An uninstall failure is shown to the user, and shutdown follows either way.
        try { await InstallerWindow.Uninstall(); }
        catch (Exception error) { MessageBox.Show(error.Message, "Hive Gateway"); }
        Shutdown();
    }
}
