namespace PelraNia.Service.Config;

/// <summary>
/// The installed versions of one program, bound as the named options "Apache" and "PHP".
/// </summary>
public sealed class ProgramSettings
{
    public ProgramVersion[] versions { get; set; } = [];
    /// <summary>
    /// The binary's folder relative to a version's folder.
    /// </summary>
    public string binLocation { get; set; } = string.Empty;
}

/// <summary>
/// One installed version; a version without a folder name is not on disk.
/// </summary>
public sealed class ProgramVersion
{
    public string name { get; set; } = string.Empty;
    public string? folderName { get; set; }
    public int port { get; set; }
}
