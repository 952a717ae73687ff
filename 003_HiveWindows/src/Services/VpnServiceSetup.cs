/*
 * Runs service installation or removal in a second, elevated process. Install or Remove starts
 * this executable through the runas verb with a mode flag and the current account's SID, then
 * waits for that process to exit. In that process Bootstrap reads the flag and SID back and either
 * installs the embedded service with its signed manifest or removes it. It then ends the app with
 * exit code 0 or 1, which RunElevated turns into success or an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Hive.Core;
using Hive.Vpn;

namespace Hive.Windows.Services;

/// <summary>
/// Installs or removes the VPN service through one elevated run of this executable for the current
/// Windows account. The vendor-signed service and its manifest are resources of official builds only.
/// </summary>
public static class VpnServiceSetup
{
    public static Task Install() => RunElevated("--setup-vpn-service");

    public static Task Remove() => RunElevated("--remove-vpn-service");

    private static async Task RunElevated(string mode)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Appends the current account's SID after the mode flag; Bootstrap reads it back as the
        // argument following the flag and passes it on as the owner.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The application path is unavailable."))
            { UseShellExecute = true, Verb = "runas", Arguments = mode + " " + identity.User!.Value };
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException("VPN service setup could not start.");
        }
        catch (Win32Exception)
        {
            // Starting with the runas verb throws Win32Exception when elevation is not granted,
            // for example when the prompt is declined.
            throw new InvalidOperationException("Windows administrator approval is needed to set up the VPN service.");
        }
        using (process)
        {
            await process.WaitForExitAsync();
            // A nonzero code comes from Bootstrap's Shutdown(1), after it has already shown its
            // own error box.
            if (process.ExitCode != 0) throw new InvalidOperationException("VPN service setup did not finish.");
        }
    }

    /// <summary>The elevated run: installs or removes the service, then ends the app with 0 or 1.</summary>
    public static async void Bootstrap(string[] args)
    {
        bool setup = args.Contains("--setup-vpn-service");
        // Takes the argument right after the first mode flag, so ["--remove-vpn-service", sid]
        // yields sid; with nothing after the flag the owner becomes empty.
        string ownerSid = args.SkipWhile(a => a is not ("--setup-vpn-service" or "--remove-vpn-service")).Skip(1).FirstOrDefault() ?? "";
        try
        {
            if (setup)
            {
                var assembly = typeof(VpnServiceSetup).Assembly;
                await using var payload = assembly.GetManifestResourceStream("Hive.VpnService.exe");
                await using var manifest = assembly.GetManifestResourceStream("Hive.VpnService.json");
                // Both embedded resources must be present, since Install needs the executable
                // stream and the deserialized manifest together.
                if (payload is null || manifest is null)
                    throw new InvalidOperationException("This build does not contain the signed VPN service. Install an official Hive build.");
                await ServiceInstallation.Install(payload, await JsonSerializer.DeserializeAsync<SignedServiceUpdate>(manifest, Json.Options)
                    ?? throw new InvalidDataException("The VPN service manifest is invalid."), ownerSid);
            }
            else await ServiceInstallation.Remove(ownerSid);
            Application.Current.Shutdown(0);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Hive Gateway · VPN service", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }
}
