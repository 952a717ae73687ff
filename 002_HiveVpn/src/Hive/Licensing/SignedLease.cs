namespace Hive.Licensing;

/// <summary>
/// Payload is base64 of the lease's JSON; Signature is the licence authority's ECDSA P-256/SHA-256
/// signature over the decoded payload, base64.
/// </summary>
public sealed record SignedLease(string Payload, string Signature);
