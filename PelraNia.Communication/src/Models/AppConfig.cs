/*
 * Immutable record that describes one app by its name, its relative path and a default flag.
 */
namespace PelraNia.Communication.Models;

public sealed record AppConfig(string Name, string RelativePath, bool IsDefault);
