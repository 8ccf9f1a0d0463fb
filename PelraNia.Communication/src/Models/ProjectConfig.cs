/*
 * Record that groups a project's folder name, app name and PHP version with its list of apps.
 */
namespace PelraNia.Communication.Models;

public sealed record ProjectConfig(string FolderName, string AppName, string PhpVersion, List<AppConfig> Apps);
