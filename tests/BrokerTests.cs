/*
 * Checks the VPN broker from several sides. BrokerProtocol.Validate is run against lists of
 * well-formed and malformed requests, and the frame length bounds of Read and Write are tested. A
 * full Exchange runs over a real named pipe. BrokerDispatcher's ordering of license check, cloud
 * resolution, engine start and update is checked using FakeEngine and FakeSource.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using Hive.Licensing;
using Hive.Vpn;

namespace Hive.Tests;

public class BrokerTests
{
    /// <summary>
    /// A connect request that passes validation, using the well-formed key from Keys.Key and a
    /// lease; the Refused cases change one field of it with a with-expression.
    /// </summary>
    static BrokerRequest Connect(string? site = "site-1") => new("connect", "device-1", "token", Keys.Key(7), site, new SignedLease("p", "s"));

    public static TheoryData<BrokerRequest> Accepted => new()
    {
        new BrokerRequest("status"), Connect(), Connect(null), new BrokerRequest("license", License: new SignedLease("p", "s")),
        new BrokerRequest("disconnect"), new BrokerRequest("update"), new BrokerRequest("diagnostics")
    };

    /// <summary>
    /// Each entry must be refused. The cases are an unknown operation and a device id with path
    /// characters. They include an empty, 513-character or multi-line token, a short private key
    /// and a site id with a space. They also cover a status with a device id, a disconnect with a
    /// lease, and a lease whose payload is 16,001 or signature 257 characters long.
    /// </summary>
    public static TheoryData<BrokerRequest> Refused => new()
    {
        new BrokerRequest("shell"),
        Connect() with { DeviceId = "../me" }, Connect() with { Token = "" }, Connect() with { Token = new string('t', 513) },
        Connect() with { Token = "a\nb" }, Connect() with { PrivateKey = "short" }, Connect() with { SiteId = "site 1" },
        new BrokerRequest("status", DeviceId: "device-1"), new BrokerRequest("disconnect", License: new SignedLease("p", "s")),
        Connect() with { License = new SignedLease(new string('p', 16_001), "s") }, Connect() with { License = new SignedLease("p", new string('s', 257)) }
    };

    [Theory, MemberData(nameof(Accepted))]
    public void Validate_accepts_well_formed_requests(BrokerRequest request) => BrokerProtocol.Validate(request);

    [Theory, MemberData(nameof(Refused))]
    public void Validate_refuses_malformed_requests(BrokerRequest request) =>
        Assert.Throws<InvalidDataException>(() => BrokerProtocol.Validate(request));

    [Theory, InlineData(0), InlineData(BrokerProtocol.MaximumMessage + 1)]
    public async Task Read_refuses_a_frame_length_out_of_bounds(int length)
    {
        var frame = new byte[8];
        // The length goes little-endian into the first four bytes; both 0 and one past
        // MaximumMessage must be refused.
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => BrokerProtocol.Read<BrokerRequest>(new MemoryStream(frame), default));
    }

    [Fact]
    public async Task Write_refuses_a_body_over_the_limit() =>
        await Assert.ThrowsAsync<InvalidDataException>(() => BrokerProtocol.Write(new MemoryStream(), new string('x', BrokerProtocol.MaximumMessage), default));

    /// <summary>A server that answers like BrokerHost: the response, then the acknowledgment, then optionally one byte too many.</summary>
    static async Task<BrokerResponse> ExchangeWith(bool trailing, Action<byte> acknowledged)
    {
        string name = "hive-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var request = await BrokerProtocol.Read<BrokerRequest>(server, default);
            await BrokerProtocol.Write(server, new BrokerResponse(true, "answer to " + request.Operation), default);
            var ack = new byte[1];
            // Blocks until Exchange sends its one-byte acknowledgment, so the trailing byte
            // arrives only after the client has read the full response.
            await server.ReadExactlyAsync(ack);
            acknowledged(ack[0]);
            if (trailing) await server.WriteAsync(new byte[] { 1 });
            server.Disconnect();
        });
        await client.ConnectAsync(5_000);
        // Awaiting the server task in finally surfaces server-side failures and keeps both pipes
        // open until it ends.
        try { return await BrokerProtocol.Exchange(client, new BrokerRequest("status"), default); }
        finally { await serving; }
    }

    [Fact]
    public async Task Exchange_acknowledges_the_response_over_a_pipe()
    {
        byte ack = 0;
        var response = await ExchangeWith(false, b => ack = b);
        Assert.Equal("answer to status", response.Message);
        Assert.Equal(6, ack);
        // With one byte too many after the acknowledgment, Exchange must throw
        // InvalidDataException rather than return.
        await Assert.ThrowsAsync<InvalidDataException>(() => ExchangeWith(true, _ => { }));
    }

    [Fact]
    public async Task Status_is_null_when_the_service_is_not_running() => Assert.Null(await BrokerClient.TryStatus());

    [Fact]
    public async Task Connect_checks_the_license_before_the_cloud()
    {
        var source = new FakeSource();
        // The last argument is the license check; here it throws, and the test expects that error
        // with no call to the source, so licensing comes before any cloud request.
        var dispatcher = new BrokerDispatcher(new FakeEngine(), source, () => Task.FromResult(""),
            _ => throw new InvalidOperationException("unlicensed"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.Handle(Connect(), default));
        Assert.Equal("unlicensed", error.Message);
        Assert.Empty(source.Calls);
    }

    [Fact]
    public async Task Connect_reports_the_tunnel()
    {
        var engine = new FakeEngine();
        var response = await new BrokerDispatcher(engine, new FakeSource(), () => Task.FromResult(""), _ => Task.CompletedTask).Handle(Connect(), default);
        Assert.True(response.Success && response.Running);
        Assert.Equal("Hive", response.Descriptor!.TunnelName);
    }

    [Fact]
    public async Task A_failed_tunnel_releases_the_remote_session_and_rethrows_the_engine_error()
    {
        var engine = new FakeEngine { ConnectFailure = new IOException("tunnel failed") };
        var source = new FakeSource { DisconnectFailure = new HttpRequestException("cloud down") };
        var dispatcher = new BrokerDispatcher(engine, source, () => Task.FromResult(""));
        var error = await Assert.ThrowsAsync<IOException>(() => dispatcher.Handle(Connect(), default));
        Assert.Equal("tunnel failed", error.Message);
        // The remote release is still attempted after the engine fails, and its own
        // HttpRequestException must not replace the engine's IOException.
        Assert.Equal(["resolve", "disconnect-remote"], source.Calls);
    }

    [Fact]
    public async Task Update_is_refused_while_a_tunnel_runs()
    {
        bool updated = false;
        // A running engine must make update throw without ever calling the update delegate.
        var dispatcher = new BrokerDispatcher(new FakeEngine { Running = true }, new FakeSource(), () => { updated = true; return Task.FromResult("done"); });
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.Handle(new BrokerRequest("update"), default));
        Assert.False(updated);
    }

    [Fact]
    public async Task License_refresh_needs_licensing()
    {
        // Built without a license check, so a license request must throw.
        var dispatcher = new BrokerDispatcher(new FakeEngine(), new FakeSource(), () => Task.FromResult(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.Handle(new BrokerRequest("license", License: new SignedLease("p", "s")), default));
    }
}
