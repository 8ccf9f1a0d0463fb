namespace PelraNia.Service.Config;

/// <summary>
/// Where the install lives: BaseDirectory and the folders under it.
/// </summary>
public sealed class AppSettings
{
    public string BaseDirectory { get; set; } = string.Empty;
    public DirectorySettings Directories { get; set; } = new();

    /// <summary>
    /// The absolute path of the generated configuration's folder.
    /// </summary>
    public string ConfigDirectory => Path.Combine(Path.GetFullPath(BaseDirectory), Directories.Config);
}

public sealed class DirectorySettings
{
    public string Apache { get; set; } = "apache";
    public string PHP { get; set; } = "php";
    public string Config { get; set; } = "config";
}
