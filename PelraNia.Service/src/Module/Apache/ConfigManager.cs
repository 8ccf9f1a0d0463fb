/*
 * Parses and rewrites httpd.conf line by line with four case-insensitive patterns: ServerRoot,
 * Listen, LoadModule (with or without a leading '#') and Define PROJROOT. ReadFileAsync fills the
 * public properties from the file. WriteFileAsync replaces only matching lines with snapshot
 * values, then swaps in a temp file. One SemaphoreSlim serialises both methods, so a read through
 * this instance never overlaps a write. Until the first read, the properties are empty strings, 0
 * and an empty dictionary.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;

namespace PelraNia.Service.Module.Apache;

/// <summary>
/// Reads and writes the settings of {Config}/apache/httpd.conf that the service exposes:
/// ServerRoot, Listen, the LoadModule lines and the PROJROOT Define. Every other line is kept.
/// </summary>
public sealed class ConfigManager
{
    /// <summary>
    /// Quotes are optional and left out of group 1: `ServerRoot "C:/srv/apache"` gives
    /// C:/srv/apache.
    /// </summary>
    private static readonly Regex ServerRootPattern = new(@"^\s*ServerRoot\s+""?([^""]*)""?\s*$", RegexOptions.IgnoreCase);
    private static readonly Regex ListenPattern = new(@"^\s*Listen\s+(\S*:)?(\d+)\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 catches a leading '#', group 2 the module name and group 3 the rest of the line:
    /// "#LoadModule rewrite_module modules/mod_rewrite.so" reads as rewrite_module off.
    /// </summary>
    private static readonly Regex ModulePattern = new(@"^\s*(#\s*)?LoadModule\s+(\S+)\s+(.+)$", RegexOptions.IgnoreCase);
    private static readonly Regex ProjectRootPattern = new(@"^\s*Define\s+PROJROOT\s+""?([^""]*)""?\s*$", RegexOptions.IgnoreCase);

    private readonly string _httpdConf;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly ILogger<ConfigManager> _logger;

    public ConfigManager(IOptions<AppSettings> appSettings, ILogger<ConfigManager> logger)
    {
        _logger = logger;
        _httpdConf = Path.GetFullPath(Path.Combine(appSettings.Value.ConfigDirectory, "apache", "httpd.conf"));
    }

    public string ServerRoot { get; private set; } = string.Empty;
    public int Listen { get; private set; }
    /// <summary>
    /// Module name → loaded; a '#'-commented LoadModule line reads as off.
    /// </summary>
    public Dictionary<string, bool> Modules { get; private set; } = new();
    public string ProjectRoot { get; private set; } = string.Empty;

    public async Task ReadFileAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var modules = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // The patterns start with different keywords, so a line matches at most one. A value
            // seen twice keeps its last occurrence: Listen lines for 80 and then 443 leave Listen
            // at 443. A port too large for int makes int.Parse throw; fields already assigned keep
            // their new values while Modules keeps the old dictionary.
            foreach (var line in await File.ReadAllLinesAsync(_httpdConf, ct))
            {
                if (ServerRootPattern.Match(line) is { Success: true } root)
                    ServerRoot = root.Groups[1].Value;
                else if (ListenPattern.Match(line) is { Success: true } listen)
                    Listen = int.Parse(listen.Groups[2].Value);
                else if (ModulePattern.Match(line) is { Success: true } module)
                    modules[module.Groups[2].Value] = !module.Groups[1].Success;
                else if (ProjectRootPattern.Match(line) is { Success: true } projectRoot)
                    ProjectRoot = projectRoot.Groups[1].Value;
            }
            // Swapped in whole, so a caller holding the previous dictionary keeps a complete view.
            // Keys ignore case.
            Modules = modules;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Writes the snapshot's values into their lines of httpd.conf; modules the file does not
    /// name are not added.
    /// </summary>
    public async Task WriteFileAsync(ApacheConfigSnapshot snapshot, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var lines = await File.ReadAllLinesAsync(_httpdConf, ct);
            for (int i = 0; i < lines.Length; i++)
            {
                // Rewritten lines lose any leading indentation.
                if (ServerRootPattern.IsMatch(lines[i]))
                    lines[i] = $"ServerRoot \"{snapshot.ServerRoot}\"";
                else if (ListenPattern.Match(lines[i]) is { Success: true } listen)
                    lines[i] = $"Listen {listen.Groups[1].Value}{snapshot.ListenPort}";
                else if (ModulePattern.Match(lines[i]) is { Success: true } module
                         && snapshot.Modules.TryGetValue(module.Groups[2].Value, out var on))
                    lines[i] = $"{(on ? "" : "#")}LoadModule {module.Groups[2].Value} {module.Groups[3].Value}";
                else if (ProjectRootPattern.IsMatch(lines[i]))
                    lines[i] = $"Define PROJROOT \"{snapshot.ProjectRoot}\"";
            }

            // Writing to a temp file first and then moving it over the original means a failed
            // write leaves the existing httpd.conf in place.
            var tmp = _httpdConf + ".tmp";
            await File.WriteAllLinesAsync(tmp, lines, ct);
            File.Move(tmp, _httpdConf, overwrite: true);
            _logger.LogInformation("httpd.conf written.");
        }
        finally
        {
            _lock.Release();
        }
    }
}
