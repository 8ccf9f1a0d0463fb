using System.Text;
using System.Text.Json;
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.IPC;

/// <summary>
/// One connected end of the pipe. Each envelope is one line of UTF-8 JSON ending in '\n'.
/// Writes are serialised, so responses and broadcasts from different tasks never interleave.
/// </summary>
public sealed class PipeSession : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public PipeSession(Stream stream)
    {
        _stream = stream;
        _reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
    }

    /// <summary>
    /// Reads the next envelope; null when the other side closed the pipe.
    /// </summary>
    public async Task<PipeEnvelope?> ReadAsync(CancellationToken ct)
    {
        var line = await _reader.ReadLineAsync(ct);
        return line is null ? null : JsonSerializer.Deserialize<PipeEnvelope>(line, PipeJsonOptions.Options);
    }

    /// <summary>
    /// Sends a command and returns the correlation id its response will carry.
    /// </summary>
    public async Task<string> SendCommandAsync(PipeCommand command, CancellationToken ct = default)
    {
        var correlationId = Guid.NewGuid().ToString("N");
        await WriteAsync(new PipeEnvelope(MessageKind.Command, correlationId, PipeJsonOptions.ToElement(command)), ct);
        return correlationId;
    }

    public Task SendResponseAsync(PipeResponse response, string correlationId, CancellationToken ct)
        => WriteAsync(new PipeEnvelope(MessageKind.Response, correlationId, PipeJsonOptions.ToElement(response)), ct);

    public Task SendEventAsync(PipeEvent evt, CancellationToken ct = default)
        => WriteAsync(new PipeEnvelope(MessageKind.Event, string.Empty, PipeJsonOptions.ToElement(evt)), ct);

    private async Task WriteAsync(PipeEnvelope envelope, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope, PipeJsonOptions.Options) + "\n");
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(bytes, ct);
            await _stream.FlushAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _reader.Dispose();
        await _stream.DisposeAsync();
    }
}
