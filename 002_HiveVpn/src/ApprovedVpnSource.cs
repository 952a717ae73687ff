/*
 * Turns a broker connect request into a VPN descriptor and gateway settings by asking the cloud
 * service, with the request's bearer token, which computer is calling and then fetching the tunnel
 * configuration for that computer's role. Resolve checks that identity, role and site agree before
 * it uses the reply. It keeps a technician's token so that DisconnectRemote can later tell the
 * service that the session ended.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using Hive.Core;

namespace Hive.Vpn;

public sealed class ApprovedVpnSource : IApprovedVpnSource, IDisposable
{
    private readonly HttpClient _http;
    private string? _technicianToken;

    public ApprovedVpnSource()
    {
        // With redirects turned off, a 3xx reply reaches EnsureSuccessStatusCode and throws
        // instead of being followed, and each call is limited to 20 seconds.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(CloudService.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    public async Task<(VpnDescriptor Descriptor, GatewaySettings Gateway)> Resolve(BrokerRequest request,
        CancellationToken stop)
    {
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", request.Token);
        using var meResponse = await _http.GetAsync("api/me", stop);
        meResponse.EnsureSuccessStatusCode();
        var me = await meResponse.Content.ReadFromJsonAsync<DeviceInfo>(Json.Options, stop)
                 ?? throw new InvalidDataException("Missing approved identity.");
        if (me.Id != request.DeviceId)
            throw new UnauthorizedAccessException("The approved computer identity does not match.");
        // A gateway computer must not name a site and a technician must name one, so any other
        // combination is rejected before any configuration is requested.
        if ((me.Role == DeviceRole.Gateway && request.SiteId is not null) ||
            (me.Role == DeviceRole.Technician && request.SiteId is null))
            throw new InvalidDataException("The requested site does not match this computer's role.");
        using var response = me.Role == DeviceRole.Gateway
            ? await _http.GetAsync("api/vpn/gateway", stop)
            : await _http.PostAsJsonAsync("api/vpn/connect/" + request.SiteId, new { }, Json.Options, stop);
        response.EnsureSuccessStatusCode();
        var descriptor = await response.Content.ReadFromJsonAsync<VpnDescriptor>(Json.Options, stop)
                         ?? throw new InvalidDataException("Missing VPN configuration.");
        // This rejects a reply meant for the other role, for example a technician receiving a
        // descriptor whose Gateway flag is true.
        if (descriptor.Gateway != (me.Role == DeviceRole.Gateway) || descriptor.TunnelName != "Hive")
            throw new InvalidDataException("Unexpected managed tunnel.");
        // Only a technician's token is kept, and a gateway resolve clears it, so a later
        // DisconnectRemote does nothing for a gateway.
        _technicianToken = me.Role == DeviceRole.Technician ? request.Token : null;
        return (descriptor, me.Gateway!);
    }

    public async Task DisconnectRemote(CancellationToken stop)
    {
        if (_technicianToken is null)
            return;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _technicianToken);
        using var response = await _http.PostAsJsonAsync("api/vpn/disconnect", new { }, Json.Options, stop);
        response.EnsureSuccessStatusCode();
        // The token is cleared only after the service accepted the disconnect, so a failed call
        // leaves it in place for another attempt.
        _technicianToken = null;
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
