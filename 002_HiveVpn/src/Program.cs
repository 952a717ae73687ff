/*
 * Runs one service maintenance pass when asked; otherwise it hosts the VPN service.
 */
using System.ServiceProcess;
using Hive.Vpn;

if (args.Contains("--service-maintenance"))
{
    await ServiceUpdater.Apply();
    return;
}
ServiceBase.Run(new VpnWindowsService());
