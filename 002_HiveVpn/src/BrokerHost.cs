/*
 * Serves the VPN broker pipe one connection at a time. Each client sends one request, the caller's
 * Windows SID is checked, and the dispatcher's reply or a failure message is written back. The
 * client must then answer with an acknowledgment byte before the pipe is disconnected and reused
 * for the next client. Connection-level errors go to the optional callback, and the loop continues
 * until the stop token is cancelled.
 */
using System.IO.Pipes;
using System.Text.Json;
using Hive.Core;

namespace Hive.Vpn;

public sealed class BrokerHost
{
    private readonly string _ownerSid;
    private readonly BrokerDispatcher _dispatcher;
    private readonly string _pipeName;
    private readonly Action<Exception>? _connectionError;

    public BrokerHost(string ownerSid, BrokerDispatcher dispatcher, string pipeName = "SyteRo.Gateway.Vpn.v1",
        Action<Exception>? connectionError = null)
    {
        _ownerSid = ownerSid;
        _dispatcher = dispatcher;
        _pipeName = pipeName;
        _connectionError = connectionError;
    }

    public async Task Run(CancellationToken stop)
    {
        using var pipe = NativePipe.CreateServer(_pipeName, _ownerSid);
        while (!stop.IsCancellationRequested)
        {
            bool connected = false;
            try
            {
                await pipe.WaitForConnectionAsync(stop);
                connected = true;
                // Each connection gets 105 seconds for the whole read, dispatch, write and
                // acknowledgment sequence, which is slightly less than the client's 110-second
                // limit.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
                deadline.CancelAfter(TimeSpan.FromSeconds(105));
                var request = await BrokerProtocol.Read<BrokerRequest>(pipe, deadline.Token);
                string caller = NativePipe.CallerSid(pipe);
                // Besides the owner SID, S-1-5-18 is accepted, but only for status. A rejected
                // caller gets no reply at all, because the exception skips straight to the outer
                // catch.
                if (caller != _ownerSid && !(caller == "S-1-5-18" && request.Operation == "status"))
                    throw new UnauthorizedAccessException("This Windows account is not registered for Hive VPN.");
                BrokerResponse response;
                try
                {
                    response = await _dispatcher.Handle(request, deadline.Token);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                {
                    // Cloud HTTP failures and timeouts get fixed wording, and any other message
                    // longer than 900 characters is replaced, so the reply text stays bounded.
                    string message = exception is HttpRequestException
                        ? "Hive could not authorize this VPN request. Check computer approval, site permissions and internet access."
                        : exception is OperationCanceledException
                            ? "The VPN service request timed out. Check connection diagnostics."
                            : exception.Message.Length <= 900 ? exception.Message : "The VPN operation failed. Check diagnostics.";
                    response = new BrokerResponse(false, message, ServiceFiles.Version);
                }
                await BrokerProtocol.Write(pipe, response, deadline.Token);
                var acknowledged = new byte[1];
                await pipe.ReadExactlyAsync(acknowledged, deadline.Token);
                if (acknowledged[0] != 6)
                    throw new InvalidDataException("Invalid VPN service response acknowledgment.");
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or OperationCanceledException)
            {
                _connectionError?.Invoke(exception);
            }
            finally
            {
                // The pipe is disconnected only after a client has connected, because when the
                // wait itself is cancelled the pipe has no client.
                if (connected)
                    pipe.Disconnect();
            }
        }
    }
}
