/*
 * Runs one VPN connection, with a semaphore so Connect and Disconnect never overlap. A gateway
 * descriptor starts a UserspaceGatewayProcess, which is held in _gateway. A technician descriptor
 * is written to a protected configuration file and installed as a WireGuard tunnel service, whose
 * state is read back from Windows. The gateway path and Disconnect also undo the older NAT setup
 * through CleanupLegacyNat, and every external program goes through Run.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Hive.Core;
using Hive.Windows.Services;

namespace Hive.Vpn;

/// <summary>
/// The service's one VPN connection: a technician's WireGuard for Windows tunnel "Hive", or a site
/// gateway's userspace gateway process.
/// </summary>
public sealed class VpnEngine : IVpnEngine
{
    /// <summary>
    /// WireGuard names a tunnel's service after its configuration file, so Hive.conf installs as
    /// this service.
    /// </summary>
    private const string TunnelService = "WireGuardTunnel$Hive";
    private readonly SemaphoreSlim _gate = new(1);
    private UserspaceGatewayProcess? _gateway;

    private static string TunnelConfiguration => Path.Combine(ServiceFiles.Data, "Hive.conf");
    /// <summary>
    /// Kept in the parent of Data, the vendor folder.
    /// </summary>
    private static string LegacyState => Path.Combine(Path.GetDirectoryName(ServiceFiles.Data)!, "vpn-state.json");
    private static string WireGuard => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
    private static string PowerShell => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");

    private sealed record LegacyNat(string Subnet, int LanIndex, bool WasForwarding);

    public async Task Connect(VpnDescriptor descriptor, string privateKey, GatewaySettings gateway)
    {
        await _gate.WaitAsync();
        try
        {
            // Checked under the gate, so a second Connect is refused rather than replacing the
            // running connection.
            if (_gateway is not null || await TunnelRunning())
                throw new InvalidOperationException("A VPN connection is already active. Disconnect it first.");
            if (descriptor.Gateway)
            {
                // Built before the cleanup and the process start, so an exception from it leaves
                // both undone.
                var config = UserspaceGatewayConfig.Create(descriptor, privateKey, gateway);
                await CleanupLegacyNat();
                var process = new UserspaceGatewayProcess();
                await process.Start(config);
                // Stored only after Start returns, so a failed start leaves no gateway recorded.
                _gateway = process;
                return;
            }
            var text = VpnConfiguration.Build(descriptor, privateKey);
            // The data folder is checked for links before the configuration, which holds the
            // private key, is written there.
            ServiceFiles.RejectLinks(ServiceFiles.Data);
            await ServiceFiles.WriteProtected(TunnelConfiguration, Encoding.UTF8.GetBytes(text));
            await Run(WireGuard, "/installtunnelservice", TunnelConfiguration);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes whatever is there, not only what this instance started, so a fresh engine also
    /// removes a tunnel that an earlier service run left installed.
    /// </summary>
    public async Task Disconnect()
    {
        await _gate.WaitAsync();
        try
        {
            if (_gateway is { } process)
            {
                _gateway = null;
                // The field is cleared before disposal, so even a failing dispose leaves no
                // gateway recorded.
                await process.DisposeAsync();
            }
            // A null status means the tunnel service is not installed.
            if (ServiceStatus(TunnelService) is not null) await Run(WireGuard, "/uninstalltunnelservice", "Hive");
            if (File.Exists(TunnelConfiguration)) File.Delete(TunnelConfiguration);
            await CleanupLegacyNat();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Read without the gate, so it may observe a Connect or Disconnect in progress.
    /// </summary>
    public async Task<bool> IsRunning() => _gateway?.Running == true || await TunnelRunning();

    public static Task<bool> TunnelRunning() => Task.FromResult(ServiceStatus(TunnelService) == ServiceControllerStatus.Running);

    public async Task<string> ReadStatus()
    {
        if (_gateway is { } process)
            return process.Running ? "Site gateway running." : "Site gateway is not responding.";
        return await TunnelRunning() ? "VPN connected." : "VPN disconnected.";
    }

    /// <summary>
    /// Null for a technician, who has no userspace gateway. A LastHandshake of 0 shows as none;
    /// other values are Unix seconds shown as a UTC time.
    /// </summary>
    public Task<string?> ReadNatStatus() => Task.FromResult(_gateway?.Status is { } status
        ? $"Userspace gateway {(status.Ready ? "ready" : "not ready")}; last handshake {(status.LastHandshake == 0 ? "none" : DateTimeOffset.FromUnixTimeSeconds(status.LastHandshake).ToString("u"))}; "
          + $"{status.Tcp} TCP and {status.Udp} UDP flows; {status.Received} bytes received, {status.Sent} sent; {status.Rejected} rejected."
        : null);

    private static ServiceControllerStatus? ServiceStatus(string name)
    {
        using var service = new ServiceController(name);
        // ServiceController reports a missing service by throwing InvalidOperationException when
        // Status is read.
        try { return service.Status; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Undoes the older NAT setup once, where its state file is still there.</summary>
    private static async Task CleanupLegacyNat()
    {
        if (!File.Exists(LegacyState)) return;
        var state = JsonSerializer.Deserialize<LegacyNat>(await File.ReadAllBytesAsync(LegacyState), Json.Options)
                    ?? throw new InvalidDataException("The old VPN state is invalid.");
        await Run(PowerShell, VpnPlatform.Arguments(VpnPlatform.LegacyCleanup(state.Subnet, state.LanIndex, state.WasForwarding)));
        // Deleted only after the script succeeds, so a failed cleanup is tried again on the next
        // call.
        File.Delete(LegacyState);
    }

    private static async Task Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start " + Path.GetFileName(program) + ".");
        // Both streams are read while the process runs, so a full output pipe cannot stall it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds the wait throws OperationCanceledException.
        await process.WaitForExitAsync(timeout.Token);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(Path.GetFileName(program) + " failed: " + (await output + await error).Trim());
    }
}
