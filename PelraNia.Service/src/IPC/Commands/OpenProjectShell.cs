/*
 * Answers a shell request by looking up a project's folder and the PHP binary folder for the PHP
 * version that project uses. Both are returned to the client as a ShellConfig. No process is
 * started here: opening the shell is left to the receiver of the response.
 */
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Services;
using PelraNia.Service.Services.PHP;

namespace PelraNia.Service.IPC.Commands;

/// <summary>
/// Handles <see cref="CommandType.OpenShell"/> commands by returning the project's
/// working directory and PHP binary directory.
/// </summary>
public sealed class OpenProjectShell : ICommandHandler
{
    private ProjectService     projectService;
    private PhpModule           phpModule;

    /// <param name="projectService">The project service instance.</param>
    /// <param name="phpModule">The PHP module instance.</param>
    public OpenProjectShell(
        ProjectService     projectService,
        PhpModule           phpModule)
    {
        this.projectService = projectService;
        this.phpModule = phpModule;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.OpenShell;

    /// <inheritdoc />
    public async Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        if (!command.Payload.HasValue)
            return PipeResponse.Fail("Payload with domain, root and phpVersion is required.");

        // The payload is a bare JSON string holding the project name. A JSON null gives null and
        // the failure below.
        var projectToShell = PipeJsonOptions.FromElement<string>(command.Payload);
        if (projectToShell == null)
            return PipeResponse.Fail("Campos obrigatórios em falta: projectName.");

        var projectPath = projectService.GetPath(projectToShell);
        // Two lookups are chained: the project's PHP version comes from the project service, and
        // PhpModule maps that version to a binary directory.
        var phpPath = phpModule.GetPath(projectService.GetPHPVersion(projectToShell));

        var shellConfig = new ShellConfig
        {
            WorkingDirectory = projectPath,
            PhpBinaryDir = phpPath
        };

        return PipeResponse.Ok(shellConfig);
    }
}
