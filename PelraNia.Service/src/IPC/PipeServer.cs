/*
 * Accepts pipe connections in a loop and creates a PipeClientHandler for each one. Each handler is
 * kept in a concurrent map keyed by its Id until it reports disconnection. Every new handler is
 * started on the thread pool and is then sent a StateSync event with the supervisor's system
 * state. State changes and crashes from the process manager are subscribed in the constructor and
 * broadcast as events to every connected client.
 */
using System.Collections.Concurrent;
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Core;
using PelraNia.Service.Core.ProcessManagement;
using PelraNia.Service.Core.ProcessManagement.Models;

namespace PelraNia.Service.IPC;

public sealed class PipeServer
{
    private readonly CommandDispatcher dispatcher;
    private readonly Supervisor supervisor;
    private readonly ProcessManager processManager;
    private readonly ILogger<PipeServer> _logger;
    /// <summary>
    /// A concurrent map, because entries are added by the accept loop, removed from handler threads
    /// and enumerated by broadcasts raised from process events.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PipeClientHandler> _clients = new();

    public PipeServer(CommandDispatcher dispatcher, Supervisor supervisor, ProcessManager processManager, ILogger<PipeServer> logger) 
    {
        this.dispatcher = dispatcher;
        this.supervisor = supervisor;
        this.processManager = processManager;
        this._logger = logger;
        // The subscriptions are made once per server instance and stay attached for its lifetime.
        RegisterProcessEvents();
    }
    
    public async Task StartAsync(CancellationToken ct)
    {
        _logger.LogInformation("PipeServer iniciado em '{PipeName}'", PipeServerFactory.PipeName);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                PipeSession session = await PipeServerFactory.AcceptAsync(ct);

                // The handler shares the server's logger and gets RemoveClient and BroadcastAsync
                // as its callbacks.
                var handler = new PipeClientHandler(session, _logger, RemoveClient, BroadcastAsync, dispatcher);

                // The handler is registered before it starts running, so a quick disconnect still
                // finds its entry to remove.
                _clients.TryAdd(handler.Id, handler);

                // Not awaited, so the accept loop continues at once. The handler's own catch
                // blocks deal with its failures.
                _ = Task.Run(() => handler.HandleAsync(ct), ct);

                // Not awaited either, so the StateSync can overlap the handler's first read. Its
                // exceptions are caught inside the method.
                SendInitialStateAsync(handler, ct);

                _logger.LogDebug("Cliente {Id} conectado. Ativos: {Count}", handler.Id, _clients.Count);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao aceitar ligação. A continuar...");
                // The half-second pause prevents a tight loop when accepting keeps failing. This
                // delay sits inside the catch block, so cancellation during the pause is not
                // caught by the loop.
                await Task.Delay(500, ct);
            }
        }

        _logger.LogInformation("PipeServer parado.");
    }

    // Chamado por PipeClientHandler via _broadcast callback.
    public Task BroadcastAsync(PipeEvent evt)
        => Task.WhenAll(_clients.Values.Select(c => c.SendEventAsync(evt)));

    private void RegisterProcessEvents()
    {
        processManager.StateChanged += (_, e) =>
        {
            // Process ids become lower-case client names before they are broadcast.
            string processName = NormalizeProcessId(e.ProcessId);

            // The status is read when the event arrives, and a missing Pid is sent as -1.
            var status = processManager.GetStatus(e.ProcessId);

            // Escutar as alterações de forma a mandar um evento a informar de que houve alteração dos mesmos
            switch (e.Current)
            {
                case ServiceState.Running:
                    // Fire-and-forget. Per-client IO failures are already swallowed in
                    // SendEventAsync.
                    _ = BroadcastAsync(PipeEvent.From<int>(EventType.ProcessStarted, processName, status.Pid ?? -1));
                    break;
                case ServiceState.Stopped:
                    _ = BroadcastAsync(PipeEvent.From<int>(EventType.ProcessStopped, processName, status.Pid ?? -1));
                    break;
            }
        };

        processManager.ProcessCrashed += (_, e) =>
        {
            string processName = NormalizeProcessId(e.ProcessId);
            // A crash event carries the exit code in place of a pid.
            _ = BroadcastAsync(PipeEvent.From<int>(EventType.ProcessCrashed, processName, e.ExitCode));
        };
    }

    /// <summary>
    /// Strips a leading "PHP-" in any letter case and lower-cases the rest. For example, "PHP-Main"
    /// gives "main" and "Apache" gives "apache".
    /// </summary>
    private static string NormalizeProcessId(string processId)
    {
        if (processId.StartsWith("PHP-", StringComparison.OrdinalIgnoreCase)) return processId[4 ..].ToLowerInvariant();
        else return processId.ToLowerInvariant();
    }

    private void RemoveClient(Guid id)
    {
        // TryRemove does nothing if the id is already gone, so repeated calls do no harm.
        _clients.TryRemove(id, out _);
        _logger.LogDebug("Cliente {Id} removido. Ativos: {Count}", id, _clients.Count);
    }

    private async Task SendInitialStateAsync(PipeClientHandler handler, CancellationToken ct)
    {
        try
        {
            // Uses CancellationToken.None, so server shutdown does not cancel this state query.
            var state = await supervisor.GetSystemStateAsync(CancellationToken.None);

            await handler.SendEventAsync(new PipeEvent(
                EventType.StateSync,
                "system",
                PipeJsonOptions.ToElement(state)
            ));

            _logger.LogDebug("StateSync enviado ao cliente {Id}.", handler.Id);
        }
        catch (Exception ex)
        {
            // A failure is only logged at debug level, and the client stays connected without an
            // initial sync.
            _logger.LogDebug(ex, "Falha ao enviar StateSync ao cliente {Id}.", handler.Id);
        }
    }
}
