namespace Hive.Licensing;

/// <summary>Version 2 is the one-time activation licence for permanent offline use; no expiry means perpetual.</summary>
public sealed record LicenseLease(int Version, string LicenseId, string ApplicationId, string HardwareId, string KeyHash,
    string Customer, string DeviceName, DateTimeOffset IssuedAt, DateTimeOffset? LicenseExpiresAt, bool Revoked);

/// <summary>The License Manager's answer: a lease, or a message saying why there is none.</summary>
public sealed record LicenseReply(SignedLease? Lease, string? Message);
