using System.Text.Json;
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.IPC;

/// <summary>
/// One line on the pipe. A response carries the CorrelationId of the command it answers;
/// events carry an empty one.
/// </summary>
public sealed record PipeEnvelope(MessageKind Kind, string CorrelationId, JsonElement? Payload = null)
{
    public T? GetPayload<T>() => PipeJsonOptions.FromElement<T>(Payload);
}
