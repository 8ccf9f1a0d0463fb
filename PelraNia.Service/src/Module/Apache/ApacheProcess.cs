/*
 * Wraps one ProcessManager entry under the fixed id "Apache". Start launches the resolved httpd
 * binary with "-f" and the absolute httpd.conf path, stop and status use the same id, and reload
 * is a stop followed by a start. SetExecutablePath must run before StartAsync or ReloadAsync,
 * otherwise they throw InvalidOperationException.
 */
using Microsoft.Extensions.Options;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Core.ProcessManagement;

namespace PelraNia.Service.Module.Apache;

/// <summary>
/// Runs httpd with the generated httpd.conf through the <see cref="ProcessManager"/> as "Apache".
/// </summary>
public sealed class ApacheProcess
{
    public const string ProcessId = "Apache";

    private readonly ProcessManager _processManager;
    private readonly string _httpdConf;
    private string? _executablePath;

    public ApacheProcess(IOptions<AppSettings> appSettings, ProcessManager processManager)
    {
        _processManager = processManager;
        // Built the same way as in ConfigManager, so both classes point at one file; a relative
        // ConfigDirectory such as "config" is resolved against the current directory.
        _httpdConf = Path.GetFullPath(Path.Combine(appSettings.Value.ConfigDirectory, "apache", "httpd.conf"));
    }

    /// <summary>
    /// Only read when a start happens, so a new path takes effect on the next start or reload.
    /// </summary>
    public void SetExecutablePath(string path) => _executablePath = path;

    public Task StartAsync(CancellationToken ct)
        => _processManager.StartAsync(
            ProcessId,
            _executablePath ?? throw new InvalidOperationException("The Apache binary has not been resolved."),
            ["-f", _httpdConf],
            ct);

    public Task StopAsync(CancellationToken ct) => _processManager.StopAsync(ProcessId, ct);

    public async Task ReloadAsync(CancellationToken ct)
    {
        await StopAsync(ct);
        // If the start throws after the stop succeeded, Apache stays stopped.
        await StartAsync(ct);
    }

    public ServiceStatus Status => _processManager.GetStatus(ProcessId);
}
