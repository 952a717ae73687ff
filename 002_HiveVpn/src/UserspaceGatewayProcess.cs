/*
 * Runs a separate gateway executable, passes it one JSON config line on standard input, and tracks
 * the JSON status lines it prints on standard output. Start launches the process, starts
 * background readers for output and error, writes the config, then waits up to 12 seconds for the
 * first valid status or an error line. ReadStatus stores the latest status and its arrival time,
 * which Running reads to judge health. DisposeAsync ends the child's input, waits up to 10
 * seconds, kills the process tree if needed, then awaits both readers.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Hive.Vpn;

public sealed record UserspaceStatus(bool Ready, long LastHandshake, long Tcp, long Udp, ulong Received, ulong Sent, ulong Rejected);

/// <summary>Owns the separate userspace gateway process.</summary>
public sealed class UserspaceGatewayProcess : IAsyncDisposable
{
    private readonly string _executable;
    private Process? _process;
    private Task? _reader, _errors;
    private volatile UserspaceStatus? _status;
    private long _lastStatusTicks;
    /// <summary>
    /// Continuations run asynchronously, so the code after Start's await does not run inline on the
    /// reader loop when it completes this source.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _disposed;

    /// <summary>
    /// All three must hold; for example, a ready status received 16 seconds ago gives false even
    /// though the process is still alive.
    /// </summary>
    public bool Running => _process is { HasExited: false } && _status?.Ready == true &&
        DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastStatusTicks) < TimeSpan.FromSeconds(15).Ticks;

    public UserspaceStatus? Status => _status;
    public static string Executable => Path.Combine(Path.GetDirectoryName(ServiceFiles.Executable(ServiceFiles.Version))!, "HiveUserspace.exe");
    public UserspaceGatewayProcess() : this(Executable) { }
    private UserspaceGatewayProcess(string executable) => _executable = Path.GetFullPath(executable);

    public static UserspaceGatewayProcess ForUserApplication() => new(Path.Combine(AppContext.BaseDirectory, "HiveUserspace.exe"));

    public async Task Start(UserspaceGatewayConfig config)
    {
        if (_process is not null) throw new InvalidOperationException("The userspace gateway is already started.");
        ServiceFiles.RejectLinks(Path.GetDirectoryName(_executable)!);
        if (!File.Exists(_executable)) throw new InvalidOperationException("The userspace gateway component is missing. Ask your administrator to review the installation and security notifications.");
        if ((File.GetAttributes(_executable) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The userspace gateway cannot be a redirected file.");
        ProcessStartInfo start = new(_executable)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(_executable)!
        };
        _process = Process.Start(start) ?? throw new InvalidOperationException("The userspace gateway could not start.");
        // Both readers start before the config is written, so the child's output and error pipes
        // are drained from its first write.
        _reader = ReadStatus(_process);
        _errors = DiscardErrors(_process);
        try
        {
            await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(config, Core.Json.Options));
            await _process.StandardInput.FlushAsync();
            // WaitAsync throws TimeoutException after 12 seconds; the catch below disposes the
            // process and rethrows that or any reported error.
            await _ready.Task.WaitAsync(TimeSpan.FromSeconds(12));
        }
        catch
        {
            await DisposeAsync();
            throw;
        }
    }

    private async Task ReadStatus(Process process)
    {
        try
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) is not null)
            {
                try
                {
                    // Only the first outcome counts: after a good status completes the source,
                    // later error or malformed lines leave it unchanged, and the loop keeps
                    // reading.
                    if (JsonSerializer.Deserialize<JsonElement>(line).TryGetProperty("error", out JsonElement error))
                        _ready.TrySetException(new InvalidOperationException(error.GetString()));
                    else
                    {
                        _status = JsonSerializer.Deserialize<UserspaceStatus>(line, Core.Json.Options);
                        Interlocked.Exchange(ref _lastStatusTicks, DateTime.UtcNow.Ticks);
                        // Each good line refreshes the status and timestamp, which keeps Running
                        // true while lines keep arriving.
                        _ready.TrySetResult();
                    }
                }
                catch { _ready.TrySetException(new InvalidOperationException("The userspace gateway reported an invalid result.")); }
            }
            // Reached when output closes; if no status was seen yet, Start fails with this
            // message.
            _ready.TrySetException(new InvalidOperationException("The userspace gateway stopped."));
        }
        catch { _ready.TrySetException(new InvalidOperationException("The userspace gateway stopped.")); }
    }

    private static async Task DiscardErrors(Process process)
    {
        try
        { char[] buffer = new char[1024]; while (await process.StandardError.ReadAsync(buffer.AsMemory()) > 0) { } }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_process is { } process)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Closing input ends the child's stdin; a timeout or pipe failure lands in the
                    // catch, which kills the whole process tree.
                    process.StandardInput.Close();
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
                    await process.WaitForExitAsync(timeout.Token);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                }
            }
            // The readers finish once the exited process's pipes close, so awaiting them here lets
            // Dispose follow.
            if (_reader is not null) await _reader;
            if (_errors is not null) await _errors;
            process.Dispose();
            _process = null;
        }
    }
}
