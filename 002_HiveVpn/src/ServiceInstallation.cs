/*
 * Installs, updates, repairs and removes the HiveGatewayVpn Windows service from a signed payload,
 * using the registry, ServiceController, direct advapi32 calls and sc.exe. Install streams the
 * payload to a temporary file, verifies it against the signed manifest, stops the running service,
 * copies the binary into a versioned folder, writes the owner registration and registers the
 * service. If any step after the stop fails, Install points the service back at the previous
 * binary. Stop, Start and Remove first check the registered ImagePath with ValidateInstalledPath,
 * so they refuse a service whose executable sits outside the expected layout.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Hive.Core;
using Microsoft.Win32;

namespace Hive.Vpn;

public static class ServiceInstallation
{
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint OpenSCManager(string? machine, string? database, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint OpenService(nint manager, string name, uint access);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(nint service);
    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(nint handle);
    /// <summary>
    /// Deletes a service entry that exists but has a blank or missing ImagePath, then polls Exists
    /// 40 times at 250 ms, about 10 seconds, until the entry disappears. A registration with a
    /// non-blank ImagePath returns at once untouched.
    /// </summary>
    static async Task RepairEmptyRegistration()
    {
        ServiceFiles.RequireAdministrator();
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HiveGatewayVpn"))
            if (!string.IsNullOrWhiteSpace(key?.GetValue("ImagePath") as string)) return;
        using (var controller = new ServiceController("HiveGatewayVpn"))
            if (controller.Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("The incomplete Hive service must be stopped before repair.");
        // Only connect access (0x1) is asked of the service control manager; the delete right is
        // requested per service below.
        var manager = OpenSCManager(null, null, 0x00000001);
        if (manager == 0) throw new System.ComponentModel.Win32Exception();
        try
        {
            const uint deleteAccess = 0x00010000;
            const int notInstalled = 1060, pendingDelete = 1072;
            var service = OpenService(manager, "HiveGatewayVpn", deleteAccess);
            if (service == 0)
            {
                var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // Error 1060 (service does not exist) and 1072 (already marked for deletion) both
                // mean the entry is already going, so neither is treated as a failure.
                if (error is not notInstalled and not pendingDelete)
                    throw new System.ComponentModel.Win32Exception(error);
            }
            else
            {
                try
                {
                    // DeleteService only marks the entry for deletion, and it lingers while
                    // handles stay open, which is why the polling loop follows.
                    if (!DeleteService(service)
                        && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != pendingDelete)
                        throw new System.ComponentModel.Win32Exception();
                }
                finally { CloseServiceHandle(service); }
            }
        }
        finally { CloseServiceHandle(manager); }
        for (var attempt = 0; attempt < 40; attempt++)
        {
            if (!Exists) return;
            await Task.Delay(250);
        }
        throw new InvalidOperationException("Windows is still holding the old empty Hive service. Close Windows Services and Hive, then retry setup. A Windows restart may be needed if the entry remains locked.");
    }
    /// <summary>
    /// Reading Status throws InvalidOperationException when no service of that name is registered,
    /// which turns the read into an existence test.
    /// </summary>
    public static bool Exists { get { using var s = new ServiceController("HiveGatewayVpn"); try { _ = s.Status; return true; } catch (InvalidOperationException) { return false; } } }
    /// <summary>
    /// Runs sc.exe from the system folder with each argument added separately. A non-zero exit code
    /// becomes an exception carrying the trimmed stdout and stderr text. Waiting past 30 seconds
    /// cancels the wait and throws.
    /// </summary>
    public static async Task Sc(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not open Windows service management.");
        // Both streams are read before waiting so a full pipe buffer cannot block the child
        // process.
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await process.WaitForExitAsync(timeout.Token);
        if (process.ExitCode != 0) throw new InvalidOperationException("Windows service operation failed: " + (await output + await error).Trim());
    }
    public static async Task Stop()
    {
        if (!Exists) return;
        ValidateInstalledPath();
        using var service = new ServiceController("HiveGatewayVpn");
        if (service.Status is ServiceControllerStatus.Stopped) return;
        // A service already in StopPending is not sent another stop; both paths then wait up to 35
        // seconds for Stopped.
        if (service.Status is not ServiceControllerStatus.StopPending) service.Stop();
        await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(35)));
    }
    public static async Task Start()
    {
        ValidateInstalledPath();
        using var service = new ServiceController("HiveGatewayVpn");
        if (service.Status is ServiceControllerStatus.Running) return;
        service.Start();
        await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35)));
    }
    public static string ValidateInstalledPath()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HiveGatewayVpn");
        // Surrounding quotes are removed, since the service is registered with a quoted binPath.
        var raw = (key?.GetValue("ImagePath") as string)?.Trim().Trim('"') ?? throw new InvalidDataException("VPN service is not installed.");
        var path = Path.GetFullPath(raw);
        // Accepts only a path of the form Root\<version>\HiveVpnService.exe. For example,
        // Root\1.4.0\HiveVpnService.exe passes, while Root\HiveVpnService.exe fails because its
        // parent folder name "Root" is not a version.
        if (!path.StartsWith(Path.GetFullPath(ServiceFiles.Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path) != "HiveVpnService.exe" || !Version.TryParse(Path.GetFileName(Path.GetDirectoryName(path)), out _)) throw new InvalidDataException("The existing VPN service has an unexpected executable. Ask your administrator to repair it.");
        ServiceFiles.RejectLinks(Path.GetDirectoryName(path));
        return path;
    }
    public static async Task Install(Stream payload, SignedServiceUpdate manifest, string ownerSid)
    {
        ServiceFiles.RequireAdministrator(); ServiceFiles.ValidateSid(ownerSid);
        ServiceUpdateTrust.Verify(manifest, DateTimeOffset.UtcNow);
        if (manifest.Version != ServiceFiles.Version) throw new InvalidDataException("The embedded service and installer versions differ.");
        ServiceFiles.SecureDirectory(Path.GetDirectoryName(ServiceFiles.Root)!, true);
        ServiceFiles.SecureDirectory(ServiceFiles.Root, true);
        ServiceFiles.SecureDirectory(Path.GetDirectoryName(ServiceFiles.Data)!); ServiceFiles.SecureDirectory(ServiceFiles.Data);
        // Existing state files beside the data folder are re-protected before anything else reads
        // them.
        foreach (var name in new[] { "vpn-state.json", "Hive.conf.dpapi" }) { var path = Path.Combine(Path.GetDirectoryName(ServiceFiles.Data)!, name); if (File.Exists(path)) ServiceFiles.ProtectFile(path); }
        // An existing registration owned by a different SID blocks installation, so only the
        // recorded account can update the service.
        if (File.Exists(ServiceFiles.RegistrationPath) && ServiceFiles.Registration().OwnerSid != ownerSid)
            throw new InvalidOperationException("This service belongs to another Windows account. Have your administrator remove it before registering this account.");
        var target = ServiceFiles.Executable(manifest.Version);
        ServiceFiles.SecureDirectory(Path.GetDirectoryName(target)!, true);
        var tempBinary = Path.Combine(ServiceFiles.Data, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            await using (var file = new FileStream(tempBinary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536]; long copied = 0;
                // The copy stops as soon as the byte count passes the signed size, so an oversized
                // stream is rejected before it is fully written. The hash check then runs on the
                // completed file.
                int read; while ((read = await payload.ReadAsync(buffer)) > 0) { copied += read; if (copied > manifest.Size) throw new InvalidDataException("Embedded service exceeded its signed size."); await file.WriteAsync(buffer.AsMemory(0, read)); }
                file.Flush(true);
            }
            await ServiceUpdateTrust.VerifyFile(manifest, tempBinary);
            ServiceFiles.ProtectFile(tempBinary);
            // A blank-ImagePath entry is deleted first, so Exists may become false and the code
            // takes the create branch below.
            if (Exists) await RepairEmptyRegistration();
            var installedPath = Exists ? ValidateInstalledPath() : null;
            // The version is read from the installed folder name, which ValidateInstalledPath has
            // already proved parses.
            if (installedPath != null && Version.Parse(Path.GetFileName(Path.GetDirectoryName(installedPath)!)!) > Version.Parse(manifest.Version)) throw new InvalidOperationException("Hive will not downgrade an installed VPN service.");
            if ((await VpnEngine.TunnelRunning() || (await BrokerClient.TryStatus())?.Running == true)) throw new InvalidOperationException("Disconnect the PLC VPN before setting up or repairing its service.");
            await Stop();
            try
            {
                // The copied target is verified again, because it can differ from the temporary
                // file that was checked earlier.
                File.Copy(tempBinary, target, true); ServiceFiles.ProtectFile(target, true);
                await ServiceUpdateTrust.VerifyFile(manifest, target);
                var registration = Path.Combine(ServiceFiles.Data, Guid.NewGuid().ToString("N") + ".json");
                await using (var file = new FileStream(registration, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    await System.Text.Json.JsonSerializer.SerializeAsync(file, new ServiceRegistration(ownerSid));
                // The registration is written under a random name and then moved over the real
                // path, so readers never see a half-written file.
                ServiceFiles.ProtectFile(registration); File.Move(registration, ServiceFiles.RegistrationPath, true);
                if (installedPath == null) await Sc("create", "HiveGatewayVpn", "binPath=", "\"" + target + "\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "Hive Gateway VPN");
                else await Sc("config", "HiveGatewayVpn", "binPath=", "\"" + target + "\"", "start=", "auto", "obj=", "LocalSystem");
                await Sc("description", "HiveGatewayVpn", "Manages approved Hive PLC VPN connections for the registered Windows account.");
                // Protected DACL: authenticated users may query config and status, interrogate and
                // read the descriptor; SYSTEM and Administrators get full access.
                await Sc("sdset", "HiveGatewayVpn", "D:P(A;;CCLCLORC;;;AU)(A;;FA;;;SY)(A;;FA;;;BA)");
                // The failure counter resets after 86400 seconds, and the service restarts after
                // 5, 15 and then 60 seconds.
                await Sc("failure", "HiveGatewayVpn", "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000");
                await Start();
            }
            catch
            {
                // Rollback only happens when a previous, different binary still exists; a newly
                // created service is left as it is, and the original exception is rethrown.
                if (installedPath is not null && installedPath != target && File.Exists(installedPath)) { await Sc("config", "HiveGatewayVpn", "binPath=", "\"" + installedPath + "\""); await Start(); }
                throw;
            }
        }
        finally
        {
            // The temporary copy is deleted on every path, including success.
            if (File.Exists(tempBinary)) File.Delete(tempBinary);
        }
    }
    public static async Task Remove(string ownerSid)
    {
        ServiceFiles.RequireAdministrator(); ServiceFiles.ValidateSid(ownerSid);
        if (!Exists) return;
        // The owner check runs before anything is stopped, so a mismatched SID leaves the running
        // service and tunnel alone.
        if (ServiceFiles.Registration().OwnerSid != ownerSid) throw new UnauthorizedAccessException("The service belongs to another Windows account.");
        ValidateInstalledPath();
        await Stop();
        await new VpnEngine().Disconnect();
        // The service is deleted only after it has stopped and the tunnel has been disconnected.
        await Sc("delete", "HiveGatewayVpn");
    }
}
