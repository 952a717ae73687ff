namespace Hive.Licensing;

/// <summary>
/// An activation request, online or as a .hiverequest file. Signature is the device key's signature
/// over the request with an empty Signature.
/// </summary>
public sealed record LicenseRequest(string ApplicationId, string HardwareId, string DeviceName, string Customer,
    string Kind, string PublicKey, DateTimeOffset CreatedAt, string Nonce, string Signature);
