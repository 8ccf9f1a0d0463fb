using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using PelraNia.Service.Config;
using PelraNia.Service.Services;


namespace PelraNia.Service.Module.PHP;

/// <summary>
/// Keeps each PHP version's enabled extensions in step with the php_*.dll files in its ext/ folder:
/// a full pass at startup, then debounced per-version passes driven by file events.
/// </summary>
public sealed class ExtensionSyncService : IAsyncDisposable
{
    // Debounce delay — wait for all related DLL events to settle before syncing.
    // E.g. a build triggers multiple Created + Renamed events in quick succession.
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(800);

    private readonly ConfigManager _configManager;
    private readonly IReadOnlyDictionary<string, string> _extFolders;  // version → absolute ext/ path
    private readonly ILogger<ExtensionSyncService> _logger;

    // One FileSystemWatcher per version's ext/ folder — key is version string e.g. "8.4.18"
    private readonly Dictionary<string, FileSystemWatcher> _watchers = [];

    // One debounce CTS per version — cancelled and replaced on each new FS event
    private readonly Dictionary<string, CancellationTokenSource> _pendingDebounce = [];
    /// <summary>
    /// Guards _pendingDebounce, which is touched from watcher threads, from the debounced tasks'
    /// finally blocks and from StopWatching.
    /// </summary>
    private readonly object _debounceLock = new();

    public ExtensionSyncService(
        ConfigManager configManager,
        IOptions<AppSettings> appSettings,
        IOptionsMonitor<ProgramSettings> programSettings,
        ILogger<ExtensionSyncService> logger)
    {
        _configManager = configManager;
        _logger = logger;

        // Build version → absolute ext/ path map from ProgramSettings
        var baseDir = Path.GetFullPath(appSettings.Value.BaseDirectory);
        var phpSettings = programSettings.Get("PHP");

        var extFolders = new Dictionary<string, string>();
        foreach (var version in phpSettings.versions)
        {
            // Versions without a folder have nothing on disk to scan, so they are neither synced
            // nor watched.
            if (version.folderName is null) continue;
            var extDir = Path.GetFullPath(
                Path.Combine(baseDir, appSettings.Value.Directories.PHP, version.folderName, "ext"));
            // A later entry with the same version name overwrites an earlier one, so each version
            // maps to exactly one ext/ path.
            extFolders[version.name] = extDir;
        }

        _extFolders = extFolders;
    }

    // ─── Public API ──────────────────────────────────────────────────────────

    /// <summary>Runs a full sync pass for all known PHP versions — call once on startup.</summary>
    public async Task SyncAllAsync(CancellationToken ct = default)
    {
        foreach (var (version, extDir) in _extFolders)
            await SyncVersionAsync(version, extDir, ct);

        // The file is written once after every version has synced, not once per version.
        await _configManager.WriteFileAsync(ct);
        _logger.LogInformation("[ExtensionSync] Initial sync complete.");
    }

    /// <summary>Starts watching all PHP ext/ folders for DLL changes.</summary>
    public void StartWatching()
    {
        foreach (var (version, extDir) in _extFolders)
        {
            if (!Directory.Exists(extDir))
            {
                _logger.LogWarning("[{Version}] ext/ folder not found at '{Path}'. FileSystemWatcher skipped.", version, extDir);
                continue;
            }

            // Only file-name changes matching php_*.dll raise events; edits to a DLL's contents do
            // not trigger a sync.
            var watcher = new FileSystemWatcher(extDir, "php_*.dll")
            {
                NotifyFilter = NotifyFilters.FileName,
                EnableRaisingEvents = true,
            };

            // The lambdas capture the loop's version and extDir, so each watcher reports for its
            // own folder.
            watcher.Created += (_, e) => OnDllEvent(version, extDir, e.Name, Enum.DllEventKind.Created);
            watcher.Deleted += (_, e) => OnDllEvent(version, extDir, e.Name, Enum.DllEventKind.Deleted);
            watcher.Renamed += (_, e) => OnDllRenamed(version, extDir, e);
            watcher.Error += (_, e) =>
                _logger.LogError(e.GetException(), "[{Version}] FileSystemWatcher error.", version);

            _watchers[version] = watcher;
            _logger.LogInformation("[{Version}] Watching ext/ at '{Path}'.", version, extDir);
        }
    }

