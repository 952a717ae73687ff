/*
 * Wraps each app action in a BrokerRequest named by its operation and sends it through
 * BrokerClient.Call. Any response without Success becomes an InvalidOperationException carrying
 * the broker's message, so callers only ever receive successful responses.
 */
using Hive.Licensing;
using Hive.Vpn;

namespace Hive.Windows.Services;

/// <summary>The app's side of the VPN service's broker pipe; a refused request throws its message.</summary>
public static class VpnService
{
    public static async Task RefreshLicense(SignedLease lease) => await Call(new BrokerRequest("license", License: lease));

    /// <summary>
    /// Passes the device id, token and private key from SettingsStore; siteId and lease may be
    /// null.
    /// </summary>
    public static Task<BrokerResponse> Connect(SettingsStore settings, string? siteId, SignedLease? lease) =>
        Call(new BrokerRequest("connect", settings.DeviceId, settings.Token, settings.PrivateKey, siteId, lease));

    public static Task<BrokerResponse> Disconnect() => Call(new BrokerRequest("disconnect"));

    public static Task<BrokerResponse> Update() => Call(new BrokerRequest("update"));

    public static Task<BrokerResponse> Diagnostics() => Call(new BrokerRequest("diagnostics"));

    private static async Task<BrokerResponse> Call(BrokerRequest request)
    {
        var response = await BrokerClient.Call(request);
        return response.Success ? response : throw new InvalidOperationException(response.Message);
    }
}
