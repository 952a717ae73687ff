/*
 * Parses dotted-quad CIDR text into a network number with its host bits cleared, tests whether an
 * IPv4 address falls inside it, and checks a gateway's LAN settings. Addresses are handled as
 * big-endian 32-bit numbers, so masking is plain integer arithmetic. ValidateGateway combines
 * Parse, Contains and the mask.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Hive.Core;

/// <summary>An IPv4 network in normalized form: the host bits of Network are always clear.</summary>
public readonly record struct Ipv4Network(uint Network, int Prefix)
{
    public static Ipv4Network Parse(string cidr)
    {
        var parts = cidr.Split('/');
        var octets = parts[0].Split('.');
        // Each octet must be one to three decimal digits that fit a byte, and the prefix must be
        // plain digits no greater than 32; signs, spaces and extra parts are refused.
        if (parts.Length != 2 || octets.Length != 4 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int prefix)
            || prefix > 32 || octets.Any(o => o.Length is < 1 or > 3 || !byte.TryParse(o, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            throw new InvalidDataException("Invalid IPv4 network: " + cidr);
        uint address = octets.Aggregate(0u, (value, octet) => value << 8 | byte.Parse(octet, CultureInfo.InvariantCulture));
        return new(address & Mask(prefix), prefix);
    }

    /// <summary>
    /// Prefix 0 is handled separately because C# masks a 32-bit shift count to five bits, so a
    /// shift by 32 would leave all ones instead of zero.
    /// </summary>
    private static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);

    private static uint ToNumber(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());

    public static IPAddress ToAddress(uint number)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, number);
        return new IPAddress(bytes);
    }

    public bool Contains(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork && (ToNumber(address) & Mask(Prefix)) == Network;

    /// <summary>
    /// The gateway's LAN subnet must parse and its local address must be a host inside it: neither
    /// the network nor the broadcast address.
    /// </summary>
    public static void ValidateGateway(GatewaySettings gateway)
    {
        var subnet = Parse(gateway.Subnet);
        if (!IPAddress.TryParse(gateway.LocalAddress, out var local) || gateway.LocalAddress.Count(c => c == '.') != 3
            || !subnet.Contains(local) || ToNumber(local) == subnet.Network || ToNumber(local) == (subnet.Network | ~Mask(subnet.Prefix)))
            throw new InvalidDataException("The gateway's local address is not a host address of its LAN subnet.");
    }

    public override string ToString() => $"{ToAddress(Network)}/{Prefix}";
}
