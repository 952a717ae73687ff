/*
 * Builds a userspace gateway configuration from a VPN descriptor only when the descriptor matches
 * one fixed managed layout, and throws otherwise.
 */
using Hive.Core;

namespace Hive.Vpn;

public sealed record UserspaceGatewayConfig(
    string PrivateKey,string PeerPublicKey,string Endpoint,string Address,
    string OverlaySubnet,string LanSubnet,string LocalAddress)
{
    public static UserspaceGatewayConfig Create(VpnDescriptor descriptor,string privateKey,GatewaySettings gateway)
    {
        // Both calls are made only for their own checks; the built configuration is discarded.
        VpnConfiguration.Build(descriptor,privateKey);Ipv4Network.ValidateGateway(gateway);
        var managed=Ipv4Network.Parse(descriptor.OverlaySubnet);
        var addressParts=descriptor.Address.Split('/');
        if(!descriptor.Gateway||descriptor.TunnelName!="Hive"||managed.Prefix!=24||
            !Ipv4Network.Parse("10.90.0.0/16").Contains(Ipv4Network.ToAddress(managed.Network))||
            addressParts.Length!=2||addressParts[1]!="24"||
            addressParts[0]!=Ipv4Network.ToAddress(managed.Network+2).ToString()||
            descriptor.AllowedIPs.Length!=1||Ipv4Network.Parse(descriptor.AllowedIPs[0])!=managed||
            Ipv4Network.Parse(descriptor.LanSubnet??"")!=Ipv4Network.Parse(gateway.Subnet))
            throw new InvalidDataException("The managed userspace gateway configuration is inconsistent.");
        // The subnets are stored in their parsed, normalized string forms rather than as the
        // descriptor's original text.
        return new(privateKey,descriptor.PeerPublicKey,descriptor.Endpoint,descriptor.Address,managed.ToString(),
            Ipv4Network.Parse(gateway.Subnet).ToString(),gateway.LocalAddress);
    }
}
