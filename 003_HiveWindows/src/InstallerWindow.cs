/*
 * Shows a fixed-size window that installs the application for the current user and also provides
 * the static install and uninstall routines. Clicking the install button can first set up the VPN
 * service, then runs InstallApplication on a worker thread. InstallApplication copies the running
 * executable into a per-user folder, adds a Start menu shortcut and writes a per-user uninstall
 * registry entry. Uninstall undoes these steps through a hidden PowerShell script that waits for
 * the current process to exit before deleting files.
 */
using Hive.Licensing.Windows;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Hive.Windows.Services;

namespace Hive.Windows;

public sealed class InstallerWindow : Window
{
    /// <summary>
    /// Registry path under HKCU shared by InstallApplication, which creates the key, and the
    /// uninstall script, which deletes it.
    /// </summary>
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyteRo.HiveGateway";
    private readonly TextBlock _status = new() { Text = "Ready to install.", Foreground = Brushes.DimGray, Margin = new(0, 18, 0, 0) };
    private readonly CheckBox _vpnService = new() { Content = "Set up VPN service (one-time Windows administrator approval)", IsChecked = true, Margin = new(0, 18, 0, 0) };
    private readonly Button _install = new() { Content = "Install Hive Gateway", Margin = new(0, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Recomputed on every read from the LocalApplicationData folder, so it always follows the
    /// current user's profile.
    /// </summary>
    internal static string InstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Hive Gateway");

    public InstallerWindow()
    {
        // Pulls the implicit Window style from application resources; FindResource throws if no
        // such resource is defined.
        Style = (Style)FindResource(typeof(Window));
        Title = "Install Hive Gateway";
        Width = 590; Height = 560;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        var panel = new StackPanel();
        Content = new Border { Background = Brushes.White, Padding = new(34), Child = panel };
        panel.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/hive-logo.png")), Width = 190, Height = 73, HorizontalAlignment = HorizontalAlignment.Left });
        panel.Children.Add(new TextBlock { Text = "Install Hive Gateway", FontSize = 27, FontWeight = FontWeights.SemiBold, Margin = new(0, 22, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "PLC VPN access, automatic discovery and attended remote support for Windows 10/11.", Foreground = Brushes.DimGray, Margin = new(0, 12, 0, 0), FontSize = 14 });
        panel.Children.Add(new TextBlock { Text = $"Install location\n{InstallFolder}", Margin = new(0, 18, 0, 0), Foreground = Brushes.DimGray, FontSize = 11 });
        panel.Children.Add(_vpnService);
        _install.Style = (Style)FindResource("Primary");
        panel.Children.Add(_install);
        panel.Children.Add(_status);
        // Version shown as major.minor.build, the same three-part form written to DisplayVersion.
        panel.Children.Add(new TextBlock { Text = $"Sample Vendor · vendor.example · Engineering preview {WindowsUpdater.CurrentVersion.ToString(3)}", FontSize = 10, Foreground = Brushes.Gray, Margin = new(0, 18, 0, 0) });
        _install.Click += async (_, _) =>
        {
            // The button label doubles as state: after a successful install it reads the open
            // label, so the next click starts the installed copy and closes this window.
            if (_install.Content.ToString() is { } label && label == "Open Hive Gateway")
            {
                Process.Start(new ProcessStartInfo(Path.Combine(InstallFolder, "HiveGateway.exe")) { UseShellExecute = true });
                Close();
                return;
            }
            // Disabled while awaiting, so repeated clicks cannot start a second install.
            _install.IsEnabled = false;
            try
            {
                // The service step runs first; if it throws, the application files are never
                // copied and the catch block reports the error.
                if (_vpnService.IsChecked == true)
                {
                    _status.Text = "Approve Windows service setup once. Daily use runs normally.";
                    await VpnServiceSetup.Install();
                }
                _status.Text = "Installing Hive Gateway…";
                // File, COM and registry work runs off the UI thread; the awaits resume on the
                // dispatcher, so the status updates that follow are made on the UI thread.
                await Task.Run(InstallApplication);
                _status.Text = "Installed. Open Hive normally. Existing computer approval is retained; new computers request approval.";
                _install.Content = "Open Hive Gateway";
            }
            catch (Exception exception)
            {
                _status.Text = "Installation could not finish: " + exception.Message;
            }
            finally { _install.IsEnabled = true; }
        };
    }

    internal static void InstallApplication()
    {
        // Throws before touching the disk if the resolved folder does not match the
        // LocalApplicationData path, compared case-insensitively.
        var directory = Path.GetFullPath(InstallFolder);
        var expectedDirectory = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Hive Gateway"));
        if (!string.Equals(directory, expectedDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invalid application installation directory.");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "HiveGateway.exe");
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Installer path is unavailable.");
        // Skips the copy when the installer is already the installed executable, since the running
        // file cannot be copied over itself; otherwise an existing copy is overwritten.
        if (!string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase)) File.Copy(source, target, true);
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Hive Gateway");
        Directory.CreateDirectory(programs);
        // The WScript.Shell COM object is reached through dynamic; each COM object is released in
        // a finally even if Save throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcut creation is unavailable."))!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(Path.Combine(programs, "Hive Gateway.lnk"));
            // Icon index 0 of the installed executable is used as the shortcut icon.
            try { shortcut.TargetPath = target; shortcut.WorkingDirectory = directory; shortcut.IconLocation = target + ",0"; shortcut.Save(); }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        // Writing this HKCU key lists the application under installed apps; NoModify and NoRepair
        // set to 1 hide the modify and repair options.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "Hive Gateway");
        key.SetValue("DisplayVersion", WindowsUpdater.CurrentVersion.ToString(3));
        key.SetValue("Publisher", "Sample Vendor");
        key.SetValue("URLInfoAbout", "https://vendor.example");
        key.SetValue("InstallLocation", directory);
        key.SetValue("DisplayIcon", target);
        // The path is quoted so spaces in the profile path survive, and --uninstall is passed as
        // the argument.
        key.SetValue("UninstallString", $"\"{target}\" --uninstall");
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
    }

    internal static async Task Uninstall()
    {
        // Uninstall only proceeds when the current process is the installed executable itself.
        var directory = InstallFolder; var executable = Path.Combine(Path.GetFullPath(directory), "HiveGateway.exe");
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), executable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Run uninstall from the installed application's Windows Apps entry.");
        foreach (var running in Process.GetProcessesByName("HiveGateway"))
        {
            // Other processes running the installed executable block uninstall; processes whose
            // main module cannot be read throw Win32Exception and are skipped.
            using (running) { if (running.Id == Environment.ProcessId) continue; try { if (string.Equals(running.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Close Hive Gateway before uninstalling."); } catch (System.ComponentModel.Win32Exception) { } }
        }
        // Returns without changing anything unless the user answers Yes.
        if (MessageBox.Show("Uninstall Hive Gateway? Saved device identity will be kept. Disconnect the PLC VPN before uninstalling.", "Hive Gateway", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (Hive.Vpn.ServiceInstallation.Exists) await VpnServiceSetup.Remove();
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Hive Gateway");
        // The script stops at the first error. It removes only the executable, then removes each
        // folder only if it is left empty. It deletes the Run value only when that value matches
        // the exact startup command for this executable.
        var script = $$"""
        $ErrorActionPreference = 'Stop'
        Wait-Process -Id {{Environment.ProcessId}} -ErrorAction SilentlyContinue
        $target = {{PowerShellLiteral(directory)}}
        $expected = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs\Hive Gateway'
        if ([IO.Path]::GetFullPath($target) -ne [IO.Path]::GetFullPath($expected)) { throw 'Invalid uninstall directory' }
        Remove-Item -LiteralPath {{PowerShellLiteral(executable)}} -Force
        if ((Get-ChildItem -LiteralPath $target -Force | Measure-Object).Count -eq 0) { Remove-Item -LiteralPath $target }
        $shortcutFolder = {{PowerShellLiteral(programs)}}
        $shortcut = Join-Path $shortcutFolder 'Hive Gateway.lnk'
        if (Test-Path -LiteralPath $shortcut) { Remove-Item -LiteralPath $shortcut }
        if ((Get-ChildItem -LiteralPath $shortcutFolder -Force | Measure-Object).Count -eq 0) { Remove-Item -LiteralPath $shortcutFolder }
        Remove-Item -LiteralPath 'HKCU:\{{UninstallKey}}'
        $runKey = Get-Item -LiteralPath 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -ErrorAction SilentlyContinue
        if ($runKey -and $runKey.GetValue('HiveGateway') -eq ('"' + {{PowerShellLiteral(executable)}} + '" --startup')) { $runKey.DeleteValue('HiveGateway', $false) }
        """;
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used;
        // this avoids quoting the multi-line script on the command line.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) info.ArgumentList.Add(argument);
        // Not awaited: the script first waits for this process id to exit, so the executable is
        // deleted only after this process ends.
        Process.Start(info);
    }

    /// <summary>
    /// Wraps text in single quotes and doubles any embedded quote, so it's becomes 'it''s' and
    /// PowerShell treats it as a literal string.
    /// </summary>
    internal static string PowerShellLiteral(string text) => "'" + text.Replace("'", "''") + "'";
}
