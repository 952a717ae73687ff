/*
 * Defines the request and reply records and the framing used on the broker pipe, where each
 * message is UTF-8 JSON preceded by a 4-byte little-endian length. Validate checks a request's
 * fields against its operation, and Write and Read frame single messages. Exchange runs the client
 * side of one round trip, including the acknowledgment byte that BrokerHost waits for.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hive.Core;
using Hive.Licensing;

namespace Hive.Vpn;

public sealed record BrokerRequest(string Operation, string? DeviceId = null, string? Token = null,
    string? PrivateKey = null, string? SiteId = null, SignedLease? License = null);

// NatStatus is only populated for diagnostics requests.
public sealed record BrokerResponse(bool Success, string Message, string Version = "", bool Running = false,
    VpnDescriptor? Descriptor = null, string? NatStatus = null);

public static class BrokerProtocol
{
    public const int MaximumMessage = 32_768;
    /// <summary>
    /// Reading is stricter than writing: a message carrying a JSON property that the target record
    /// does not declare fails with JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(Json.Options)
        { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public static void Validate(BrokerRequest request)
    {
        if (request.Operation is not ("status" or "connect" or "disconnect" or "update" or "diagnostics" or "license"))
            throw new InvalidDataException("Unsupported VPN service operation.");
        if (request.Operation == "connect")
        {
            // A connect needs a device id, a token of 1 to 512 characters with no control
            // characters, and a valid private key. The site id may be absent, but if it is given
            // it must also be a valid id.
            if (!ValidId(request.DeviceId) || string.IsNullOrEmpty(request.Token) || request.Token.Length > 512
                || request.Token.Any(char.IsControl) || request.PrivateKey is null
                || !VpnConfiguration.IsKey(request.PrivateKey) || request.SiteId is not null && !ValidId(request.SiteId))
                throw new InvalidDataException("Invalid approved-computer VPN request.");
        }
        else if (request.DeviceId is not null || request.Token is not null || request.PrivateKey is not null
                 || request.SiteId is not null)
            throw new InvalidDataException("Unexpected VPN service request fields.");
        if (request.License is not null && request.Operation is not "connect" and not "license")
            throw new InvalidDataException("Unexpected license field.");
        if (request.License is { } lease)
        {
            if (lease.Payload.Length > 16_000 || lease.Signature.Length > 256)
                throw new InvalidDataException("License is too large.");
        }
    }

    private static bool ValidId(string? id)
    {
        // Ids are 1 to 100 characters of ASCII letters, digits, '-' or '_', so "site-01" passes
        // and "site 01" fails.
        return !string.IsNullOrWhiteSpace(id) && id.Length <= 100 && id.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    public static async Task Write<T>(Stream stream, T value, CancellationToken stop)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value, Json.Options);
        // Bodies over 32,768 bytes are refused before anything is written, so a failed Write
        // leaves the stream untouched. As an example, a 300-byte body gets the header bytes 2C 01
        // 00 00.
        if (body.Length is < 1 or > MaximumMessage)
            throw new InvalidDataException("VPN service message is too large.");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, stop);
        await stream.WriteAsync(body, stop);
        await stream.FlushAsync(stop);
    }

    public static async Task<T> Read<T>(Stream stream, CancellationToken stop)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, stop);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a bad header cannot request a
        // huge buffer, and a negative value also fails here.
        if (length is < 1 or > MaximumMessage)
            throw new InvalidDataException("Invalid VPN service message length.");
        byte[] body = new byte[length];
        await stream.ReadExactlyAsync(body, stop);
        return JsonSerializer.Deserialize<T>(body, Options) ??
               throw new InvalidDataException("Missing VPN service request.");
    }

    public static async Task<BrokerResponse> Exchange(Stream stream, BrokerRequest request, CancellationToken stop)
    {
        await Write(stream, request, stop);
        var response = await Read<BrokerResponse>(stream, stop);
        await stream.WriteAsync(new byte[] { 6 }, stop);
        await stream.FlushAsync(stop);
        var trailing = new byte[1];
        // After the acknowledgment the host disconnects, so this read should return 0 bytes. Any
        // further byte means the reply was not the only message sent.
        if (await stream.ReadAsync(trailing, stop) != 0)
            throw new InvalidDataException("Unexpected VPN service response data.");
        return response;
    }
}
