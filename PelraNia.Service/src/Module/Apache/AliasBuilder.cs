using PelraNia.Communication.Models;

namespace PelraNia.Service.Module.Apache;

/// <summary>
/// Pure, stateless alias string builder.
/// Owns the single canonical definition of the URL alias for any app.
///
/// The alias is the public-facing URL prefix Apache listens on — it must always
/// be consistent between the global rentarel.conf file and anything querying project.Aliases.
///
/// Rules:
///   Default app : /{appName}                        e.g. /root
///   Named app   : /{projectFolder}/{appName}        e.g. /wwwRoot/public
/// </summary>
public static class AliasBuilder
{
    /// <summary>
    /// Returns the canonical alias string for a given project and app.
    /// </summary>
    public static string Build(ProjectConfig project, AppConfig app) =>
        app.IsDefault
            ? $"/{app.Name}"
            : $"/{project.FolderName}/{app.Name}";
}
