/*
 * Drives the Apache server process: InitAsync finds the httpd.exe binary, ensures a PHP define for
 * each PHP version and loads httpd.conf through ConfigManager. StartAsync, StopAsync and
 * RestartAsync then hand off to ApacheProcess, with StartAsync first checking that the Listen port
 * is free. ScheduleRestartAsync debounces bursts of change events into one graceful reload.
 * GetProjectAliasesAsync reads the generated alias file and the sites-enabled vhost files back
 * into one ProjectState per application.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Options;
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Services;
using PelraNia.Service.Services.PHP;

namespace PelraNia.Service.Module.Apache;

public sealed class ApacheModule
{
    private readonly IOptions<AppSettings> _appSettings;
    private readonly IOptionsMonitor<ProgramSettings> _programSettings;
    private readonly PhpModule _phpModule;
    private readonly ProjectService _projectService;
    private readonly ConfigManager _configManager;
    private readonly ProxyConfigManager _proxyConfigManager;
    private readonly ApacheProcess _process;
    private readonly ILogger<ApacheModule> _logger;

    /// <summary>
    /// Source for the restart currently waiting out its debounce delay; null until the first
    /// ScheduleRestartAsync call, and replaced on every later call.
    /// </summary>
    private CancellationTokenSource? _restartCts;
    /// <summary>
    /// Makes the cancel, dispose and replace of _restartCts one step, so two concurrent callers
    /// cannot both replace the same source.
    /// </summary>
    private readonly SemaphoreSlim _debounceLock = new(1, 1);
    private const int RestartDebounceMs = 500;

    public ApacheModule(
        IOptions<AppSettings> appSettings,
        IOptionsMonitor<ProgramSettings> programSettings,
        PhpModule phpModule,
        ProjectService projectService,
        ConfigManager configManager,
        ProxyConfigManager proxyConfigManager,
        AliasFileManager aliasFileManager,
        ApacheProcess process,
        ILogger<ApacheModule> logger)
    {
        _appSettings = appSettings;
        _programSettings = programSettings;
        _phpModule = phpModule;
        _projectService = projectService;
        _configManager = configManager;
        _proxyConfigManager = proxyConfigManager;
        _process = process;
        _logger = logger;
    }

    // ─── Init ─────────────────────────────────────────────────────────────────
    public async Task InitAsync(CancellationToken ct)
    {
        // The path must be set on the process before StartAsync can launch it.
        var httpdExe = ResolveHttpdExe();
        _process.SetExecutablePath(httpdExe);

        var tasks = _phpModule.Versions.Select(async v =>
        {
            // Strips the dots and keeps the first two characters, so version "8.4.18" becomes
            // "8418" and then key "84".
            var versionKey = v.name.Replace(".", "").Substring(0, 2);
            await _proxyConfigManager.EnsurePhpDefineAsync(versionKey, v.port, ct);
        });

        // The defines for all versions are written concurrently, and loading httpd.conf waits
        // until every one has finished.
        await Task.WhenAll(tasks);

        // StartAsync and the Config snapshot read Listen, ServerRoot and the module list that this
        // call loads.
        await _configManager.ReadFileAsync(ct);
        _logger.LogDebug(
            "Apache init — ServerRoot: {Root}, Listen: {Port}, Binary: {Exe}",
            _configManager.ServerRoot, _configManager.Listen, httpdExe);
    }

    // ─── Lifecycle ────────────────────────────────────────────────────────────

    public async Task StartAsync(CancellationToken ct)
    {
        var port = _configManager.Listen;
        // Fails early with a clear message rather than starting a process that cannot bind the
        // port.
        if (!IsPortAvailable(port))
            throw new InvalidOperationException(
                $"Port {port} is already in use. Update Listen in httpd.conf before starting Apache.");

        _logger.LogDebug("Starting Apache on port {Port}...", port);
        await _process.StartAsync(ct);
    }

    public Task StopAsync(CancellationToken ct) => _process.StopAsync(ct);

    /// <summary>
    /// Restart is a graceful reload of the running process, not a stop followed by a start.
    /// </summary>
    public Task RestartAsync(CancellationToken ct) => _process.ReloadAsync(ct);

    public ServiceStatus Status => _process.Status;

    // ─── Config snapshot — populated from Apache ──────────────────────────────

    public ApacheConfigSnapshot Config => new(
        ServerRoot: _configManager.ServerRoot,
        ListenPort: _configManager.Listen,
        Modules: _configManager.Modules,
        ProjectRoot: _configManager.ProjectRoot);

    // ─── Expose helpers for write operations ──────────────────────────────────

    public ConfigManager ConfigManager => _configManager;
    /// <summary>
    /// Callers that write configuration use these instances directly, so what they change is what
    /// this module reads.
    /// </summary>
    public ProxyConfigManager ProxyConfigManager => _proxyConfigManager;

    // ─── Observer restart ─────────────────────────────────────────────────────────────
    /// <summary>
    /// Schedules an Apache graceful reload after a short debounce delay.
    /// Cancels any previously scheduled restart so only one reload fires
    /// regardless of how many observer events arrived.
    /// </summary>
    public async Task ScheduleRestartAsync()
    {
        await _debounceLock.WaitAsync();
        CancellationToken ct;
        try
        {
            // Cancelling the earlier source makes the earlier call's pending Task.Delay throw
            // OperationCanceledException, so only the newest call reaches the reload.
            _restartCts?.Cancel();
            _restartCts?.Dispose();
            _restartCts = new CancellationTokenSource();
            // The token is read while the lock is held, before a newer caller can dispose this
            // source.
            ct = _restartCts.Token;
        }
        finally
        {
            _debounceLock.Release();
        }

        try
        {
            // The delay runs outside the lock so later calls can get in and cancel it. Once it
            // finishes, the reload gets CancellationToken.None, so a newer call cannot cut off a
            // reload that has already begun.
            await Task.Delay(RestartDebounceMs, ct);
            await _process.ReloadAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Debounced — a newer restart cancelled this one, that's expected
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scheduled Apache restart failed.");
        }
    }

    // ─── Helpers ──────────────────────────────────────────────────────────────

    private string ResolveHttpdExe()
    {
        var apacheOptions = _programSettings.Get("Apache");
        // FindLast picks the last listed version that has a folder, so a later entry in
        // ProgramSettings wins over an earlier one.
        var apacheProgramVersion = Array.FindLast(
            apacheOptions.versions,
            v => v.folderName is not null) ?? throw new InvalidOperationException("No valid Apache version found in ProgramSettings.");

        var baseDir = Path.GetFullPath(_appSettings.Value.BaseDirectory);
        var programDir = Path.Combine(baseDir, _appSettings.Value.Directories.Apache, apacheProgramVersion.folderName!);
        // The result is BaseDirectory, then the Apache directory, then the version folder, then
        // binLocation, ending in httpd.exe.
        var httpdExe = Path.Combine(programDir, apacheOptions.binLocation, "httpd.exe");

        if (!File.Exists(httpdExe))
            throw new FileNotFoundException("Apache binary not found at: " + httpdExe, httpdExe);

        return httpdExe;
    }

    private static bool IsPortAvailable(int port)
    {
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        // Compares only the port number, so a listener on any local address counts as taken. An
        // empty listener list yields true.
        return Array.TrueForAll(listeners, ep => ep.Port != port);
    }

    /// <summary>
    /// Reads the generated Apache configuration files to build a list of project aliases.
    /// </summary>
    public async Task<IEnumerable<ProjectState>> GetProjectAliasesAsync(CancellationToken ct = default)
    {
        var baseDir = Path.GetFullPath(_appSettings.Value.BaseDirectory);
        var configDir = Path.Combine(baseDir, _appSettings.Value.Directories.Config);
        var aliasFile = Path.Combine(configDir, "apache", "alias", "rentarel.conf");
        var sitesEnabledDir = Path.Combine(configDir, "apache", "sites-enabled");

        // Keys are app names compared case-insensitively; a later vhost file naming the same app
        // replaces the earlier entry.
        var projectAliases = new Dictionary<string, ProjectState>(StringComparer.OrdinalIgnoreCase);
        var globalAliases = new List<AliasEntry>();

        // 1. Read global aliases from rentarel.conf
        if (File.Exists(aliasFile))
        {
            var aliasLines = await File.ReadAllLinesAsync(aliasFile, ct);
            foreach (var line in aliasLines)
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("Alias ", StringComparison.OrdinalIgnoreCase))
                {
                    // A limit of three parts keeps a quoted target that contains spaces in one
                    // piece: `Alias /wwwRoot/public "C:/a b"` gives the alias "/wwwRoot/public"
                    // and, after the quotes are trimmed, the target C:/a b. Lines with fewer parts
                    // are skipped.
                    var parts = trimmed.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 3)
                    {
                        var alias = parts[1];
                        var target = parts[2].Trim('"');
                        globalAliases.Add(new AliasEntry(alias, target, null));
                    }
                }
            }
        }

        // 2. Read VHost configurations and map them to applications
        if (Directory.Exists(sitesEnabledDir))
        {
            foreach (var vhostFile in Directory.GetFiles(sitesEnabledDir, "*.conf"))
            {
                var lines = await File.ReadAllLinesAsync(vhostFile, ct);
                string? appName = null;
                string? docRoot = null;
                var entries = new HashSet<AliasEntry>();

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("# Application :"))
                    {
                        // The 15 characters skipped are exactly the "# Application :" prefix, so
                        // what remains is the app name.
                        appName = trimmed.Substring(15).Trim();
                    }
                    else if (trimmed.StartsWith("<Directory \""))
                    {
                        var endQuote = trimmed.LastIndexOf("\">", StringComparison.Ordinal);
                        if (endQuote > 12)
                        {
                            // Index 12 is just past `<Directory "`, and the text ends before the
                            // closing `">`, which leaves the directory path.
                            docRoot = trimmed.Substring(12, endQuote - 12);
                        }
                    }
                }

                // A vhost file without an "# Application :" line adds nothing to the result.
                if (!string.IsNullOrEmpty(appName))
                {
                    // Matches aliases whose last segment is the app name, case-insensitively, with
                    // either slash. For app "public" this matches "/wwwRoot/public" and "/public".
                    // The PHP version falls back to "x.y.z" when none is known.
                    var appGlobalAliases = globalAliases.Where(g =>
                    g.AliasName.EndsWith("/" + appName, StringComparison.OrdinalIgnoreCase) ||
                    g.AliasName.EndsWith("\\" + appName, StringComparison.OrdinalIgnoreCase));

                    entries.UnionWith(appGlobalAliases);

                    // 3. Construct ProjectState
                    projectAliases[appName] = new ProjectState(
                       AppName: appName,
                       Status: ServiceState.Running,
                       PhpVersion: _projectService.GetPHPVersion(appName) ?? "x.y.z",
                       Aliases: [.. entries]
                   );
                }
            }
        }

        return projectAliases.Values;
    }
}
