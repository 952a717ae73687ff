using System.IO;
using System.Text.Json;
using Hive.Core;

namespace Hive.Windows.Services;

/// <summary>
/// This computer's approved identity for one profile, kept under the user's local application data
/// (not in the install folder, so uninstalling keeps it): %LOCALAPPDATA%\Hive\Gateway\device.json,
/// or device-NAME.json for --profile=NAME. Empty where there is none.
/// </summary>
public sealed class SettingsStore
{
    private sealed record DeviceIdentity(string? DeviceId, string? Token, string? PrivateKey);

    public string DeviceId { get; } = "";
    public string Token { get; } = "";
    public string PrivateKey { get; } = "";
    public bool Approved => DeviceId.Length > 0 && Token.Length > 0 && PrivateKey.Length > 0;

    public SettingsStore(string? profile)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hive", "Gateway",
            string.IsNullOrEmpty(profile) ? "device.json" : "device-" + profile + ".json");
        if (!File.Exists(path)) return;
        var saved = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllBytes(path), Json.Options);
        DeviceId = saved?.DeviceId ?? ""; Token = saved?.Token ?? ""; PrivateKey = saved?.PrivateKey ?? "";
    }
}
