/*
 * Runs ApprovedVpnSource against FakeCloud, which points HIVE_CLOUD_URL at a local listener; each
 * test creates the cloud before the source. The tests check which requests a technician and a
 * gateway identity send. They confirm that the bearer token comes from the connect request, and
 * which cloud answers Resolve refuses.
 */
using Hive.Core;
using Hive.Vpn;

namespace Hive.Tests;

public class CloudTests
{
    static readonly DeviceInfo Technician = new("tech-1", "Technician", DeviceRole.Technician);
    static readonly DeviceInfo Gateway = new("gw-1", "Site", DeviceRole.Gateway, new GatewaySettings("192.168.10.0/24", "192.168.10.5"));
    static readonly VpnDescriptor TechnicianTunnel = new("Hive", false, "10.90.7.20/32", "10.90.7.0/24", ["10.90.7.0/24"], Keys.Key(2), "hub.test:51820");
    static readonly VpnDescriptor GatewayTunnel = TechnicianTunnel with { Gateway = true, Address = "10.90.7.2/24", LanSubnet = "192.168.10.0/24" };

    /// <summary>
    /// Each request carries the token "secret", which reappears as "Bearer secret" on every
    /// recorded cloud request.
    /// </summary>
    static BrokerRequest Connect(string deviceId, string? site) => new("connect", deviceId, "secret", Keys.Key(1), site);

    [Fact]
    public async Task A_technician_gets_the_site_tunnel_and_later_ends_the_remote_session_once()
    {
        using var cloud = new FakeCloud { Routes = { ["GET api/me"] = Technician, ["POST api/vpn/connect/site-1"] = TechnicianTunnel, ["POST api/vpn/disconnect"] = new { } } };
        using var source = new ApprovedVpnSource();
        var (descriptor, _) = await source.Resolve(Connect("tech-1", "site-1"), default);
        Assert.Equal(TechnicianTunnel.Address, descriptor.Address);
        await source.DisconnectRemote(default);
        // The second DisconnectRemote sends nothing: the recorded list holds a single disconnect.
        await source.DisconnectRemote(default);
        Assert.Equal(["GET api/me Bearer secret", "POST api/vpn/connect/site-1 Bearer secret", "POST api/vpn/disconnect Bearer secret"], cloud.Requests);
    }

    [Fact]
    public async Task A_gateway_gets_its_tunnel_and_its_LAN_settings()
    {
        using var cloud = new FakeCloud { Routes = { ["GET api/me"] = Gateway, ["GET api/vpn/gateway"] = GatewayTunnel } };
        using var source = new ApprovedVpnSource();
        var (descriptor, gateway) = await source.Resolve(Connect("gw-1", null), default);
        Assert.True(descriptor.Gateway);
        Assert.Equal(Gateway.Gateway, gateway);
        await source.DisconnectRemote(default);
        // A gateway resolve sends only api/me and api/vpn/gateway, and DisconnectRemote adds no
        // request.
        Assert.Equal(2, cloud.Requests.Count);
    }

    [Fact]
    public async Task Resolve_refuses_what_does_not_fit_the_approved_identity()
    {
        using var cloud = new FakeCloud { Routes = { ["GET api/me"] = Technician, ["POST api/vpn/connect/site-1"] = TechnicianTunnel } };
        using var source = new ApprovedVpnSource();
        // A device id other than the one api/me returns is refused with
        // UnauthorizedAccessException; the later mismatches throw InvalidDataException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => source.Resolve(Connect("tech-2", "site-1"), default));
        // A technician identity must name a site.
        await Assert.ThrowsAsync<InvalidDataException>(() => source.Resolve(Connect("tech-1", null), default));
        // A site answer flagged as a gateway tunnel is refused, as is one whose tunnel name is not
        // Hive.
        cloud.Routes["POST api/vpn/connect/site-1"] = GatewayTunnel;
        await Assert.ThrowsAsync<InvalidDataException>(() => source.Resolve(Connect("tech-1", "site-1"), default));
        cloud.Routes["POST api/vpn/connect/site-1"] = TechnicianTunnel with { TunnelName = "Other" };
        await Assert.ThrowsAsync<InvalidDataException>(() => source.Resolve(Connect("tech-1", "site-1"), default));
        // A gateway identity asking for a site is refused before the gateway route is ever
        // requested, as the final assertion checks.
        cloud.Routes["GET api/me"] = Gateway;
        await Assert.ThrowsAsync<InvalidDataException>(() => source.Resolve(Connect("gw-1", "site-1"), default));
        Assert.DoesNotContain(cloud.Requests, r => r.StartsWith("GET api/vpn/gateway"));
    }
}
