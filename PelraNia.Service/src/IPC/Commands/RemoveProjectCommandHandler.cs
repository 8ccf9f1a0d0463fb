/*
 * Deletes the project named by the command's Target, running the deletion on the thread pool. A
 * state-validation failure returns its own message to the client. Any other exception returns a
 * generic message and is logged as an error.
 */
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Service.Services;

namespace PelraNia.Service.IPC.Commands;

public sealed class RemoveProjectCommandHandler : ICommandHandler
{
    private readonly ProjectService                         projectService;
    private readonly ILogger<RemoveProjectCommandHandler>   _logger;

    /// <param name="projectService">The project service instance.</param>
    /// <param name="logger">The logger instance for diagnostic reporting.</param>
    public RemoveProjectCommandHandler(
        ProjectService                          projectService,
        ILogger<RemoveProjectCommandHandler>    logger)
    {
        this.projectService     = projectService;
        this._logger            = logger;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.RemoveProject;

    /// <inheritdoc />
    public async Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        if (command.Target == null)
            return PipeResponse.Fail("Target (project name) is required.");

        try
        {
            var projectName = command.Target; 

            // Task.Run moves the synchronous Delete off the caller. The token only stops the work
            // from starting if it is already cancelled. A resulting OperationCanceledException is
            // not an InvalidOperationException, so it lands in the generic catch below.
            await Task.Run(() => projectService.Delete(projectName), ct);
            return PipeResponse.Ok($"Project '{projectName}' removed.");
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is treated as an expected refusal, so its message is
            // passed through to the client and it is logged only as a warning.
            _logger.LogWarning(ex, "Failed to remove project due to state validation.");
            return PipeResponse.Fail(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An unhandled exception occurred while deleting the project.");
            // Other exceptions are logged in full, but the client only receives a fixed message.
            return PipeResponse.Fail("An internal error occurred while processing the deletion request.");
        }
    }
}
