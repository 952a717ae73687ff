namespace Hive.Core;

/// <summary>A site gateway's LAN: its subnet and the gateway computer's own address in it.</summary>
public sealed record GatewaySettings(string Subnet, string LocalAddress);
