using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelraNia.Communication.IPC;

/// <summary>
/// The one set of JSON options both ends of the pipe use: web defaults (camelCase,
/// case-insensitive) and enums as strings.
/// </summary>
public static class PipeJsonOptions
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static JsonElement ToElement<T>(T value)
        => JsonSerializer.SerializeToElement(value, Options);

    /// <summary>
    /// Returns default when there is no element.
    /// </summary>
    public static T? FromElement<T>(JsonElement? element)
        => element is { } e ? e.Deserialize<T>(Options) : default;
}
