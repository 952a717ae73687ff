namespace Hive.Core;

public enum DeviceRole { Technician, Gateway }

/// <summary>An approved computer as the cloud reports it; only gateways carry their LAN settings.</summary>
public sealed record DeviceInfo(string Id, string Name, DeviceRole Role, GatewaySettings? Gateway = null);
