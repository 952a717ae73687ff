/*
 * Checks three things. UserspaceGatewayConfig.Create must accept a gateway only when the
 * descriptor and the LAN settings agree. VpnConfiguration.Build must render a technician tunnel as
 * text and refuse values it cannot write. UserspaceGatewayProcess must start, report and stop.
 * Each case derives one variant of the consistent Lan and Site pair with a with-expression, so
 * only the field under test differs.
 */
using Hive.Core;
using Hive.Vpn;

namespace Hive.Tests;

public class GatewayTests
{
    static readonly GatewaySettings Lan = new("192.168.10.0/24", "192.168.10.5");
    /// <summary>
    /// Consistent with Lan: the gateway flag is set, the address lies inside the overlay,
    /// AllowedIPs equals the overlay, and the LAN subnet equals Lan's.
    /// </summary>
    static readonly VpnDescriptor Site = new("Hive", true, "10.90.7.2/24", "10.90.7.0/24", ["10.90.7.0/24"], Keys.Key(2), "hub.test:51820", "192.168.10.0/24");

    [Fact]
    public void Create_normalises_a_consistent_gateway_descriptor()
    {
        // Host bits are cleared rather than refused: .9/24 and .77/24 become their .0/24 networks,
        // while the interface address keeps its host part.
        var config = UserspaceGatewayConfig.Create(Site with { OverlaySubnet = "10.90.7.9/24" }, Keys.Key(1), Lan with { Subnet = "192.168.10.77/24" });
        Assert.Equal(("10.90.7.0/24", "192.168.10.0/24", "10.90.7.2/24"), (config.OverlaySubnet, config.LanSubnet, config.Address));
    }

    /// <summary>
    /// Each row breaks one tie. The broken fields are the gateway flag, the tunnel name, the
    /// overlay width or range, the interface address or its prefix, AllowedIPs as a default route,
    /// the LAN subnet, the peer key, a local address equal to the LAN's broadcast or network
    /// address, and a malformed subnet.
    /// </summary>
    public static TheoryData<VpnDescriptor, GatewaySettings> Inconsistent => new()
    {
        { Site with { Gateway = false }, Lan },
        { Site with { TunnelName = "Other" }, Lan },
        { Site with { OverlaySubnet = "10.90.7.0/25", AllowedIPs = ["10.90.7.0/25"] }, Lan },
        { Site with { OverlaySubnet = "10.91.7.0/24", Address = "10.91.7.2/24", AllowedIPs = ["10.91.7.0/24"] }, Lan },
        { Site with { Address = "10.90.7.3/24" }, Lan },
        { Site with { Address = "10.90.7.2/32" }, Lan },
        { Site with { AllowedIPs = ["0.0.0.0/0"] }, Lan },
        { Site with { LanSubnet = "192.168.11.0/24" }, Lan },
        { Site with { PeerPublicKey = "not-a-key" }, Lan },
        { Site, Lan with { LocalAddress = "192.168.10.255" } },
        { Site, Lan with { LocalAddress = "192.168.10.0" } },
        { Site, Lan with { Subnet = "192.168.10/24" } }
    };

    [Theory, MemberData(nameof(Inconsistent))]
    public void Create_refuses_an_inconsistent_gateway(VpnDescriptor descriptor, GatewaySettings gateway) =>
        Assert.Throws<InvalidDataException>(() => UserspaceGatewayConfig.Create(descriptor, Keys.Key(1), gateway));

    [Fact]
    public void Build_writes_the_technician_tunnel_and_refuses_what_it_cannot_write()
    {
        // A non-gateway descriptor with a /32 address whose AllowedIPs also carry the LAN subnet
        // through the tunnel.
        var technician = new VpnDescriptor("Hive", false, "10.90.7.20/32", "10.90.7.0/24", ["10.90.7.0/24", "192.168.10.0/24"], Keys.Key(2), "hub.test:51820");
        Assert.Equal($"[Interface]\nPrivateKey = {Keys.Key(1)}\nAddress = 10.90.7.20/32\n\n[Peer]\nPublicKey = {Keys.Key(2)}\n"
                     + "AllowedIPs = 10.90.7.0/24, 192.168.10.0/24\nEndpoint = hub.test:51820\nPersistentKeepalive = 25\n",
            VpnConfiguration.Build(technician, Keys.Key(1)));
        // Refused: an endpoint without a port, an endpoint whose newline would add a line to the
        // output, an address without a prefix, and empty AllowedIPs.
        foreach (var bad in new[] { technician with { Endpoint = "hub.test" }, technician with { Endpoint = "hub.test:51820\nDNS = 1.1.1.1" },
                     technician with { Address = "10.90.7.20" }, technician with { AllowedIPs = [] } })
            Assert.Throws<InvalidDataException>(() => VpnConfiguration.Build(bad, Keys.Key(1)));
    }

    [Fact]
    public async Task The_helper_starts_reports_and_stops()
    {
        var process = UserspaceGatewayProcess.ForUserApplication();
        await process.Start(UserspaceGatewayConfig.Create(Site, Keys.Key(1), Lan));
        Assert.True(process.Running);
        // A freshly started helper reports itself up with every counter at zero.
        Assert.Equal(new UserspaceStatus(true, 0, 0, 0, 0, 0, 0), process.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => process.Start(UserspaceGatewayConfig.Create(Site, Keys.Key(1), Lan)));
        await process.DisposeAsync();
        Assert.False(process.Running);
    }

    [Fact]
    public async Task A_configuration_the_helper_refuses_fails_the_start_with_its_message()
    {
        await using var process = UserspaceGatewayProcess.ForUserApplication();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            process.Start(UserspaceGatewayConfig.Create(Site, Keys.Key(1), Lan) with { Endpoint = "" }));
        Assert.Equal("The gateway configuration lacks endpoint.", error.Message);
    }
}
