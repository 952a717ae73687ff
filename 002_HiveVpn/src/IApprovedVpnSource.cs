/*
 * Supplies an approved tunnel with its gateway settings, and disconnects remotely.
 */
using Hive.Core;

namespace Hive.Vpn;

public interface IApprovedVpnSource
{
    Task<(VpnDescriptor Descriptor, GatewaySettings Gateway)> Resolve(BrokerRequest request, CancellationToken stop);
    Task DisconnectRemote(CancellationToken stop);
}
