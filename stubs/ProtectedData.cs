// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which runs only on Windows. Only the
// test project compiles it, beside LicenseClient.cs; the products use the real package. It does the
// real work with a key that it holds for the life of the process: AES-GCM bound to the entropy and
// the scope, so other entropy or changed bytes fail with CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    private static byte[] Bound(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), Bound(optionalEntropy, scope));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The protected data is invalid.");
        var clear = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), clear, Bound(optionalEntropy, scope));
        return clear;
    }
}
