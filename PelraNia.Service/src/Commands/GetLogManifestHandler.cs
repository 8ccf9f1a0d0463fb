/*
 * Answers a log manifest request by working out where the Apache logs live from settings and
 * returning their paths. BuildManifest takes the base directory from the app settings and the
 * version list from the program settings named "Apache". It picks the last version that has a
 * folder name and adds an error log and an access log source under that folder's logs directory.
 * If no version has a folder name, an empty manifest is still returned as a success. Any exception
 * becomes a failed response that carries its message.
 */
using Microsoft.Extensions.Options;
using System.IO;
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Services;

namespace PelraNia.Service.Commands;

/// <summary>
/// Handles <see cref="CommandType.GetLogManifest"/> by building the list of
/// readable log files from the deployment configuration and version list.
/// </summary>
public sealed class GetLogManifestHandler : ICommandHandler
{
    private readonly IOptions<AppSettings>           _appSettings;
    /// <summary>
    /// A monitor rather than plain options, so Get("Apache") can read the named settings and
    /// returns the current value on each call.
    /// </summary>
    private readonly IOptionsMonitor<ProgramSettings> _programSettings;
    private readonly ILogger<GetLogManifestHandler> _logger;

    public GetLogManifestHandler(
        IOptions<AppSettings>            appSettings,
        IOptionsMonitor<ProgramSettings> programSettings,
        ILogger<GetLogManifestHandler> logger)
    {
        _appSettings     = appSettings;
        _programSettings = programSettings;
        _logger          = logger;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.GetLogManifest;

    /// <inheritdoc />
    public Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        // Exceptions thrown while building, for example by Path.GetFullPath on an invalid base
        // directory, are logged in full and sent back as a failed response.
        try
        {
            var manifest = BuildManifest();
            _logger.LogDebug("GetLogManifest: returning {Count} sources.", manifest.Sources.Count);
            return Task.FromResult(PipeResponse.Ok(manifest));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build log manifest.");
            return Task.FromResult(PipeResponse.Fail("Could not resolve log paths: " + ex.Message));
        }
    }

    // -------------------------------------------------------------------------

    private LogManifest BuildManifest()
    {
        var settings = _appSettings.Value;
        // A relative BaseDirectory is resolved against the process's current working directory.
        var basePath = Path.GetFullPath(settings.BaseDirectory);
        var sources  = new List<LogSource>();

        var apacheSettings = _programSettings.Get("Apache");
        // FindLast scans from the end of the list, so later entries win. For versions [A with a
        // folder, B with a null folder], A is chosen.
        var apacheVersion  = Array.FindLast(apacheSettings.versions, v => v.folderName is not null);

        if (apacheVersion is not null)
        {
            var apacheRoot = Path.Combine(
                basePath,
                settings.Directories.Apache,
                apacheVersion.folderName!);

            // Gives base/<Apache directory>/<version folder>/logs. Whether the files exist is not
            // checked here.
            var apacheLogs = Path.Combine(apacheRoot, "logs");

            sources.Add(new LogSource("Apache Error",  LogSourceType.File, Path.Combine(apacheLogs, "error_log")));
            sources.Add(new LogSource("Apache Access", LogSourceType.File, Path.Combine(apacheLogs, "access_log")));
        }

        return new LogManifest(sources);
    }
}
