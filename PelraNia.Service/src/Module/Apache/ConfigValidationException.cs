namespace PelraNia.Service.Module.Apache;

/// <summary>
/// Raised when Apache configuration validation fails; carries the raw httpd output.
/// </summary>
public class ConfigValidationException(string message, string httpdOutput) : Exception(message)
{
    /// <summary>
    /// Raw output from httpd, kept for diagnosing why validation failed.
    /// </summary>
    public string HttpdOutput { get; } = httpdOutput;
}
