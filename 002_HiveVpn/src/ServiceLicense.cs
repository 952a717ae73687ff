/*
 * Keeps a signed license lease in a machine-scoped DPAPI file, checks it against a public key
 * embedded as a resource, and disconnects the VPN engine when the stored lease stops passing.
 * Accept validates an incoming lease, compares it as an update of any cached lease, and saves it.
 * Check reloads the cache, revalidates it and refreshes its last-seen time, and Monitor calls
 * Check once a minute. A single-slot semaphore keeps Accept and Check from reading or writing the
 * cache file at the same time. The cached last-seen time and a monotonic stopwatch both catch a
 * wall clock that moved backwards.
 */
using Hive.Licensing;
using System.Security.Cryptography;
using System.Text.Json;

namespace Hive.Vpn;

public sealed class ServiceLicense : IDisposable
{
    /// <summary>
    /// Full text of the embedded public key resource, read once in the constructor and passed to
    /// every authentication.
    /// </summary>
    private readonly string _key;
    private readonly string _path=Path.Combine(ServiceFiles.Data,"license.dpapi");
    private readonly SemaphoreSlim _gate=new(1);
    /// <summary>
    /// Together with _started, gives a clock-independent estimate of the current time for the
    /// rollback check in Validate.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _elapsed=System.Diagnostics.Stopwatch.StartNew();
    private readonly DateTimeOffset _started=DateTimeOffset.UtcNow;
    public ServiceLicense()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Hive.LicensePublicKey") ?? throw new InvalidOperationException("License key is missing.");
        using var reader = new StreamReader(stream);
        _key=reader.ReadToEnd();
    }
    private LicenseLease Validate(SignedLease signed, bool requireActivation=true)
    {
        // The estimate is start time plus monotonic elapsed time, with two minutes of slack:
        // started 12:00 and 10 minutes elapsed gives 12:10, so a wall clock reading 12:07 is below
        // 12:08 and throws.
        var now=DateTimeOffset.UtcNow;if(now<_started.Add(_elapsed.Elapsed).AddMinutes(-2))throw new InvalidDataException("Correct the computer clock before using the license.");
        if(signed.Payload is null or { Length:<=0 or >16_000 })throw new InvalidDataException("License is invalid.");
        // The payload is decoded first only to get KeyHash, which Authenticate needs; the returned
        // lease is the authenticated one.
        var decoded=JsonSerializer.Deserialize<LicenseLease>(Convert.FromBase64String(signed.Payload),LicenseProtocol.Json)??throw new InvalidDataException("License is invalid.");
        var verified=LicenseProtocol.Authenticate(signed,_key,"hive-vpn",HardwareIdentity.GetId(),decoded.KeyHash,DateTimeOffset.UtcNow);
        // Accept passes false for the cached lease, so an older lease version can still be
        // compared with its replacement.
        if(requireActivation&&verified.Version!=2)throw new InvalidDataException("Activate once with the updated client or import a one-time license file.");
        return verified;
    }
    public async Task Accept(SignedLease signed)
    {
        if(signed==null)throw new InvalidOperationException("A VPN Client license is required. Update and activate the Hive application.");
        await _gate.WaitAsync();try{
            var current=Validate(signed);
            // A cached last-seen time more than two minutes ahead of now means the clock was set
            // back since the last save.
            if(File.Exists(_path)){var cache=await Read();if(cache.LastSeen>DateTimeOffset.UtcNow.AddMinutes(2))throw new InvalidDataException("Correct the computer clock before updating the license.");LicenseProtocol.ValidateUpdate(Validate(cache.Lease,false),current);}
            // The lease is saved before the expiry and revocation test, so an expired or revoked
            // lease is still stored, Accept then throws, and later Check calls return false.
            await Save(new(signed,DateTimeOffset.UtcNow));
            if(current.Revoked||current.LicenseExpiresAt<=DateTimeOffset.UtcNow)throw new InvalidOperationException("The VPN Client license has expired or was revoked.");
        }finally{_gate.Release();}
    }
    private async Task<ServiceLease> Read()
    {
        var protectedData=await File.ReadAllBytesAsync(_path);
        var clear=ProtectedData.Unprotect(protectedData,null,DataProtectionScope.LocalMachine);
        return JsonSerializer.Deserialize<ServiceLease>(clear,LicenseProtocol.Json)??throw new InvalidDataException("License cache is invalid.");
    }
    public async Task<bool> Check()
    {
        await _gate.WaitAsync();try{
        if(!File.Exists(_path))return false;
        // Only I/O, DPAPI, JSON and Base64 failures become false; InvalidDataException from
        // Validate or Read reaches the caller, and Monitor then disconnects.
        try{
            var service=await Read();
            if(service.LastSeen>DateTimeOffset.UtcNow.AddMinutes(2))return false;
            var file=Validate(service.Lease);
            if(file.Revoked||file.LicenseExpiresAt<=DateTimeOffset.UtcNow)return false;
            // Writing the current time back moves the rollback baseline forward on each successful
            // check.
            await Save(service with{LastSeen=DateTimeOffset.UtcNow});
            return true;
        }catch(Exception ex) when(ex is IOException or CryptographicException or JsonException or FormatException){return false;}
        }finally{_gate.Release();}
    }
    public async Task Monitor(IVpnEngine engine,CancellationToken stop)
    {
        using var timer=new PeriodicTimer(TimeSpan.FromMinutes(1));
        while(await timer.WaitForNextTickAsync(stop))
        {
            // Any failure other than out-of-memory or stack overflow also disconnects, and an
            // error from that disconnect is ignored so the loop continues.
            try{if(await engine.IsRunning()&&!await Check())await engine.Disconnect();}
            catch(Exception ex) when(ex is not OutOfMemoryException and not StackOverflowException)
            { try{await engine.Disconnect();}catch(Exception){} }
        }
    }
    public void Dispose()=>_gate.Dispose();
    private async Task Save(ServiceLease cached)
    {
        // LocalMachine scope lets any account on this machine decrypt the file, but not other
        // machines.
        var bytes=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cached,LicenseProtocol.Json),null,DataProtectionScope.LocalMachine);
        await ServiceFiles.WriteProtected(_path,bytes);
    }
    private sealed record ServiceLease(SignedLease Lease,DateTimeOffset LastSeen);
}
