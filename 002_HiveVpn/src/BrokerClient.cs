/*
 * Client side of the VPN broker: it opens the named pipe that BrokerHost serves by default, sends
 * one request and returns the reply. TryStatus wraps a status call so that expected failures come
 * back as null.
 */
using System.ComponentModel;
using System.IO.Pipes;
using Hive.Licensing;

namespace Hive.Vpn;

public static class BrokerClient
{
    public static async Task<BrokerResponse> Call(BrokerRequest request, CancellationToken stop = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The 110-second limit covers both connecting and the whole exchange, and the caller's
        // token can still cancel earlier. Connecting by itself gives up after 5 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(110));
        await using var pipe = new NamedPipeClientStream(
            ".", "SyteRo.Gateway.Vpn.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5_000, timeout.Token);
        return await BrokerProtocol.Exchange(pipe, request, timeout.Token);
    }

    // Status is best-effort: pipe errors or an unresponsive service yield null.
    public static async Task<BrokerResponse?> TryStatus(CancellationToken stop = default)
    {
        // Other exceptions still propagate, such as the InvalidDataException thrown for a
        // malformed, oversized or trailing reply.
        try
        {
            return await Call(new BrokerRequest("status"), stop);
        }
        catch (Exception exception) when (exception is
                                              IOException or Win32Exception or InvalidOperationException or
                                              UnauthorizedAccessException or OperationCanceledException or TimeoutException)
        {
            return null;
        }
    }
}
