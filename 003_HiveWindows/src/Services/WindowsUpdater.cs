/*
 * Runs in the newly downloaded copy. It waits for the installed copy to exit, backs it up and
 * installs itself. It then starts the installed executable with a random health token and waits
 * for that process to write the matching file through AcknowledgeHealth. If the file appears, the
 * backup is deleted and the run ends with code 0. Otherwise the new process is killed, the backup
 * is moved back and started, and an error box ends the run with code 1.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace Hive.Windows.Services;

/// <summary>
/// Replaces the installed app with this newly downloaded copy, and puts the old one back where the
/// new one does not report healthy within a minute.
/// </summary>
public static class WindowsUpdater
{
    public static Version CurrentVersion { get; } = typeof(WindowsUpdater).Assembly.GetName().Version!;

    private static string HealthPath(string token) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hive", "Gateway", "update-health-" + token);

    /// <summary>Run by the updated copy once its main window is loaded.</summary>
    public static void AcknowledgeHealth(string token)
    {
        // Only 32 hex digits are accepted, the form Apply generates from 16 random bytes, so the
        // token contributes nothing but hex to the file name.
        if (token.Length != 32 || !token.All(char.IsAsciiHexDigit)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(HealthPath(token))!);
        File.WriteAllText(HealthPath(token), CurrentVersion.ToString(3));
    }

    public static async void Apply(string[] args)
    {
        var installed = Path.Combine(InstallerWindow.InstallFolder, "HiveGateway.exe");
        var backup = installed + ".backup";
        try
        {
            // The installed copy closes itself after starting this one; it gets a minute to do so.
            for (int wait = 0; Running(installed); wait++)
            {
                if (wait == 120) throw new InvalidOperationException("Close Hive Gateway to finish the update.");
                await Task.Delay(500);
            }
            // The backup overwrites any left by an earlier run; it is absent on a first install,
            // which later leaves nothing to restore.
            if (File.Exists(installed)) File.Copy(installed, backup, true);
            await Task.Run(InstallerWindow.InstallApplication);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            using var updated = Process.Start(new ProcessStartInfo(installed, "--update-health=" + token) { UseShellExecute = false })
                ?? throw new InvalidOperationException("The updated Hive Gateway could not start.");
            // Polls up to 120 times at 500 ms, about 60 seconds, stopping as soon as the health
            // file exists.
            for (int wait = 0; wait < 120 && !File.Exists(HealthPath(token)); wait++) await Task.Delay(500);
            if (File.Exists(HealthPath(token)))
            {
                File.Delete(HealthPath(token));
                if (File.Exists(backup)) File.Delete(backup);
                Application.Current.Shutdown(0);
                return;
            }
            // The unhealthy copy is stopped and awaited before the move so its executable can be
            // replaced.
            if (!updated.HasExited) { updated.Kill(); await updated.WaitForExitAsync(); }
            if (!File.Exists(backup)) throw new InvalidOperationException("The updated Hive Gateway did not start.");
            File.Move(backup, installed, true);
            Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false })?.Dispose();
            throw new InvalidOperationException("The updated Hive Gateway did not start. The previous version was restored.");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Hive Gateway update", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }

    private static bool Running(string executable)
    {
        foreach (var process in Process.GetProcessesByName("HiveGateway"))
            using (process)
            {
                // Skips this process, which may itself be running under the name HiveGateway.
                if (process.Id == Environment.ProcessId) continue;
                // Reading MainModule of a process belonging to another account or a higher
                // integrity level can throw Win32Exception; such processes count as not matching.
                try { if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (System.ComponentModel.Win32Exception) { }
            }
        return false;
    }
}
