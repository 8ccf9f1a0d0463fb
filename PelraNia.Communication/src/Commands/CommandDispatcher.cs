using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;

namespace PelraNia.Communication.Commands;

/// <summary>
/// Routes each command to the handler registered for its type. A missing handler or a
/// handler's exception becomes a failed response, so the client loop goes on.
/// </summary>
public sealed class CommandDispatcher
{
    private readonly Dictionary<CommandType, ICommandHandler> _handlers;

    public CommandDispatcher(IEnumerable<ICommandHandler> handlers)
    {
        _handlers = handlers.ToDictionary(h => h.HandledCommand);
    }

    public async Task<PipeResponse> DispatchAsync(PipeCommand command, CancellationToken ct)
    {
        if (!_handlers.TryGetValue(command.Command, out var handler))
            return PipeResponse.Fail($"No handler for command '{command.Command}'.");

        try
        {
            return await handler.HandleAsync(command, ct);
        }
        catch (Exception ex)
        {
            return PipeResponse.Fail(ex.Message);
        }
    }
}
