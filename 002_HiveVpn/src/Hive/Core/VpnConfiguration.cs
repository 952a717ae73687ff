/*
 * Validates a tunnel descriptor and a private key, then renders them as WireGuard configuration
 * text; any invalid value throws before any text is produced.
 */
using System.Globalization;
using System.Text;

namespace Hive.Core;

/// <summary>Writes the WireGuard configuration of a managed tunnel, checking every value it writes.</summary>
public static class VpnConfiguration
{
    /// <summary>
    /// A WireGuard key is 32 bytes, which base64 renders as exactly 44 characters; the 32-byte
    /// buffer makes any longer decoding fail.
    /// </summary>
    public static bool IsKey(string text) =>
        text.Length == 44 && Convert.TryFromBase64String(text, new byte[32], out int written) && written == 32;

    public static string Build(VpnDescriptor descriptor, string privateKey)
    {
        if (!IsKey(privateKey) || !IsKey(descriptor.PeerPublicKey))
            throw new InvalidDataException("The VPN configuration has an invalid key.");
        Ipv4Network.Parse(descriptor.Address);
        if (descriptor.AllowedIPs.Length == 0)
            throw new InvalidDataException("The VPN configuration allows no addresses.");
        foreach (var allowed in descriptor.AllowedIPs) Ipv4Network.Parse(allowed);
        int colon = descriptor.Endpoint.LastIndexOf(':');
        // The host must be non-empty and made of letters, digits, dots or hyphens, so a bracketed
        // IPv6 endpoint is refused; the port must be 1 to 65535.
        if (colon < 1 || !ushort.TryParse(descriptor.Endpoint[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out ushort port) || port == 0
            || !descriptor.Endpoint[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-'))
            throw new InvalidDataException("The VPN endpoint must be host:port.");
        // Address and AllowedIPs are written as given, not in the normalized form that Parse
        // computes.
        return new StringBuilder()
            .Append("[Interface]\nPrivateKey = ").Append(privateKey).Append("\nAddress = ").Append(descriptor.Address)
            .Append("\n\n[Peer]\nPublicKey = ").Append(descriptor.PeerPublicKey)
            .Append("\nAllowedIPs = ").Append(string.Join(", ", descriptor.AllowedIPs))
            .Append("\nEndpoint = ").Append(descriptor.Endpoint).Append("\nPersistentKeepalive = 25\n").ToString();
    }
}
