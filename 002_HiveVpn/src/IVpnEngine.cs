/*
 * Connects, disconnects and reports the state of the service's VPN connection.
 */
using Hive.Core;

namespace Hive.Vpn;

public interface IVpnEngine
{
    Task Connect(VpnDescriptor descriptor, string privateKey, GatewaySettings gateway);
    Task Disconnect();
    Task<bool> IsRunning();
    Task<string> ReadStatus();
    Task<string?> ReadNatStatus();
}
