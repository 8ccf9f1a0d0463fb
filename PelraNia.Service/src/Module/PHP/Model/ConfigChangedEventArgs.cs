/*
 * Event data naming a PHP version, stamped in UTC when created.
 */
namespace PelraNia.Service.Module.PHP.Model;

public class ConfigChangedEventArgs(string version) : EventArgs
{
    public string Version { get; } = version;
    public DateTime Timestamp { get; } = DateTime.UtcNow;
}
