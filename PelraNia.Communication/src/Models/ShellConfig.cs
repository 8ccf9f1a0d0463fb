/*
 * Mutable class whose two directory settings start as empty strings rather than null.
 */
namespace PelraNia.Communication.Models;

public sealed class ShellConfig
{
    public string WorkingDirectory { get; set; } = string.Empty;
    public string PhpBinaryDir { get; set; } = string.Empty;
}
