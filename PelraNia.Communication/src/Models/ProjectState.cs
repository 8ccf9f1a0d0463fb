/*
 * Record that combines an app name, a service state, a PHP version and a list of aliases.
 */
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.Models;

public sealed record ProjectState(
    string AppName,
    ServiceState Status,
    string PhpVersion,
    List<AliasEntry> Aliases);
