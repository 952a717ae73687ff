using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Hive.Core;

namespace Hive.Tests;

/// <summary>
/// A small Hive cloud on 127.0.0.1 for one test: each "METHOD path" answers with its JSON, and every
/// request is recorded with its bearer token. HIVE_CLOUD_URL points the product at it while it runs.
/// </summary>
sealed class FakeCloud : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly Dictionary<string, object> Routes = [];
    public readonly List<string> Requests = [];

    public FakeCloud()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("HIVE_CLOUD_URL", url);
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string route = context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath.TrimStart('/');
            lock (Requests) Requests.Add(route + " " + context.Request.Headers["Authorization"]);
            context.Response.StatusCode = Routes.TryGetValue(route, out var body) ? 200 : 404;
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body ?? new { }, Json.Options));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HIVE_CLOUD_URL", null);
        _listener.Close();
    }
}
