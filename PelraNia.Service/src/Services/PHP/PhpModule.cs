using Microsoft.Extensions.Options;
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Core.ProcessManagement;
using PhpConfigManager = PelraNia.Service.Module.PHP.ConfigManager;

namespace PelraNia.Service.Services.PHP;

/// <summary>
/// Runs one php-cgi FastCGI process per installed PHP version, as "PHP-{version}", and restarts
/// a version's process when its php.ini is written.
/// </summary>
public sealed class PhpModule
{
    private readonly string _phpDir;
    private readonly string _binLocation;
    private readonly ProcessManager _processManager;
    private readonly PhpConfigManager _configManager;
    private readonly ILogger<PhpModule> _logger;

    public PhpModule(
        IOptions<AppSettings> appSettings,
        IOptionsMonitor<ProgramSettings> programSettings,
        ProcessManager processManager,
        PhpConfigManager configManager,
        ILogger<PhpModule> logger)
    {
        _processManager = processManager;
        _configManager = configManager;
        _logger = logger;
        // BaseDirectory is made absolute first; if Directories.PHP is itself absolute,
        // Path.Combine returns it unchanged.
        _phpDir = Path.Combine(Path.GetFullPath(appSettings.Value.BaseDirectory), appSettings.Value.Directories.PHP);

        var settings = programSettings.Get("PHP");
        _binLocation = settings.binLocation;
        // Dropping versions without a folder is what makes the `folderName!` uses below hold.
        Versions = [.. settings.versions.Where(v => v.folderName is not null)];

        // Attached for the life of this singleton; the handler runs on whatever thread raises the
        // event.
        _configManager.ConfigChanged += (_, e) => OnConfigChanged(e.Version);
    }

    /// <summary>
    /// The versions that have a folder on disk.
    /// </summary>
    public IReadOnlyList<ProgramVersion> Versions { get; }

    /// <summary>
    /// The folder that holds the version's php-cgi binary.
    /// </summary>
    public string GetPath(string? version)
    {
        // Exact, case-sensitive name match. Example: _phpDir "C:/p/php", folderName "8.4.18" and
        // binLocation "bin" give "C:/p/php/8.4.18/bin".
        var program = Versions.FirstOrDefault(v => v.name == version)
            ?? throw new InvalidOperationException($"PHP version '{version}' is not installed.");
        return Path.GetFullPath(Path.Combine(_phpDir, program.folderName!, _binLocation));
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Sequential: an exception from one version's start ends the loop, so later versions are
        // not started.
        foreach (var version in Versions)
            await StartVersionAsync(version, ct);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        foreach (var version in Versions)
            await _processManager.StopAsync(ProcessId(version.name), ct);
    }

    /// <summary>
    /// ToDictionary throws if two versions share a name.
    /// </summary>
    public Dictionary<string, ServiceStatus> GetStatuses()
        => Versions.ToDictionary(v => v.name, v => _processManager.GetStatus(ProcessId(v.name)));

    public Dictionary<string, PhpConfigSnapshot> GetSnapshots()
        => Versions.ToDictionary(v => v.name, v => _configManager.GetSnapshot(v.name));

    private Task StartVersionAsync(ProgramVersion version, CancellationToken ct)
    {
        // php.ini sits in the version folder, not in the bin folder that holds php-cgi.exe.
        var iniFile = Path.GetFullPath(Path.Combine(_phpDir, version.folderName!, "php.ini"));
        return _processManager.StartAsync(
            ProcessId(version.name),
            Path.Combine(GetPath(version.name), "php-cgi.exe"),
            ["-b", $"127.0.0.1:{version.port}", "-c", iniFile],
            ct);
    }

    private void OnConfigChanged(string versionName)
    {
        var version = Versions.FirstOrDefault(v => v.name == versionName);
        // Only a process that is running right now is restarted.
        if (version is null || _processManager.GetStatus(ProcessId(versionName)).State != ServiceState.Running)
            return;

        // Raised while ConfigManager holds its lock, so the restart runs on its own task.
        _ = Task.Run(async () =>
        {
            // The restart uses CancellationToken.None, so it is tied to no request, and failures
            // are only logged because no caller awaits this task.
            try
            {
                await _processManager.StopAsync(ProcessId(versionName));
                await StartVersionAsync(version, CancellationToken.None);
                _logger.LogInformation("[{Version}] PHP restarted after php.ini changed.", versionName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Version}] PHP restart after php.ini change failed.", versionName);
            }
        });
    }

    /// <summary>
    /// Must match across start, stop, status and restart, or ProcessManager would see separate
    /// entries.
    /// </summary>
    private static string ProcessId(string version) => $"PHP-{version}";
}
