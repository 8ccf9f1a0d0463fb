/*
 * Keeps in-memory tables of php.ini settings for a "Global" file and for each configured PHP
 * version: scalar directive values and extension on/off flags. ReadFileAsync fills the tables from
 * disk. SyncExtensionsAsync matches a version's extension table against the DLL names found on
 * disk and remembers which ones vanished. WriteOneFileAsync re-reads each file, rewrites the
 * matching lines from the tables, then raises ConfigChanged. One semaphore serialises reading,
 * syncing, writing and snapshots. ReadFileAsync should run before any write, because writing
 * indexes both tables by version directly.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Module.PHP.Model;
using PelraNia.Service.Services;

namespace PelraNia.Service.Module.PHP;

/// <summary>
/// Manages php.ini operations (read, parse, write).
/// </summary>
public sealed class ConfigManager
{
    private readonly ILogger<ConfigManager> _logger;
    /// <summary>
    /// Raised after a file is written, with the version key, while the semaphore is still held, so
    /// a handler that synchronously calls a locking member here would block.
    /// </summary>
    public event EventHandler<ConfigChangedEventArgs>? ConfigChanged;
    private void NotifyConfigChanged(string version)
    {
        ConfigChanged?.Invoke(this, new ConfigChangedEventArgs(version));
    }

    /// <summary>
    /// Maps each version key ("Global" or a program name) to an absolute php.ini path; filled only
    /// by the constructor, and its order sets the order of reads and writes.
    /// </summary>
    private readonly Dictionary<string, string> _confFiles = new();
    
    /// <summary>
    /// Single-slot semaphore; it is not reentrant, so a member holding it must not call another
    /// member that takes it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Version key, then directive name, then raw value text; holds only KnownScalars and is
    /// replaced wholesale on each parse.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Scalars { get; } = new();
    
    /// <summary>
    /// Version key, then normalised extension name, then whether the line is uncommented.
    /// </summary>
    public Dictionary<string, Dictionary<string, bool>> Extensions { get; } = new();
    
    /// <summary>
    /// An extension line counts only if another extension line lies within 3 lines of it, so line i
    /// checks lines i-3 through i+3.
    /// </summary>
    private const int ProximityWindow = 3;

    /// <summary>
    /// Runs on trimmed lines; group 1 is the leading ';' that marks a disabled extension and group
    /// 2 is the name. For example "; extension=php_gd.dll ; note" gives ";" and "php_gd.dll".
    /// </summary>
    private static readonly Regex ExtensionPattern =
        new(@"^(;)?\s*extension\s*=\s*([\w.]+)(?:\s*;.*)?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// For example "date.timezone = UTC" gives "date.timezone" and "UTC". A trailing "; note" stays
    /// inside the value.
    /// </summary>
    private static readonly Regex ScalarPattern =
        new(@"^([\w][\w.]*)\s*=\s*(.+)$",
            RegexOptions.Compiled);

    /// <summary>
    /// All PHP directives that are known/supported by this system. Any directive in the .ini that is not in this set will be ignored.
    /// </summary>
    public static readonly HashSet<string> KnownScalars = new(StringComparer.OrdinalIgnoreCase)
    {
        "memory_limit", "max_execution_time", "max_input_time",
        "upload_max_filesize", "post_max_size",
        "display_errors", "error_reporting", "date.timezone"
    };

    /// <summary>
    /// Per version, the extension names that SyncExtensionsAsync dropped; entries are only ever
    /// added, so names pile up across syncs.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _dllRemovedExtensions = new();

    public ConfigManager(
        IOptions<AppSettings> appSettings,
        IOptionsMonitor<ProgramSettings> programSettings,
        ILogger<ConfigManager> logger)
    {
        _logger = logger;
        // GetFullPath resolves a relative BaseDirectory against the process's current directory.
        string rootPath = Path.GetFullPath(appSettings.Value.BaseDirectory);

        _confFiles["Global"] =
            Path.GetFullPath(Path.Combine(rootPath, appSettings.Value.Directories.Config, "php", "php.ini"));

        // Uses the named options instance "PHP".
        ProgramSettings programSettingsPHP = programSettings.Get("PHP");

        foreach (ProgramVersion program in programSettingsPHP.versions)
        {
            // A version without a folder gets no file, so it is never read or written.
            if (program.folderName == null) continue;

            // A repeated name, or a version named "Global", overwrites the earlier path.
            _confFiles[program.name] = Path.GetFullPath(Path.Combine(rootPath,
                appSettings.Value.Directories.PHP, program.folderName, "php.ini"));
        }
    }

    public async Task ReadFileAsync(CancellationToken ct = default)
    {
        foreach (var (version, confFile) in _confFiles)
        {
            // The check runs before the lock; throwing stops the loop, so files already parsed
            // keep their new tables and later ones keep their old tables.
            if (!File.Exists(confFile))
                throw new FileNotFoundException($"PHP '{version}' configuration file not found.", confFile);

            // The lock is taken per file, so another call can run between two files.
            await _lock.WaitAsync(ct);
            try
            {
                var lines = await File.ReadAllLinesAsync(confFile, ct);
                ParseLines(lines, version);
            }
            finally
            {
                _lock.Release();
            }
            _logger.LogDebug("[{Version}] php.ini parsed — Scalars: {ScalarCount}, Extensions: {ExtCount}",
                version, Scalars[version].Count, Extensions[version].Count);
        }
    }

    /// <summary>
    /// For example, a table {curl:true, gd:false} and DLLs {curl, mbstring} leave {curl:true,
    /// mbstring:false} and return (1, 1).
    /// </summary>
    public async Task<(int Added, int Removed)> SyncExtensionsAsync(
        string version, IReadOnlySet<string> availableDlls, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // create the dictionary if it does not exist
            if (!Extensions.TryGetValue(version, out var dict))
                Extensions[version] = dict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int added = 0;

            // snapshot antes de remover, evita modificar durante enumeração
            var stale = dict.Keys.Where(k => !availableDlls.Contains(k)).ToList();
            foreach (string key in stale)
            {
                dict.Remove(key);
                removed.Add(key);
            }

            // Newly found DLLs start disabled until a caller enables them.
            foreach (string dll in availableDlls)
            {
                if (!dict.ContainsKey(dll))
                {
                    dict[dll] = false;
                    added++;
                }
            }
            // Removed names are kept so the writer can tag their lines in the file rather than
            // leave them unchanged.
            if (!_dllRemovedExtensions.TryGetValue(version, out var existing))
                _dllRemovedExtensions[version] = existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dll in removed)
                existing.Add(dll);

            return (added, removed.Count);
        }
        finally { _lock.Release(); }
    }

    public async Task WriteVersionAsync(string version, CancellationToken ct = default)
    {
        if (!_confFiles.TryGetValue(version, out var confFile))
        {
            // An unknown version is only logged; no exception and no event.
            _logger.LogWarning("WriteVersionAsync: unknown version '{Version}'.", version);
            return;
        }

        await WriteOneFileAsync(version, confFile, ct);
    }

    public async Task WriteFileAsync(CancellationToken ct = default)
    {
        // Each file takes and releases the lock separately, one after another.
        foreach (var (version, confFile) in _confFiles)
        {
            await WriteOneFileAsync(version, confFile, ct);
        }   
    }
    
    private async Task WriteOneFileAsync(string version, string confFile, CancellationToken ct)
    {
        // A missing file is skipped silently and raises no event.
        if (!File.Exists(confFile)) return;
        await _lock.WaitAsync(ct);
        try
        {
            // The file is re-read so that comments and unknown lines pass through unchanged.
            string[] lines = await File.ReadAllLinesAsync(confFile, ct);
            var output = lines.ToList();

            _dllRemovedExtensions.TryGetValue(version, out var removedDlls);
            removedDlls ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var seenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The extension lines as ParseLines finds them, so that a lone one (explanatory text)
            // is left as it is, as it was left out when parsing.
            var extLines = Enumerable.Range(0, lines.Length)
                .Where(n => ExtensionPattern.IsMatch(lines[n].Trim()))
                .ToHashSet();
            // -1 means the marker was not found; if a marker appears more than once, the last one
            // wins.
            int dynExtLine = -1;
            int modSetLine = -1;

            for (int i = 0; i < output.Count; i++)
            {
                var line = output[i];
                var trimmed = line.Trim();

                // Localiza os blocos dinâmicos no .ini
                if (trimmed.Contains("Dynamic Extensions", StringComparison.OrdinalIgnoreCase))
                    dynExtLine = i;
                // The new block goes two lines above the marker; with the marker at index 100, it
                // is inserted at 98.
                if (trimmed.Contains("Module Settings", StringComparison.OrdinalIgnoreCase))
                    modSetLine = i - 2;

                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;

                var extMatch = ExtensionPattern.Match(trimmed);
                if (extMatch.Success)
                {
                    // The loop only replaces elements of output and never inserts, so i still
                    // indexes lines. This applies the same proximity rule that ParseLines used.
                    if (!Enumerable.Range(i - ProximityWindow, ProximityWindow * 2 + 1).Any(n => n != i && extLines.Contains(n)))
                        continue;
                    string extName = ExtensionDllHelper.NormaliseIniName(extMatch.Groups[2].Value);
                    seenExtensions.Add(extName);
                    if (Extensions[version].TryGetValue(extName, out bool isEnabled))
                    {
                        // The line is rewritten in short form, dropping the php_ prefix, the .dll
                        // suffix and any trailing comment; for example ";extension=php_gd.dll"
                        // with gd true becomes "extension=gd".
                        output[i] = isEnabled ? "extension=" + extName : ";extension=" + extName;
                    }
                    else if (removedDlls.Contains(extName))
                    {
                        // An extension that is neither in the table nor removed keeps its line as
                        // it was.
                        output[i] = "; extension=" + extName + " ; [disabled — dll not found]";
                    }
                    continue;
                }

                // Commented-out directives are left alone, and a known directive is rewritten as
                // "name = value" only if the table holds a value for it.
                if (!trimmed.StartsWith(';'))
                {
                    var scMatch = ScalarPattern.Match(trimmed);
                    if (scMatch.Success)
                    {
                        string name = scMatch.Groups[1].Value;
                        if (KnownScalars.Contains(name) && Scalars[version].TryGetValue(name, out var val))
                            output[i] = $"{name} = {val}";
                    }
                }
            }

            // Prepara os novos itens, inseridos antes do bloco "Module Settings" ou ao final do arquivo
            var remainingExtensions = Extensions[version]
                .Where(kv => !seenExtensions.Contains(kv.Key))
                .OrderBy(kv => kv.Key)
                .ToList();

            // Extensions not matched to any line are added in sorted order under a header block.
            if (remainingExtensions.Count > 0)
            {
                var newLines = new List<string> { "", ";----------------------------------------", "; PelraNia - Detected Extensions ", ";----------------------------------------", "" };
                foreach (var (name, enabled) in remainingExtensions)
                {
                    newLines.Add(enabled ? $"extension={name}" : $";extension={name}");
                }

                // Without a "Module Settings" marker, the block goes at the end of the file.
                int insertAt = modSetLine != -1 ? modSetLine : output.Count;
                output.InsertRange(insertAt, newLines);
            }

            // The content is written to a sibling ".tmp" file, which is then moved over the
            // original.
            var tmp = confFile + ".tmp";
            await File.WriteAllLinesAsync(tmp, output, ct);
            File.Move(tmp, confFile, overwrite: true);

            _logger.LogInformation("[{Version}] php.ini gravado com sucesso.", version);
            NotifyConfigChanged(version);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Copies taken under the lock, so a caller never enumerates a table that a sync or read is
    /// changing.
    /// </summary>
    public PhpConfigSnapshot GetSnapshot(string version)
    {
        // This blocks the calling thread rather than awaiting. The copies keep the tables'
        // case-insensitive comparers, and an unknown version yields empty tables.
        _lock.Wait();
        try
        {
            return new(
                Extensions.TryGetValue(version, out var extensions) ? new Dictionary<string, bool>(extensions, extensions.Comparer) : new(),
                Scalars.TryGetValue(version, out var scalars) ? new Dictionary<string, string>(scalars, scalars.Comparer) : new());
        }
        finally { _lock.Release(); }
    }

    //
    // ── Private ───────────────────────────────────────────────────────────────
    //

    /// <summary>
    ///     Parses what lines was read from php.ini file.
    /// </summary>
    private void ParseLines(string[] lines, string version)
    {
        // Fresh tables mean that settings removed from the file also leave memory.
        Extensions[version] = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        Scalars[version] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Extension lines are buffered because the proximity check needs every extension line
        // index first.
        var buffered = new List<(int LineIndex, string Name, bool IsEnabled)>(64);

        for (int i = 0; i < lines.Length; i++)
        {
            // remove caracteres de espaço do início e do fim
            string line = lines[i].Trim();
            if (line.Length == 0) continue;

            // This is checked before the comment filter, because a commented-out extension line
            // still records the extension as disabled.
            Match extMatch = ExtensionPattern.Match(line);
            if (extMatch.Success)
            {
                string name = ExtensionDllHelper.NormaliseIniName(extMatch.Groups[2].Value);
                buffered.Add((i, name, !extMatch.Groups[1].Success));
                continue;
            }

            if (line.StartsWith(';') || line.StartsWith('#')) continue;

            Match scMatch = ScalarPattern.Match(line);
            if (!scMatch.Success) continue;

            string scalarName = scMatch.Groups[1].Value;
            // Only known directives are kept; if one appears twice, the last value wins.
            if (KnownScalars.Contains(scalarName))
                Scalars[version][scalarName] = scMatch.Groups[2].Value.Trim();
        }

        // keep only extensions that have another extension line nearby
        var extensionIndices = buffered.Select(c => c.LineIndex).ToHashSet();

        // Extension lines at 10 and 12 both pass; a line at 40 whose nearest neighbour is at 30 is
        // dropped. If a name appears twice, the later line wins.
        foreach (var (lineIndex, extName, isEnabled) in buffered)
        {
            bool hasExtensionNear = Enumerable.Range(lineIndex - ProximityWindow, ProximityWindow * 2 + 1)
                .Where(n => n != lineIndex)
                .Any(extensionIndices.Contains);

            if (hasExtensionNear)
                Extensions[version][extName] = isEnabled;
        }
    }
}

/// <summary>
/// Converts between php_NAME.dll file names and the bare names the tables use.
/// </summary>
public static class ExtensionDllHelper
{
    public static IReadOnlySet<string> ScanExtFolder(string extDir)
    {
        if (!Directory.Exists(extDir))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The search pattern already filters names, TryExtractName turns php_curl.dll into curl,
        // and OfType drops the nulls.
        return Directory.EnumerateFiles(extDir, "php_*.dll", SearchOption.TopDirectoryOnly)
            .Select(path => Path.GetFileName(path))
            .Select(TryExtractName)
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "php_curl.dll", "curl.dll" and "curl" all become "curl"; the suffix is removed before the
    /// prefix.
    /// </summary>
    public static string NormaliseIniName(string rawName)
    {
        string name = rawName.Trim();
        if(name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            name = name[..^".dll".Length];
        
        if(name.StartsWith("php_", StringComparison.OrdinalIgnoreCase))
            name = name[4..];
        
        return name;
    }
    
    public static string? TryExtractName(string fileName)
    {
        // A name must have both the prefix and the suffix, otherwise the result is null.
        if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return null;
        if (!fileName.StartsWith("php_", StringComparison.OrdinalIgnoreCase)) return null;
        return fileName["php_".Length..][..^".dll".Length];
    }
}
