/*
 * Holds PHP extension flags and scalar settings as mutable dictionaries.
 */
namespace PelraNia.Communication.Models;

public sealed record PhpConfigUpdate(
    Dictionary<string, bool> Extensions,
    Dictionary<string, string> Scalars);
