/*
 * Checks a vendor-signed service release. Verify authenticates the manifest with the embedded
 * public key and checks its expiry and fields. VerifyFile then matches a file against the
 * manifest's size and hash, and compares only against the manifest it is given, so Verify must
 * pass first.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Hive.Core;

namespace Hive.Vpn;

/// <summary>A vendor-signed service release; Signature covers the manifest with an empty Signature.</summary>
public sealed record SignedServiceUpdate(string Version, string FileName, long Size, string Sha256, DateTimeOffset ExpiresAt, string Signature);

public static class ServiceUpdateTrust
{
    /// <summary>
    /// The vendor's service-update key is embedded only in official builds; without it no update
    /// or embedded service is trusted.
    /// </summary>
    public static void Verify(SignedServiceUpdate manifest, DateTimeOffset now)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hive.ServiceUpdatePublicKey")
            ?? throw new InvalidOperationException("The service update key is missing. Install an official Hive build.");
        using var reader = new StreamReader(stream);
        using var key = ECDsa.Create();
        key.ImportFromPem(reader.ReadToEnd());
        // The manifest is re-serialized with an empty Signature and the shared JSON options, so
        // the bytes must match the vendor's serialization exactly.
        var signed = JsonSerializer.SerializeToUtf8Bytes(manifest with { Signature = "" }, Json.Options);
        if (!key.VerifyData(signed, Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("The VPN service update signature is invalid.");
        if (manifest.ExpiresAt <= now)
            throw new InvalidDataException("The VPN service update metadata has expired.");
        // The version must parse as a Version, such as 1.4.2. The file name must be a bare name
        // with no folder part, no invalid character and no leading dot.
        if (!Version.TryParse(manifest.Version, out _) || manifest.Size <= 0 || string.IsNullOrWhiteSpace(manifest.FileName)
            || manifest.FileName != Path.GetFileName(manifest.FileName) || manifest.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || manifest.FileName.StartsWith('.'))
            throw new InvalidDataException("The VPN service update metadata is invalid.");
    }

    public static async Task VerifyFile(SignedServiceUpdate manifest, string path, CancellationToken stop = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before the file is hashed.
        if (file.Length != manifest.Size)
            throw new InvalidDataException("The VPN service file does not have its signed size.");
        var hash = await SHA256.HashDataAsync(file, stop);
        // Hex case is ignored, so both upper- and lowercase digests match.
        if (!string.Equals(Convert.ToHexString(hash), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The VPN service file does not match its signed hash.");
    }
}
