/*
 * A pipe reply with a success flag, optional message and optional JSON payload, where
 * PipeJsonOptions converts payloads to and from JsonElement.
 */
using System.Text.Json;

namespace PelraNia.Communication.IPC;

public sealed record PipeResponse(
    bool         Success,
    string?      Message = null,
    JsonElement? Payload = null
)
{
    public static PipeResponse Ok(string? message = null)
        => new(Success: true, Message: message);

    public static PipeResponse Ok<T>(T data, string? message = null)
        => new(Success: true, Message: message, Payload: PipeJsonOptions.ToElement(data));

    /// <summary>
    /// Failures take a required message and carry no payload.
    /// </summary>
    public static PipeResponse Fail(string message)
        => new(Success: false, Message: message);

    public T? GetPayload<T>() => PipeJsonOptions.FromElement<T>(Payload);
}
