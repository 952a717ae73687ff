/*
 * Carries out a broker request according to its operation. Connect authorizes the license when an
 * authorizer was supplied, resolves the approved configuration and starts the engine. Disconnect
 * stops the engine and then the remote session. Update runs the supplied updater only while the
 * tunnel is down. Diagnostics and status report engine state. Errors propagate to the caller,
 * which turns them into failure replies.
 */
using Hive.Core;
using Hive.Licensing;

namespace Hive.Vpn;

public sealed class BrokerDispatcher
{
    private readonly IVpnEngine _engine;
    private readonly IApprovedVpnSource _source;
    private readonly Func<Task<string>> _update;
    private readonly Func<SignedLease, Task>? _authorizeLicense;

    public BrokerDispatcher(IVpnEngine engine, IApprovedVpnSource source, Func<Task<string>> update,
        Func<SignedLease, Task>? authorizeLicense = null)
    {
        _engine = engine;
        _source = source;
        _update = update;
        _authorizeLicense = authorizeLicense;
    }

    public async Task<BrokerResponse> Handle(BrokerRequest request, CancellationToken stop)
    {
        // Validate rejects unknown operations, so the default branch only ever handles status.
        BrokerProtocol.Validate(request);
        switch (request.Operation)
        {
            case "connect":
                if (_authorizeLicense is not null)
                    await _authorizeLicense(request.License!);
                var resolved = await _source.Resolve(request, stop);
                try
                {
                    await _engine.Connect(resolved.Descriptor, request.PrivateKey!, resolved.Gateway);
                }
                catch
                {
                    // If the engine fails after the cloud service has already opened a technician
                    // session, that session is closed on a best-effort basis. Errors from closing
                    // it are discarded so that the engine's exception is the one rethrown.
                    try
                    {
                        await _source.DisconnectRemote(stop);
                    }
                    catch
                    {
                    }

                    throw;
                }

                return new BrokerResponse(true, await _engine.ReadStatus(), ServiceFiles.Version, await _engine.IsRunning(),
                    Descriptor: resolved.Descriptor);
            case "license":
                if (_authorizeLicense is null)
                    throw new InvalidOperationException("Licensing is unavailable in this service.");
                await _authorizeLicense(request.License!);
                return new BrokerResponse(true, "License refreshed", ServiceFiles.Version);
            case "disconnect":
                // The local tunnel is brought down before the remote session is released, so a
                // failing cloud call still leaves the engine disconnected.
                await _engine.Disconnect();
                await _source.DisconnectRemote(stop);
                return new BrokerResponse(true, "VPN disconnected", ServiceFiles.Version);
            case "update":
                if (await _engine.IsRunning())
                    throw new InvalidOperationException("Disconnect the VPN before updating its service.");
                return new BrokerResponse(true, await _update(), ServiceFiles.Version);
            case "diagnostics":
                return new BrokerResponse(true, await _engine.ReadStatus(), ServiceFiles.Version,
                    await _engine.IsRunning(), NatStatus: await _engine.ReadNatStatus());
            default:
                return new BrokerResponse(true, await _engine.ReadStatus(), ServiceFiles.Version,
                    await _engine.IsRunning());
        }
    }
}
