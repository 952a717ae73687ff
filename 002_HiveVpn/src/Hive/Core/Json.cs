using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hive.Core;

/// <summary>The product's one JSON setting: web defaults (camelCase, case-insensitive reads), enums as strings.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        { Converters = { new JsonStringEnumConverter() } };
}
