using System.IO.Pipes;

namespace PelraNia.Communication.IPC;

/// <summary>
/// Both ends of the service's named pipe.
/// </summary>
public static class PipeServerFactory
{
    public const string PipeName = "PelraNiaService";

    /// <summary>
    /// Waits for the next client and returns its session.
    /// </summary>
    public static async Task<PipeSession> AcceptAsync(CancellationToken ct)
    {
        var server = new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        try
        {
            await server.WaitForConnectionAsync(ct);
            return new PipeSession(server);
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Connects to the service on this machine.
    /// </summary>
    public static async Task<PipeSession> ConnectAsync(int timeoutMs, CancellationToken ct = default)
    {
        var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync(timeoutMs, ct);
            return new PipeSession(client);
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }
}
