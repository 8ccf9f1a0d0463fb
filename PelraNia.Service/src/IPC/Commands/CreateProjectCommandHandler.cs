/*
 * Creates a project from a ProjectDraft payload in three ordered steps. The project is registered
 * with the project service, its site configuration is generated, and the Alias file is rebuilt
 * from all projects. The freshly loaded project is then returned. Registration comes first so that
 * GetAll already includes the new project when the Alias file is rebuilt. The command's Target
 * must be present, but the project name itself is taken from the payload.
 */
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Module.Apache;
using PelraNia.Service.Services;

namespace PelraNia.Service.IPC.Commands;

/// <summary>
/// Handles <see cref="CommandType.CreateProject"/> commands by registering the project,
/// generating its site configuration and regenerating the Alias file.
/// </summary>
public sealed class CreateProjectCommandHandler : ICommandHandler
{
    private ProjectService              projectService;    
    private SiteConfigGenerator         siteConfigGenerator;
    private AliasFileManager            aliasFileManager;

    /// <param name="projectService">The project service instance.</param>
    /// <param name="siteConfigGenerator">The site configuration generator instance.</param>
    /// <param name="aliasFileManager">The Alias file manager instance.</param>
    public CreateProjectCommandHandler(
        ProjectService              projectService,
        SiteConfigGenerator         siteConfigGenerator,
        AliasFileManager            aliasFileManager)
    {
        this.projectService     = projectService;
        this.siteConfigGenerator= siteConfigGenerator;
        this.aliasFileManager       = aliasFileManager;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.CreateProject;

    /// <inheritdoc />
    public async Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        if (command.Target == null)
            return PipeResponse.Fail("Target (project name) is required.");
        if (!command.Payload.HasValue)
            return PipeResponse.Fail("Payload with domain, root and phpVersion is required.");

        // The payload is deserialized as a ProjectDraft, and its Name drives every later step.
        var data = PipeJsonOptions.FromElement<ProjectDraft>(command.Payload)!;

        // The draft's name is used both as the folder name and as the app name, and the project
        // gets a single AppConfig that is also named after it.
        ProjectConfig config = new ProjectConfig(
            data.Name, 
            data.Name, 
            data.PhpVersion,
            [new AppConfig(data.Name, "", true)]);

        projectService.Create(config.FolderName, config.AppName, config.PhpVersion);

        // Site configuration generation is awaited before the Alias file is rebuilt. Its
        // exceptions are not caught in this method.
        await siteConfigGenerator.Generate(config);

        aliasFileManager.Generate(projectService.GetAll());

        // The project is reloaded by data.Name, which equals config.FolderName, so it finds the
        // entry that was just created.
        return PipeResponse.Ok(projectService.LoadProject(data.Name), $"Project '{config.AppName}' created.");
    }
}
