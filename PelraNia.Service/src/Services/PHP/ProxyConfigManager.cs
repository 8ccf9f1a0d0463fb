using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using PelraNia.Service.Config;

namespace PelraNia.Service.Services.PHP;

/// <summary>
/// Keeps {Config}/apache/php_ports.conf, one <c>Define NAME value</c> line per PHP version's
/// FastCGI port, which the site files name.
/// </summary>
public sealed class ProxyConfigManager
{
    private static readonly Regex DefinePattern = new(@"^\s*Define\s+(\S+)\s+(.*?)\s*$", RegexOptions.IgnoreCase);

    private readonly string _portsFile;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ProxyConfigManager(IOptions<AppSettings> appSettings)
    {
        _portsFile = Path.GetFullPath(Path.Combine(appSettings.Value.ConfigDirectory, "apache", "php_ports.conf"));
    }

    /// <summary>
    /// The Define that holds a version's port, keyed like ApacheModule.InitAsync: the first two
    /// digits of the version, so "8.4.18" and "84" both give PHP84_PORT.
    /// </summary>
    public static string PhpDefineName(string phpVersion)
        => $"PHP{phpVersion.Replace(".", "").Substring(0, 2)}_PORT";

    /// <summary>
    /// Adds the version's Define, or updates its value.
    /// </summary>
    public async Task EnsurePhpDefineAsync(string versionKey, int port, CancellationToken ct = default)
    {
        var name = PhpDefineName(versionKey);
        var define = $"Define {name} {port}";

        await _lock.WaitAsync(ct);
        try
        {
            var lines = File.Exists(_portsFile) ? [.. await File.ReadAllLinesAsync(_portsFile, ct)] : new List<string>();
            var index = lines.FindIndex(l => DefinePattern.Match(l) is { Success: true } m && m.Groups[1].Value == name);
            if (index >= 0 && lines[index] == define)
                return;
            if (index >= 0)
                lines[index] = define;
            else
                lines.Add(define);

            Directory.CreateDirectory(Path.GetDirectoryName(_portsFile)!);
            var tmp = _portsFile + ".tmp";
            await File.WriteAllLinesAsync(tmp, lines, ct);
            File.Move(tmp, _portsFile, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The Define's value, or null when php_ports.conf does not have it.
    /// </summary>
    public async Task<string?> GetDefineAsync(string name, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (!File.Exists(_portsFile))
                return null;
            return (await File.ReadAllLinesAsync(_portsFile, ct))
                .Select(l => DefinePattern.Match(l))
                .FirstOrDefault(m => m.Success && m.Groups[1].Value == name)?.Groups[2].Value;
        }
        finally
        {
            _lock.Release();
        }
    }
}
