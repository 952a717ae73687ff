namespace Hive.Core;

/// <summary>A managed tunnel as the Hive cloud describes it.</summary>
public sealed record VpnDescriptor(string TunnelName, bool Gateway, string Address, string OverlaySubnet,
    string[] AllowedIPs, string PeerPublicKey, string Endpoint, string? LanSubnet = null);
