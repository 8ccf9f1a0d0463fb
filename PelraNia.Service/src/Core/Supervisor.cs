/*
 * Brings the stack up in a fixed order: Apache initialisation, reading the PHP config, syncing
 * extensions, then PHP before Apache. Shutdown stops Apache before PHP. Once both are running, it
 * watches the generated Apache config folder and its subfolders and asks the Apache module for a
 * restart on every file event. GetSystemStateAsync assembles the snapshot sent to clients from
 * both modules.
 */
using Microsoft.Extensions.Options;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Module.Apache;
using PelraNia.Service.Module.PHP;
using PelraNia.Service.Services.PHP;
using PhpConfigManager = PelraNia.Service.Module.PHP.ConfigManager;

namespace PelraNia.Service.Core;

/// <summary>
/// Brings the stack up and down in order, watches the generated Apache configuration, and
/// reports the state a new client gets.
/// </summary>
public sealed class Supervisor
{
    private readonly ApacheModule _apacheModule;
    private readonly PhpModule _phpModule;
    private readonly PhpConfigManager _phpConfigManager;
    private readonly ExtensionSyncService _extensionSync;
    private readonly string _apacheConfigDir;
    private readonly ILogger<Supervisor> _logger;
    private FileSystemWatcher? _apacheConfigWatcher;

    public Supervisor(
        IOptions<AppSettings> appSettings,
        ApacheModule apacheModule,
        PhpModule phpModule,
        PhpConfigManager phpConfigManager,
        ExtensionSyncService extensionSync,
        ILogger<Supervisor> logger)
    {
        _apacheModule = apacheModule;
        _phpModule = phpModule;
        _phpConfigManager = phpConfigManager;
        _extensionSync = extensionSync;
        _logger = logger;
        // Resolved to a full path once, as the "apache" folder inside AppSettings.ConfigDirectory.
        _apacheConfigDir = Path.GetFullPath(Path.Combine(appSettings.Value.ConfigDirectory, "apache"));
    }

    public async Task StartAsync(CancellationToken ct)
    {
        await _apacheModule.InitAsync(ct);
        await _phpConfigManager.ReadFileAsync(ct);
        await _extensionSync.SyncAllAsync(ct);
        await _phpModule.StartAsync(ct);
        await _apacheModule.StartAsync(ct);

        // Watching starts only after every step above has finished, so files written during
        // startup raise no restart request.
        _extensionSync.StartWatching();
        // Site files, the alias file and httpd.conf all live here; each change schedules one
        // debounced Apache restart.
        _apacheConfigWatcher = new FileSystemWatcher(_apacheConfigDir)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };
        // The returned task is discarded, so the watcher callback does not wait for the restart.
        _apacheConfigWatcher.Changed += (_, _) => _ = _apacheModule.ScheduleRestartAsync();
        _apacheConfigWatcher.Created += (_, _) => _ = _apacheModule.ScheduleRestartAsync();
        _apacheConfigWatcher.Deleted += (_, _) => _ = _apacheModule.ScheduleRestartAsync();
        _apacheConfigWatcher.Renamed += (_, _) => _ = _apacheModule.ScheduleRestartAsync();
        // No events are raised before this is set.
        _apacheConfigWatcher.EnableRaisingEvents = true;
        _logger.LogInformation("Stack started.");
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Disposing first ends restart requests before Apache is stopped. The null check covers a
        // stop without a completed start.
        _apacheConfigWatcher?.Dispose();
        _extensionSync.StopWatching();
        await _apacheModule.StopAsync(ct);
        await _phpModule.StopAsync(ct);
        _logger.LogInformation("Stack stopped.");
    }

    /// <summary>
    /// Only the aliases are awaited; statuses, config and snapshots are read at the moment of the
    /// call.
    /// </summary>
    public async Task<SystemState> GetSystemStateAsync(CancellationToken ct)
        => new(
            _apacheModule.Status,
            _apacheModule.Config,
            _phpModule.GetStatuses(),
            _phpModule.GetSnapshots(),
            [.. await _apacheModule.GetProjectAliasesAsync(ct)]);
}
