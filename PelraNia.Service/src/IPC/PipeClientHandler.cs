/*
 * Serves one connected pipe client from connection to disconnection. HandleAsync reads envelopes
 * in a loop until the session returns null, the token is cancelled or an error occurs. It hands
 * each command to the dispatcher and writes the response back tagged with the request's
 * correlation id. The server pushes events to this client through SendEventAsync. On every exit
 * from the loop, Cleanup disposes the session and the write lock and calls the owner's disconnect
 * callback with this handler's Id.
 */
using System.Text.Json;
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PelraNia.Service.IPC;

public sealed class PipeClientHandler
{
    /// <summary>
    /// Created fresh for each connection. The server uses it as the key in its client map and to
    /// remove the handler later.
    /// </summary>
    public Guid Id { get; }

    private readonly PipeSession        _session;
    private readonly ILogger            _logger;
    /// <summary>
    /// Invoked from Cleanup so that the owner can drop this handler.
    /// </summary>
    private readonly Action<Guid>       _onDisconnected;
    private readonly Func<PipeEvent, Task> _broadcast;
    private readonly CommandDispatcher  _dispatcher;
    /// <summary>
    /// One permit, so at most one holder at a time. It is created and disposed by this class.
    /// </summary>
    private readonly SemaphoreSlim      _writeLock;

    public PipeClientHandler(PipeSession session, ILogger logger, Action<Guid> onDisconnected, Func<PipeEvent, Task> broadcast, CommandDispatcher dispatcher)
    {
        this._session = session;
        this._logger = logger;
        this._onDisconnected = onDisconnected;
        this._broadcast = broadcast;
        this._dispatcher = dispatcher;

        Id = Guid.NewGuid();
        _writeLock = new SemaphoreSlim(1, 1);
    }

    public async Task HandleAsync(CancellationToken ct)
    {
        try
        {
            // await using disposes the session when the try block is left, whether normally or by
            // exception.
            await using var session = _session;

            while (true)
            {
                var envelope = await _session.ReadAsync(ct);
                // A null envelope means the client closed the stream, and the loop ends normally.
                if (envelope is null) break;

                this._logger.LogDebug("Receção de {Envelope}", envelope);
                // Envelopes of other kinds, and command envelopes whose payload does not
                // deserialize, are skipped without any response.
                if (envelope.Kind == MessageKind.Command)
                {
                    var command = envelope.GetPayload<PipeCommand>();
                    if (command is not null)
                    {
                        this._logger.LogDebug("A processar o comando {Command}", command);

                        // Commands are handled one at a time: the next read only starts after this
                        // response has been sent.
                        var response = await _dispatcher.DispatchAsync(command, ct);

                        this._logger.LogDebug("A responder com {Response} a {CorrelationId}", response, envelope.CorrelationId);
                        // The session is written directly, so an IOException here ends the loop
                        // through the catch below, just like a read failure.
                        await _session.SendResponseAsync(response, envelope.CorrelationId, ct);
                    }
                }
            }
        }
        catch (IOException)
        {
            // An IOException is taken as an abrupt disconnect and logged only at debug level.
            // Cancellation is swallowed silently.
            this._logger.LogDebug("Cliente {Id} desconectou abruptamente.", Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Erro inesperado no handler do cliente {Id}.", Id);
        }
        finally
        {
            // Cleanup runs on every exit path, so the server always hears about the disconnect.
            Cleanup();
        }
    }

    /// <summary>
    /// Maps Start to ProcessStarted and Stop to ProcessStopped, and any other command throws. A
    /// null target is reported as "system". The event goes out through the broadcast callback, and
    /// so to every client.
    /// </summary>
    private async Task BroadcastStateChangedAsync(PipeCommand command)
    {
        EventType evt = command.Command switch
        {
            CommandType.Start => EventType.ProcessStarted,
            CommandType.Stop => EventType.ProcessStopped,
            _ => throw new ArgumentOutOfRangeException(nameof(command), command.Command, "Unsupported command for a state broadcast.")
        };

        PipeEvent data = new PipeEvent(
            evt,
            command.Target ?? "system"
        );

        await _broadcast(data);
    }

    /// <summary>
    /// Envia um evento assíncrono a este cliente apenas.
    /// Chamado pelo PipeServer.BroadcastAsync.
    /// </summary>
    public async Task SendEventAsync(PipeEvent evt)
    {
        // IOException and ObjectDisposedException are swallowed, so one client that has gone away
        // does not fault the Task.WhenAll of a server broadcast.
        try
        {
            this._logger.LogDebug("A enviar evento: {evt}", evt);
            await _session.SendEventAsync(evt);
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Logs IO failures as errors instead of letting them propagate, unlike the direct session call
    /// in the read loop.
    /// </summary>
    private async Task SendResponseAsync(PipeResponse response, string correlationId, CancellationToken ct)
    {
        try
        {
            this._logger.LogDebug("A mandar a respota: {response}", response);
            await _session.SendResponseAsync(response, correlationId, ct);
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "Falha ao enviar resposta ao cliente {Id}.", Id);
        }
    }

    private async Task Cleanup()
    {
        // Session disposal errors are ignored so that the lock disposal and the disconnect
        // callback still run.
        try { await this._session.DisposeAsync(); } catch { }
        this._writeLock.Dispose();
        this._onDisconnected(Id);
    }
}
