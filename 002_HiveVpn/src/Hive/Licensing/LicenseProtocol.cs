/*
 * Builds and checks the signed messages of licence activation. A device signs its request with its
 * own ECDSA key over the request serialized with an empty Signature, and ValidateRequest repeats
 * that serialization to verify it. A lease comes back as a payload signed by the licence
 * authority; Authenticate ties it to the application, the hardware id and the device key hash, and
 * ValidateUpdate then compares it with any installed lease.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Hive.Licensing;

public static class LicenseProtocol
{
    /// <summary>
    /// Signing and verification both serialize with these shared options, so the signed bytes match
    /// only when both sides use the same settings.
    /// </summary>
    public static JsonSerializerOptions Json => Core.Json.Options;

    /// <summary>
    /// Lowercase hex of the SHA-256 of the decoded public key, compared ordinally with a lease's
    /// KeyHash.
    /// </summary>
    public static string KeyHash(string publicKey) => Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(publicKey)));

    private static byte[] Signed(LicenseRequest request) => JsonSerializer.SerializeToUtf8Bytes(request with { Signature = "" }, Json);

    public static LicenseRequest CreateRequest(ECDsa deviceKey, string applicationId, string hardwareId, string deviceName,
        string customer, string kind, DateTimeOffset now)
    {
        // The nonce is 16 random bytes as 32 lowercase hex characters, so two requests made in the
        // same instant still differ.
        var request = new LicenseRequest(applicationId, hardwareId, deviceName, customer, kind,
            Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo()), now, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), "");
        // The signature covers the request with an empty Signature, the same bytes that Signed
        // rebuilds on verification.
        return request with { Signature = Convert.ToBase64String(deviceKey.SignData(Signed(request), HashAlgorithmName.SHA256)) };
    }

    /// <summary>
    /// Checks what the License Manager checks: the device key's signature, the kind, a time within
    /// five minutes of now, the activation window's length limits, and both names where required.
    /// </summary>
    public static void ValidateRequest(LicenseRequest request, DateTimeOffset now, bool requireDetails)
    {
        if (request.Kind is not ("request" or "check") || string.IsNullOrWhiteSpace(request.ApplicationId)
            || string.IsNullOrWhiteSpace(request.HardwareId) || string.IsNullOrWhiteSpace(request.Nonce))
            throw new InvalidDataException("The license request is incomplete.");
        // Duration makes the window symmetric: a request up to five minutes ahead of or behind now
        // passes.
        if ((request.CreatedAt - now).Duration() > TimeSpan.FromMinutes(5))
            throw new InvalidDataException("The license request time is not current. Correct the system time.");
        // The length limits apply even when requireDetails is false, where empty names are
        // allowed.
        if (request.Customer.Length > 160 || request.DeviceName.Length > 120)
            throw new InvalidDataException("The customer or device name is too long.");
        if (requireDetails && (string.IsNullOrWhiteSpace(request.Customer) || string.IsNullOrWhiteSpace(request.DeviceName)))
            throw new InvalidDataException("Enter the customer and device name.");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
        // The key must be 256 bits and must verify over the re-serialized request, so changing any
        // field after signing fails here.
        if (key.KeySize != 256 || !key.VerifyData(Signed(request), Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("The license request signature is invalid.");
    }

    /// <summary>
    /// Verifies the authority's signature first, then that the lease names this application, this
    /// hardware id and this device key, and was not issued in the future.
    /// </summary>
    public static LicenseLease Authenticate(SignedLease signed, string authorityKeyPem, string applicationId, string hardwareId,
        string keyHash, DateTimeOffset now)
    {
        var payload = Convert.FromBase64String(signed.Payload);
        using var authority = ECDsa.Create();
        authority.ImportFromPem(authorityKeyPem);
        // The payload is deserialized only after its signature verifies.
        if (!authority.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("The license signature is invalid.");
        var lease = JsonSerializer.Deserialize<LicenseLease>(payload, Json) ?? throw new InvalidDataException("The license is invalid.");
        if (lease.ApplicationId != applicationId)
            throw new InvalidDataException("This license is for another application.");
        if (lease.HardwareId != hardwareId)
            throw new InvalidDataException("This license is for another computer.");
        if (lease.KeyHash != keyHash)
            throw new InvalidDataException("This license is for another device key. Activate this computer again.");
        // Up to two minutes of clock difference are tolerated.
        if (lease.IssuedAt > now.AddMinutes(2))
            throw new InvalidDataException("The license was issued in the future. Correct the system time.");
        return lease;
    }

    /// <summary>An update must be of the same licence and not older than the installed one.</summary>
    public static void ValidateUpdate(LicenseLease installed, LicenseLease incoming)
    {
        if (incoming.LicenseId != installed.LicenseId)
            throw new InvalidDataException("This license file belongs to another license. The installed license was kept.");
        // An equal IssuedAt passes, so the same file can be installed again.
        if (incoming.IssuedAt < installed.IssuedAt)
            throw new InvalidDataException("This license file is older than the installed license. The installed license was kept.");
    }
}
