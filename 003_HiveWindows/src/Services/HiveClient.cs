using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Hive.Core;

namespace Hive.Windows.Services;

/// <summary>
/// The app's calls to the Hive cloud with this computer's token. Redirects are disabled so the token
/// only goes to the configured base address; a refused call throws a message the window shows.
/// </summary>
public sealed class HiveClient : IDisposable
{
    private readonly HttpClient _http;

    public HiveClient(SettingsStore settings)
    {
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(CloudService.BaseUrl),
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
    }

    public async Task<T> Get<T>(string path)
    {
        using var response = await _http.GetAsync(path);
        Ensure(response);
        return await response.Content.ReadFromJsonAsync<T>(Json.Options) ?? throw new InvalidDataException("Hive sent an empty answer.");
    }

    public async Task Post(string path, object body)
    {
        using var response = await _http.PostAsJsonAsync(path, body, Json.Options);
        Ensure(response);
    }

    private static void Ensure(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Hive refused the request ({(int)response.StatusCode} {response.ReasonPhrase}). Check this computer's approval and site permissions.");
    }

    public void Dispose() => _http.Dispose();
}
