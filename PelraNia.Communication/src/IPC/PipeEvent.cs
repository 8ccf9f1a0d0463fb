using System.Text.Json;
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.IPC;

/// <summary>
/// A message the service pushes to its clients without being asked.
/// </summary>
public sealed record PipeEvent(EventType Event, string Target, JsonElement? Payload = null)
{
    public static PipeEvent From<T>(EventType evt, string target, T data)
        => new(evt, target, PipeJsonOptions.ToElement(data));

    public T? GetPayload<T>() => PipeJsonOptions.FromElement<T>(Payload);
}
