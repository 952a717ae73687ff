/*
 * FakeEngine and FakeSource let BrokerTests steer BrokerDispatcher. Public fields set the running
 * state and the failures to inject, and each call appends a name to Calls so tests can assert the
 * order. Keys.Key builds keys that pass broker validation.
 */
using Hive.Core;
using Hive.Vpn;

namespace Hive.Tests;

/// <summary>Test doubles of the engine and the cloud source; each records what the dispatcher asked of it.</summary>
sealed class FakeEngine : IVpnEngine
{
    public bool Running;
    public Exception? ConnectFailure;
    public List<string> Calls = [];

    public Task Connect(VpnDescriptor descriptor, string privateKey, GatewaySettings gateway)
    {
        Calls.Add("connect");
        // Throws before Running is set, so a failed connect leaves the engine stopped.
        if (ConnectFailure is not null) throw ConnectFailure;
        Running = true;
        return Task.CompletedTask;
    }

    public Task Disconnect() { Calls.Add("disconnect"); Running = false; return Task.CompletedTask; }
    public Task<bool> IsRunning() => Task.FromResult(Running);
    public Task<string> ReadStatus() => Task.FromResult(Running ? "up" : "down");
    public Task<string?> ReadNatStatus() => Task.FromResult<string?>("nat");
}

sealed class FakeSource : IApprovedVpnSource
{
    public List<string> Calls = [];
    public Exception? DisconnectFailure;

    public Task<(VpnDescriptor Descriptor, GatewaySettings Gateway)> Resolve(BrokerRequest request, CancellationToken stop)
    {
        Calls.Add("resolve");
        // Returns the same descriptor and LAN settings for any request, without reading it.
        return Task.FromResult((new VpnDescriptor("Hive", false, "10.90.1.5/32", "10.90.1.0/24", ["10.90.1.0/24"],
            Keys.Key(1), "vpn.test:51820"), new GatewaySettings("192.168.1.0/24", "192.168.1.10")));
    }

    public Task DisconnectRemote(CancellationToken stop)
    {
        Calls.Add("disconnect-remote");
        // A failure comes back as a faulted task rather than being thrown, as an async method
        // would report it.
        return DisconnectFailure is null ? Task.CompletedTask : Task.FromException(DisconnectFailure);
    }
}

/// <summary>
/// Key(7), for example, is 32 bytes of 7, encoded as 44 base64 characters.
/// </summary>
static class Keys
{
    /// <summary>A well-formed WireGuard key: base64 of 32 bytes.</summary>
    public static string Key(byte seed) => Convert.ToBase64String(Enumerable.Repeat(seed, 32).ToArray());
}
