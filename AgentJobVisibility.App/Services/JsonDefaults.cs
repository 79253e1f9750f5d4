using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Shared serializer options, most importantly <see cref="JsonStringEnumConverter"/> so that
/// enums round-trip as their names.
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// Populate fills existing collections and objects from JSON instead of replacing them, and
    /// null properties are omitted on write.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() }
    };
}
