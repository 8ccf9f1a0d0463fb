/*
 * Immutable record that pairs an alias name with a physical path; the action is optional and
 * defaults to null.
 */
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.Models;

public sealed record AliasEntry(string AliasName, string PhysicalPath, Actions? Action = null);
