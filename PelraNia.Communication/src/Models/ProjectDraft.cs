/*
 * Record that holds only a project name and a PHP version, and compares by value.
 */
namespace PelraNia.Communication.Models;

public sealed record ProjectDraft(string Name, string PhpVersion);
