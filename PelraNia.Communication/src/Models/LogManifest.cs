/*
 * Records that list named log sources, each with a type and a file path; the list inside the
 * manifest stays mutable.
 */
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.Models;

public sealed record LogSource(string Name, LogSourceType Type, string FilePath);

public sealed record LogManifest(List<LogSource> Sources);
