/*
 * Applies an alias list sent over the pipe to a named project. It then rebuilds the shared Alias
 * file from every project and returns the reloaded project. A missing target name or payload gives
 * a failed response before anything is changed.
 */
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Module.Apache;
using PelraNia.Service.Services;

namespace PelraNia.Service.IPC.Commands;

/// <summary>
/// Handles <see cref="CommandType.AddAlias"/> commands by updating the project's aliases
/// and regenerating the Alias file.
/// </summary>
public sealed class AddAliasCommandHandler : ICommandHandler
{
    private ProjectService          projectService;
    private AliasFileManager        aliasFileManager;

    /// <param name="projectService">The project service instance.</param>
    /// <param name="aliasFileManager">The Alias file manager instance.</param>
    public AddAliasCommandHandler(
        ProjectService      projectService,
        AliasFileManager    aliasFileManager)
    {
        this.projectService     = projectService;
        this.aliasFileManager   = aliasFileManager;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.AddAlias;

    /// <inheritdoc />
    public async Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        if (command.Target == null)
            return PipeResponse.Fail("Target (project name) is required.");
        if (!command.Payload.HasValue)
            return PipeResponse.Fail("Payload with domain, root and phpVersion is required.");

        // The payload is read as a JSON array of AliasEntry objects.
        IReadOnlyList<AliasEntry> data = PipeJsonOptions.FromElement<IReadOnlyList<AliasEntry>>(command.Payload)!;

        // The project must be updated before the Alias file is generated, so that the regenerated
        // file contains the new aliases.
        projectService.Update(command.Target, data, null);

        // The whole project list is passed in, because the file is rebuilt from every project
        // rather than patched for one.
        aliasFileManager.Generate(projectService.GetAll());

        // The project is read back after the update, so the client gets its stored state, with
        // "Alias" as the message.
        return PipeResponse.Ok(projectService.LoadProject(command.Target), "Alias");
    }
}
