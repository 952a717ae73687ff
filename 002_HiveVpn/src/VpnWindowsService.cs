using System.ServiceProcess;

namespace Hive.Vpn;

/// <summary>
/// The Windows service HiveGatewayVpn: the broker pipe and the licence monitor run from start to
/// stop. Without the official licence key ServiceLicense throws and the service does not start.
/// </summary>
public sealed class VpnWindowsService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private VpnEngine? _engine;
    private Task? _running;

    public VpnWindowsService()
    {
        ServiceName = "HiveGatewayVpn";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        var license = new ServiceLicense();
        var source = new ApprovedVpnSource();
        var engine = _engine = new VpnEngine();
        // The stop comes a moment later, so the update's reply still reaches the app.
        var dispatcher = new BrokerDispatcher(engine, source,
            () => ServiceUpdater.Prepare(() => _ = Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ => Stop())), license.Accept);
        var host = new BrokerHost(ServiceFiles.Registration().OwnerSid, dispatcher);
        _running = Serve(host, license, engine, source);
    }

    private async Task Serve(BrokerHost host, ServiceLicense license, VpnEngine engine, ApprovedVpnSource source)
    {
        try
        {
            await Task.WhenAll(host.Run(_stop.Token), license.Monitor(engine, _stop.Token));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EventLog.WriteEntry("The VPN service stopped: " + exception.Message, System.Diagnostics.EventLogEntryType.Error);
            ExitCode = 1;
            _ = Task.Run(Stop);
        }
        finally
        {
            license.Dispose();
            source.Dispose();
        }
    }

    /// <summary>No tunnel outlives the service, since the licence monitor stops with it.</summary>
    protected override void OnStop()
    {
        _stop.Cancel();
        _running?.Wait(TimeSpan.FromSeconds(20));
        _engine?.Disconnect().Wait(TimeSpan.FromSeconds(60));
    }

    protected override void OnShutdown() => OnStop();
}
