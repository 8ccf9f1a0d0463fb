/*
 * Contract the dispatcher indexes by HandledCommand, so each command type maps to one handler that
 * answers it asynchronously.
 */
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;

namespace PelraNia.Communication.Commands;

/// <summary>
/// Serves one <see cref="CommandType"/>.
/// </summary>
public interface ICommandHandler
{
    CommandType HandledCommand { get; }

    Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default);
}
