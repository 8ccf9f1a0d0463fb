namespace PelraNia.Service.Config;

/// <summary>
/// Where the install lives: BaseDirectory and the folders under it.
/// </summary>
public sealed class AppSettings
{
    public string BaseDirectory { get; set; } = string.Empty;
    public DirectorySettings Directories { get; set; } = new();
}

public sealed class DirectorySettings
{
    public string Apache { get; set; } = "apache";
    public string PHP { get; set; } = "php";
    public string Config { get; set; } = "config";
}
