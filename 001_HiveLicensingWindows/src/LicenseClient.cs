/*
 * Keeps a signed, device-bound license lease for one application and reports whether the app may
 * run. Each public operation takes a one-slot semaphore, then reads the per-user encrypted cache.
 * It then either judges the cached lease offline, asks the license server over HTTP, or loads a
 * lease file. Every new lease goes through Install, which authenticates it, checks it against the
 * cached one, saves it and judges it locally. Authentication binds the lease to the authority key,
 * the application id, a freshly probed hardware id and a hash of the persistent device key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Hive.Licensing.Windows;

/// <summary>
/// Offline is true only on the allowed result built by LocalResult; every refusal leaves it false.
/// </summary>
public sealed record LicenseCheck(bool Allowed, string Message, bool Offline = false);
/// <summary>
/// Cache payload: the signed lease plus the clock value of the last local check or install, used to
/// detect a clock set back between runs.
/// </summary>
internal sealed record CachedLicense(SignedLease Lease, DateTimeOffset LastSeen);

public sealed class LicenseClient : IDisposable
{
    public const string ManagerUrl = "https://license-manager.example/";
    private readonly string _applicationId;
    private readonly string _cachePath;
    private readonly string _publicKey;
    private readonly ECDsa _deviceKey;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<string> _hardwareProbe;
    private readonly DateTimeOffset _started;
    public string HardwareId { get; }
    public SignedLease? CurrentLease { get; private set; }
    public string Customer { get; private set; } = "";
    /// <summary>
    /// Serializes CheckAsync, ExportRequestAsync and ImportLicenseAsync so cache reads, writes and
    /// CurrentLease updates never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Monotonic time since construction; added to _started it gives the expected current clock for
    /// the rollback check in ReadCache.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();

    internal LicenseClient(string applicationId, string hardwareId, ECDsa key, string authorityKey, HttpClient http, string folder, Func<DateTimeOffset>? clock = null, Func<string>? hardwareProbe = null)
    {
        _applicationId = applicationId; HardwareId = hardwareId; _deviceKey = key; _publicKey = authorityKey; _http = http;
        // Without a probe, the hardware id given here is reused on every authentication, so tests
        // can pin both the clock and the hardware.
        _clock = clock ?? (() => DateTimeOffset.UtcNow); _hardwareProbe = hardwareProbe ?? (() => hardwareId);
        _started = _clock(); Directory.CreateDirectory(folder); _cachePath = Path.Combine(folder, "lease.dat");
    }

    /// <summary>
    /// The product's client: this computer's hardware id, probed again on each authentication, the
    /// device key, the official verification key, the License Manager and a per-user cache.
    /// </summary>
    public LicenseClient(string applicationId) : this(applicationId, HardwareIdentity.GetId(), CreateKey(applicationId), ReadAuthorityKey(),
        new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(ManagerUrl), Timeout = TimeSpan.FromSeconds(30) },
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hive", "Licensing", applicationId),
        hardwareProbe: HardwareIdentity.GetId)
    {
    }

    private static ECDsa CreateKey(string applicationId)
    {
        var name = "Hive.Licensing.v1." + applicationId;
        // The named key persists in the CNG store, so later runs reuse the same device key and
        // therefore the same key hash; it is created signing-only and non-exportable.
        using var key = CngKey.Exists(name) ? CngKey.Open(name) : CngKey.Create(CngAlgorithm.ECDsaP256, name,
            new CngKeyCreationParameters { KeyUsage = CngKeyUsages.Signing, ExportPolicy = CngExportPolicies.None });
        return new ECDsaCng(key);
    }

    private static string ReadAuthorityKey()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The verification key comes only from an embedded resource; without it the public
        // constructor throws.
        using var stream = asm.GetManifestResourceStream("Hive.Licensing.Windows.license-public-key.pem")
            ?? throw new InvalidOperationException("The license verification key is missing. Install an official Hive build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The device binding is a hash of the base64 SubjectPublicKeyInfo of the device key, and the
    /// hardware id is probed again on each call, so the lease is always checked against current
    /// values.
    /// </summary>
    private LicenseLease Authenticate(SignedLease lease, DateTimeOffset now) =>
        LicenseProtocol.Authenticate(lease, _publicKey, _applicationId, _hardwareProbe(), LicenseProtocol.KeyHash(Convert.ToBase64String(_deviceKey.ExportSubjectPublicKeyInfo())), now);

    private async Task<CachedLicense?> ReadCache(DateTimeOffset now)
    {
        // If the client started at clock value T and the stopwatch shows 30 minutes, any reading
        // earlier than T plus 28 minutes throws.
        if (now < _started.Add(_elapsed.Elapsed).AddMinutes(-2))
            throw new InvalidDataException("The computer clock moved backwards. Correct the system time and restart the application.");
        if (!File.Exists(_cachePath)) return null;
        var encrypted = await File.ReadAllBytesAsync(_cachePath);
        // Decryption uses the current-user scope with the application id as extra entropy, so
        // another user or app id gets a CryptographicException, which callers turn into a failed
        // check.
        var plain = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes(_applicationId), DataProtectionScope.CurrentUser);
        var cache = JsonSerializer.Deserialize<CachedLicense>(plain, LicenseProtocol.Json) ?? throw new InvalidDataException("The installed license is invalid.");
        // A LastSeen more than two minutes ahead of now means the clock was set back since the
        // last save.
        if (cache.LastSeen > now.AddMinutes(2)) throw new InvalidDataException("The computer clock is behind the last license check. Correct the system time.");
        return cache;
    }

    private LicenseCheck LocalResult(SignedLease signed, DateTimeOffset now)
    {
        var lease = Authenticate(signed, now);
        // Leases other than version 2 are refused before CurrentLease and Customer change.
        if (lease.Version != 2)
            return new LicenseCheck(false, "Activate once with the updated License Manager, or import a new license file, to enable permanent offline use.");
        // Set before the revocation and expiry checks, so a revoked or expired but authentic lease
        // is still exposed to callers alongside Allowed false.
        CurrentLease = signed; Customer = lease.Customer; // successful authentication of activation, check, or imported file
        if (lease.Revoked) return new LicenseCheck(false, "This license has been revoked by an imported license update.");
        // Expiry is inclusive: a lease expiring exactly at now is refused; a null expiry means
        // perpetual.
        if (lease.LicenseExpiresAt is DateTimeOffset expiry && expiry <= now)
            return new LicenseCheck(false, "This license has expired. Import an updated license file or activate online again.");
        return new LicenseCheck(true,
            $"Activated for {lease.Customer}. {(lease.LicenseExpiresAt is DateTimeOffset exp ? $"Valid until {exp.LocalDateTime:d}; no internet connection required." : "Perpetual license; no internet connection required.")}",
            true);
    }

    /// <summary>
    /// With both flags false it judges only the cache; request sends a "request" challenge, online
    /// alone sends a "check".
    /// </summary>
    public async Task<LicenseCheck> CheckAsync(bool request = false, string customer = "", string? deviceName = null, bool online = false)
    {
        await _gate.WaitAsync();
        try
        {
            var now = _clock();
            var cached = await ReadCache(now);

            // Uses only the already-activated local file. No server call, challenge, or silent re-activation.
            if (!online && !request)
            {
                // Cleared first so that if authentication throws, no stale lease remains.
                CurrentLease = null;
                if (cached is null)
                    return new LicenseCheck(false, "Activate this computer once online, or import a signed license file for an offline computer.");
                var localResult = LocalResult(cached.Lease, now);
                // LastSeen advances even when the result is a refusal, as long as authentication
                // succeeded, which moves the rollback floor forward.
                await SaveCache(cached with { LastSeen = now });
                return localResult;
            }

            var challenge = LicenseProtocol.CreateRequest(_deviceKey, _applicationId, HardwareId,
                deviceName ?? Environment.MachineName, customer, request ? "request" : "check", now);
            try
            {
                // The public client disables redirects, so a 3xx reply counts as unsuccessful.
                using var response = await _http.PostAsJsonAsync("api/v2/activate", challenge, LicenseProtocol.Json);
                if (!response.IsSuccessStatusCode)
                    return new LicenseCheck(false, "Online activation could not be completed. Check the connection and system time, or import a license file.");
                var reply = await response.Content.ReadFromJsonAsync<LicenseReply>(LicenseProtocol.Json);
                if (reply?.Lease is null) return new LicenseCheck(false, reply?.Message ?? "License server returned an invalid response.");
                // Exceptions from Install fall through to the outer handler, which clears
                // CurrentLease.
                return await Install(reply.Lease, cached, now);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException also covers the 30-second timeout of the public client's
                // HttpClient.
                return new LicenseCheck(false, "Cannot reach the License Manager. You can export a request and import the returned license file instead.");
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException or JsonException or IOException)
        {
            CurrentLease = null;
            // InvalidDataException messages are written for users and shown as they are; other
            // failures get a generic message.
            return new LicenseCheck(false, ex is InvalidDataException ? ex.Message : "The installed license could not be verified. Import an official license file.");
        }
        finally { _gate.Release(); }
    }

    public async Task ExportRequestAsync(string path, string customer, string deviceName)
    {
        // Checked before taking the gate, so bad input throws ArgumentException to the caller
        // instead of returning a LicenseCheck.
        if (string.IsNullOrWhiteSpace(customer) || string.IsNullOrWhiteSpace(deviceName))
            throw new ArgumentException("Enter the customer and device name before exporting a request.");
        await _gate.WaitAsync();
        try
        {
            var request = LicenseProtocol.CreateRequest(_deviceKey, _applicationId, HardwareId, deviceName.Trim(), customer.Trim(), "request", _clock());
            // The request is validated before writing, so an invalid one throws and no file is
            // created.
            LicenseProtocol.ValidateRequest(request, _clock(), true);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(request, LicenseProtocol.Json));
        }
        finally { _gate.Release(); }
    }

    public async Task<LicenseCheck> ImportLicenseAsync(string path)
    {
        await _gate.WaitAsync();
        try
        {
            // Rejects files over 32 KiB (32,768 bytes) before reading; a missing file throws
            // FileNotFoundException, an IOException caught below.
            if (new FileInfo(path).Length > 32 * 1024)
                return new LicenseCheck(false, "License file is too large.");
            var now = _clock();
            // Reading the cache first applies the clock checks and supplies the lease the import
            // must be a valid update of.
            var cached = await ReadCache(now);
            var signed = JsonSerializer.Deserialize<SignedLease>(await File.ReadAllTextAsync(path), LicenseProtocol.Json)
                ?? throw new InvalidDataException("License file is empty.");
            return await Install(signed, cached, now);
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException or JsonException or IOException)
        {
            // Failures before SaveCache leave the cache file untouched.
            return new LicenseCheck(false, ex is InvalidDataException ? ex.Message : "The license file is invalid. The installed license was kept.");
        }
        finally { _gate.Release(); }
    }

    private async Task<LicenseCheck> Install(SignedLease signed, CachedLicense? cached, DateTimeOffset now)
    {
        var incoming = Authenticate(signed, now);
        if (incoming.Version != 2) throw new InvalidDataException("Use a one-time activation license file from the updated License Manager.");
        // An existing lease must itself still authenticate, and the incoming one must pass
        // ValidateUpdate against it; either failure throws before anything is saved.
        if (cached is not null) LicenseProtocol.ValidateUpdate(Authenticate(cached.Lease, now), incoming);
        await SaveCache(new CachedLicense(signed, now));
        // LocalResult sets it again from the new lease.
        CurrentLease = null;
        return LocalResult(signed, now);
    }

    private async Task SaveCache(CachedLicense cache)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(cache, LicenseProtocol.Json);
        var encrypted = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(_applicationId), DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then moving it over the cache means a failed write
        // leaves the previous cache intact.
        var temporary = _cachePath + ".tmp";
        await File.WriteAllBytesAsync(temporary, encrypted);
        File.Move(temporary, _cachePath, true);
    }

    /// <summary>
    /// Also disposes an injected HttpClient; the client must not be used afterwards.
    /// </summary>
    public void Dispose() { _http.Dispose(); _deviceKey.Dispose(); _gate.Dispose(); }
}
