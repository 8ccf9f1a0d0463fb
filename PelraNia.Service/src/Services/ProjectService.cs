using System.Text.Json;
using Microsoft.Extensions.Options;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Module.Apache;

namespace PelraNia.Service.Services;

/// <summary>
/// The registry of projects, kept in {Config}/projects.json. Project folders sit under the
/// PROJROOT read from httpd.conf. A request on an unknown project throws
/// <see cref="InvalidOperationException"/>.
/// </summary>
public sealed class ProjectService
{
    private readonly string _registryFile;
    private readonly ConfigManager _apacheConfig;
    private readonly SiteConfigGenerator _siteConfigGenerator;
    private readonly AliasFileManager _aliasFileManager;
    private readonly ILogger<ProjectService> _logger;
    private readonly List<ProjectConfig> _projects;
    private readonly object _lock = new();

    public ProjectService(
        IOptions<AppSettings> appSettings,
        ConfigManager apacheConfig,
        SiteConfigGenerator siteConfigGenerator,
        AliasFileManager aliasFileManager,
        ILogger<ProjectService> logger)
    {
        _apacheConfig = apacheConfig;
        _siteConfigGenerator = siteConfigGenerator;
        _aliasFileManager = aliasFileManager;
        _logger = logger;
        _registryFile = Path.GetFullPath(Path.Combine(appSettings.Value.ConfigDirectory, "projects.json"));
        _projects = File.Exists(_registryFile)
            ? JsonSerializer.Deserialize<List<ProjectConfig>>(File.ReadAllText(_registryFile), PipeJsonOptions.Options) ?? []
            : [];
    }

    /// <summary>
    /// Registers a project with its default app and creates its folder; a taken name is refused.
    /// </summary>
    public void Create(string folderName, string appName, string phpVersion)
    {
        lock (_lock)
        {
            if (_projects.Any(p => p.AppName.Equals(appName, StringComparison.OrdinalIgnoreCase)
                                || p.FolderName.Equals(folderName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Project '{appName}' already exists.");

            var project = new ProjectConfig(folderName, appName, phpVersion, [new AppConfig(appName, "", true)]);
            Directory.CreateDirectory(ProjectPath(project));
            _projects.Add(project);
            Save();
            _logger.LogInformation("Project {Name} created.", appName);
        }
    }

    /// <summary>
    /// Applies alias entries (Add: a named app at a path relative to the project folder; Remove:
    /// the app whose alias is AliasName) and, when given, a new PHP version.
    /// </summary>
    public void Update(string name, IReadOnlyList<AliasEntry>? aliases, string? phpVersion)
    {
        lock (_lock)
        {
            var index = _projects.IndexOf(Find(name));
            var project = _projects[index];
            foreach (var entry in aliases ?? [])
            {
                if (entry.Action == Actions.Add)
                    project.Apps.Add(new AppConfig(entry.AliasName, entry.PhysicalPath, false));
                else if (entry.Action == Actions.Remove)
                    project.Apps.RemoveAll(a => AliasBuilder.Build(project, a) == entry.AliasName);
            }
            if (phpVersion is not null)
                _projects[index] = project with { PhpVersion = phpVersion };
            Save();
        }
    }

    /// <summary>
    /// A copy of every project, safe to read while the registry changes.
    /// </summary>
    public IReadOnlyList<ProjectConfig> GetAll()
    {
        lock (_lock)
            return [.. _projects.Select(p => p with { Apps = [.. p.Apps] })];
    }

    /// <summary>
    /// The project's state; its Aliases carry each app's alias as AliasBuilder builds it.
    /// </summary>
    public ProjectState LoadProject(string name)
    {
        lock (_lock)
        {
            var project = Find(name);
            return new ProjectState(
                project.AppName,
                ServiceState.Running,
                project.PhpVersion,
                [.. project.Apps.Select(a => new AliasEntry(AliasBuilder.Build(project, a), a.RelativePath))]);
        }
    }

    public string GetPath(string name)
    {
        lock (_lock)
            return ProjectPath(Find(name));
    }

    /// <summary>
    /// The project's PHP version, or null when the project is unknown.
    /// </summary>
    public string? GetPHPVersion(string name)
    {
        lock (_lock)
            return _projects.FirstOrDefault(p => p.AppName.Equals(name, StringComparison.OrdinalIgnoreCase))?.PhpVersion;
    }

    /// <summary>
    /// Removes the project's registry entry, site file and folder, then regenerates the alias file.
    /// </summary>
    public void Delete(string name)
    {
        lock (_lock)
        {
            var project = Find(name);
            _projects.Remove(project);
            Save();
            _siteConfigGenerator.Delete(project.FolderName);
            var path = ProjectPath(project);
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            _aliasFileManager.Generate(GetAll());
            _logger.LogInformation("Project {Name} removed.", name);
        }
    }

    private ProjectConfig Find(string name)
        => _projects.FirstOrDefault(p => p.AppName.Equals(name, StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidOperationException($"Project '{name}' does not exist.");

    private string ProjectPath(ProjectConfig project)
        => Path.GetFullPath(Path.Combine(_apacheConfig.ProjectRoot, project.FolderName));

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_registryFile)!);
        var tmp = _registryFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_projects, PipeJsonOptions.Options));
        File.Move(tmp, _registryFile, overwrite: true);
    }
}
