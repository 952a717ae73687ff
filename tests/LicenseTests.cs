/*
 * Runs LicenseClient through signed lease files, a swappable fake manager and a movable clock.
 * Leases are serialized and signed here with the test authority key, written to .hivelicense files
 * and then imported. Each test varies one field, the signer, the manager's answer or the time, and
 * checks whether the client then allows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Hive.Licensing;
using Hive.Licensing.Windows;

namespace Hive.Tests;

/// <summary>
/// LicenseClient as the app builds it, but with a device key and licence authority made here, a fake
/// License Manager, a temporary cache folder and the test's clock.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    const string App = "hive-vpn", Hardware = "HW-1";
    readonly ECDsa _authority = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ECDsa _device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string _folder = Directory.CreateTempSubdirectory("hive-license-").FullName;
    /// <summary>
    /// Read through the lambda given to Client, so moving it changes the time every later call on
    /// an existing client sees.
    /// </summary>
    DateTimeOffset _now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The Manager handler calls this through a lambda, so replacing it takes effect even for a
    /// client already built; by default every request gets 404.
    /// </summary>
    Func<HttpRequestMessage, HttpResponseMessage> _manager = _ => new HttpResponseMessage(HttpStatusCode.NotFound);

    sealed class Manager(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken stop) => Task.FromResult(answer(request));
    }

    LicenseClient Client() => new(App, Hardware, _device, _authority.ExportSubjectPublicKeyInfoPem(),
        new HttpClient(new Manager(r => _manager(r))) { BaseAddress = new Uri(LicenseClient.ManagerUrl) }, _folder, () => _now);

    /// <summary>
    /// Bound to this app, hardware id and the hash of the device's public key, and issued now
    /// unless told otherwise.
    /// </summary>
    LicenseLease Lease(DateTimeOffset? issued = null) => new(2, "lic-1", App, Hardware,
        LicenseProtocol.KeyHash(Convert.ToBase64String(_device.ExportSubjectPublicKeyInfo())), "Acme", "PC-1", issued ?? _now, null, false);

    SignedLease Sign(LicenseLease lease, ECDsa? by = null)
    {
        // The signature covers exactly the serialized bytes that travel, base64-encoded, as the
        // payload.
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease, LicenseProtocol.Json);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String((by ?? _authority).SignData(payload, HashAlgorithmName.SHA256)));
    }

    string File(SignedLease signed)
    {
        string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".hivelicense");
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(signed, LicenseProtocol.Json));
        return path;
    }

    [Fact]
    public async Task An_imported_license_allows_and_then_the_offline_check_allows_from_the_cache()
    {
        using var client = Client();
        var imported = await client.ImportLicenseAsync(File(Sign(Lease())));
        Assert.True(imported.Allowed, imported.Message);
        Assert.Equal("Acme", client.Customer);
        // 400 days later, with the manager answering 404, the check is still allowed and flagged
        // offline from the cached lease.
        _now = _now.AddDays(400);
        var check = await client.CheckAsync();
        Assert.True(check.Allowed && check.Offline, check.Message);
    }

    [Fact]
    public async Task Refused_imports_keep_the_installed_license()
    {
        using var client = Client();
        var installed = Sign(Lease());
        await client.ImportLicenseAsync(File(installed));
        string large = Path.Combine(_folder, "large.hivelicense");
        // One character beyond 32 KiB.
        await System.IO.File.WriteAllTextAsync(large, new string(' ', 32 * 1024 + 1));
        // Refused in turn: an oversize file, a stranger's signature, another hardware id, and a
        // lease issued a day before now. After each, the earlier lease stays current and checks
        // still pass.
        foreach (var refused in new[] { large, File(Sign(Lease(), ECDsa.Create(ECCurve.NamedCurves.nistP256))),
                     File(Sign(Lease() with { HardwareId = "HW-2" })), File(Sign(Lease(_now.AddDays(-1)))) })
        {
            Assert.False((await client.ImportLicenseAsync(refused)).Allowed);
            Assert.True((await client.CheckAsync()).Allowed);
            Assert.Equal(installed, client.CurrentLease);
        }
        // A revoked lease or a licence ending now is refused too, but afterwards the client holds
        // a lease whose checks fail.
        foreach (var ended in new[] { Lease() with { Revoked = true }, Lease() with { LicenseExpiresAt = _now } })
        {
            var result = await client.ImportLicenseAsync(File(Sign(ended)));
            Assert.False(result.Allowed);
            Assert.NotNull(client.CurrentLease);
            Assert.False((await client.CheckAsync()).Allowed);
        }
    }

    [Fact]
    public async Task Online_activation_installs_the_managers_lease_and_explains_failures()
    {
        using var client = Client();
        _manager = _ => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        Assert.StartsWith("Online activation could not be completed.", (await client.CheckAsync(true, "Acme", "PC-1", true)).Message);
        _manager = _ => throw new HttpRequestException("unreachable");
        Assert.StartsWith("Cannot reach the License Manager.", (await client.CheckAsync(true, "Acme", "PC-1", true)).Message);
        LicenseRequest? sent = null;
        _manager = request =>
        {
            sent = JsonSerializer.Deserialize<LicenseRequest>(request.Content!.ReadAsStream(), LicenseProtocol.Json);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new LicenseReply(Sign(Lease()), null), options: LicenseProtocol.Json) };
        };
        Assert.True((await client.CheckAsync(true, "Acme", "PC-1", true)).Allowed);
        // The captured body must pass the manager's own request validation and be of kind request.
        LicenseProtocol.ValidateRequest(sent!, _now, true);
        Assert.Equal("request", sent!.Kind);
    }

    [Fact]
    public async Task A_clock_set_back_is_refused()
    {
        using (var client = Client())
        {
            await client.ImportLicenseAsync(File(Sign(Lease())));
            // Ten minutes back is caught within the session. A new client over the same folder is
            // refused too, so the last check time outlives the client.
            _now = _now.AddMinutes(-10);
            Assert.StartsWith("The computer clock moved backwards.", (await client.CheckAsync()).Message);
        }
        using var restarted = Client();
        Assert.StartsWith("The computer clock is behind the last license check.", (await restarted.CheckAsync()).Message);
    }

    [Fact]
    public async Task An_exported_request_is_one_the_manager_accepts()
    {
        using var client = Client();
        string path = Path.Combine(_folder, "pc.hiverequest");
        // The padded customer comes back as Acme. Changing the customer afterwards fails
        // validation, and an empty customer or a blank second value throws before anything is
        // written.
        await client.ExportRequestAsync(path, " Acme ", "PC-1");
        var request = JsonSerializer.Deserialize<LicenseRequest>(await System.IO.File.ReadAllTextAsync(path), LicenseProtocol.Json)!;
        LicenseProtocol.ValidateRequest(request, _now, true);
        Assert.Equal(("Acme", Hardware), (request.Customer, request.HardwareId));
        Assert.Throws<InvalidDataException>(() => LicenseProtocol.ValidateRequest(request with { Customer = "Other" }, _now, true));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ExportRequestAsync(path, "", "PC-1"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ExportRequestAsync(path, "Acme", " "));
    }

    public void Dispose()
    {
        _authority.Dispose();
        // The recursive delete also removes the cached lease and every file the tests wrote.
        Directory.Delete(_folder, true);
    }
}
