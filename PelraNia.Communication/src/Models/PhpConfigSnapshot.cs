/*
 * A PHP settings snapshot of extension on/off flags and raw scalar strings, whose typed properties
 * read named scalars and fall back to fixed defaults when a key is absent.
 */
namespace PelraNia.Communication.Models;

public sealed record PhpConfigSnapshot(
    IReadOnlyDictionary<string, bool> Extensions,
    IReadOnlyDictionary<string, string> Scalars)
{
    public string MemoryLimit => Scalars.GetValueOrDefault("memory_limit", "128M");
    public int MaxExecutionTime => ParseInt("max_execution_time", 30);
    public int MaxInputTime => ParseInt("max_input_time", 60);
    public string UploadMaxFilesize => Scalars.GetValueOrDefault("upload_max_filesize", "2M");
    public string PostMaxSize => Scalars.GetValueOrDefault("post_max_size", "8M");
    /// <summary>
    /// True only for "On" in any letter case, so "1" gives false.
    /// </summary>
    public bool DisplayErrors => Scalars.GetValueOrDefault("display_errors", "Off")
        .Equals("On", StringComparison.OrdinalIgnoreCase);
    public string ErrorReporting => Scalars.GetValueOrDefault("error_reporting", "E_ALL & ~E_DEPRECATED & ~E_STRICT");
    public string DateTimezone => Scalars.GetValueOrDefault("date.timezone", "UTC");

    /// <summary>
    /// A missing key or unparsable text gives fallback, so a "max_execution_time" of "abc" gives
    /// 30.
    /// </summary>
    private int ParseInt(string key, int fallback)
        => Scalars.TryGetValue(key, out var raw) && int.TryParse(raw, out var v) ? v : fallback;
}