    /// <summary>Stops all watchers and disposes any pending debounce operations.</summary>
    public void StopWatching()
    {
        foreach (var watcher in _watchers.Values)
        {
            // Events are switched off before Dispose so no handler starts while the watcher is
            // being torn down.
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();

        lock (_debounceLock)
        {
            // Pending sources are cancelled before they are disposed, so a delay already waiting on
            // one ends quietly. A cancelled task may remove its own entry at once, hence the copy.
            foreach (var cts in _pendingDebounce.Values.ToList())
            {
                cts.Cancel();
                cts.Dispose();
            }
            _pendingDebounce.Clear();
        }

        _logger.LogDebug("[ExtensionSync] All watchers stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        StopWatching();
        await Task.CompletedTask;
    }

    // ─── Core sync logic ─────────────────────────────────────────────────────

    /// <summary>Scans ext/ and syncs extension entries in memory.</summary>
    private async Task SyncVersionAsync(string version, string extDir, CancellationToken ct)
    {
        var dlls = ExtensionDllHelper.ScanExtFolder(extDir);
        var (added, removed) = await _configManager.SyncExtensionsAsync(version, dlls, ct);

        if (added + removed > 0)
            _logger.LogInformation("[{Version}] Extension sync — added: {Added}, removed: {Removed}.", version, added, removed);
        else
            _logger.LogDebug("[{Version}] Extension sync — no changes.", version);
    }

    // ─── Event handlers ──────────────────────────────────────────────────────

    private void OnDllEvent(
        string version, string extDir, string? fileName, Enum.DllEventKind kind)
    {
        // The event may carry no file name; such events are dropped rather than scheduled.
        if (fileName is null) return;

        var extName = ExtensionDllHelper.TryExtractName(fileName);
        if (extName is null)
        {
            // Not a standard php_*.dll — ignore (defensive)
            return;
        }

        _logger.LogDebug("[{Version}] DLL {Kind}: {Name}", version, kind, extName);
        ScheduleDebounced(version, extDir);
    }

    /// <summary>
    /// The new name is not filtered here, so a rename away from the php_*.dll pattern still
    /// schedules a sync.
    /// </summary>
    private void OnDllRenamed(string version, string extDir, RenamedEventArgs e)
    {
        // A rename usually means: old DLL removed, new DLL created (e.g. version upgrade)
        // We treat both names with the same debounced sync — ScanExtFolder is fresh anyway
        _logger.LogDebug("[{Version}] DLL renamed: '{Old}' → '{New}'.", version, e.OldName, e.Name);
        ScheduleDebounced(version, extDir);
    }

    // ─── Debounce ────────────────────────────────────────────────────────────

    /// <summary>
    /// Cancels any pending sync for this version and starts a fresh delay.
    /// Once the delay elapses with no further events, the sync runs once.
    /// </summary>
    private void ScheduleDebounced(string version, string extDir)
    {
        CancellationTokenSource newCts;
        CancellationToken token;

        lock (_debounceLock)
        {
            if (_pendingDebounce.TryGetValue(version, out var existing))
            {
                // Cancelling the earlier source ends its delay early, so rapid events for one
                // version end in a single sync 800 ms after the last of them.
                existing.Cancel();
                existing.Dispose();
            }

            newCts = new CancellationTokenSource();
            // Taken while the source is alive: a newer event may cancel and dispose it before the
            // task below starts.
            token = newCts.Token;
            _pendingDebounce[version] = newCts;
        }

        // Runs off the watcher's event thread so the handler returns at once; the discarded task's
        // failures are logged in the catch below.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DebounceDelay, token);

                await SyncVersionAsync(version, extDir, token);
                // Only this version's file is rewritten, unlike the full write done at startup.
                await _configManager.WriteVersionAsync(version, token);

                _logger.LogInformation("[{Version}] php.ini updated after DLL change.", version);
            }
            catch (OperationCanceledException)
            {
                // Expected — a newer event arrived before the delay elapsed, this task was cancelled.
                // The newer task will handle the sync.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Version}] Failed to sync extensions after DLL change.", version);
            }
            finally
            {
                lock (_debounceLock)
                {
                    // Removes the entry only if it is still this task's source; a newer event may
                    // already have replaced it.
                    if (_pendingDebounce.TryGetValue(version, out var current) && current == newCts)
                        _pendingDebounce.Remove(version);
                }
                newCts.Dispose();
            }
        }, CancellationToken.None);
    }
}
