namespace Hive.Core;

public static class CloudService
{
    /// <summary>The Hive cloud's base address; the setting HIVE_CLOUD_URL replaces the default.</summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("HIVE_CLOUD_URL") is { Length: > 0 } url ? url : "https://cloud.hive.example").TrimEnd('/') + "/";
}
