/*
 * Turns an UpdateApacheConfig pipe command into a change to httpd.conf. The JSON payload is
 * deserialized into an ApacheConfigSnapshot and written through the Apache module's ConfigManager.
 * The file is then read back, and an Apache restart is started without being awaited. The reply
 * carries _apacheModule.Config, not the incoming snapshot.
 */
using PelraNia.Communication.Commands;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.Service.Module.Apache;

namespace PelraNia.Service.IPC.Commands;

/// <summary>
/// Handles <see cref="CommandType.UpdateApacheConfig"/> commands by writing the snapshot into
/// httpd.conf, re-reading it and scheduling an Apache restart.
/// </summary>
public sealed class UpdateApacheConfigCommandHandler : ICommandHandler
{
    private readonly ApacheModule _apacheModule;

    /// <param name="apacheModule">The Apache module instance.</param>
    public UpdateApacheConfigCommandHandler(ApacheModule apacheModule)
    {
        _apacheModule = apacheModule;
    }

    /// <inheritdoc />
    public CommandType HandledCommand => CommandType.UpdateApacheConfig;

    /// <inheritdoc />
    public async Task<PipeResponse> HandleAsync(PipeCommand command, CancellationToken ct = default)
    {
        var snapshot = PipeJsonOptions.FromElement<ApacheConfigSnapshot>(command.Payload);
        if (snapshot is null)
            return PipeResponse.Fail("Payload with the Apache configuration is required.");

        // The re-read has to follow the write so that ConfigManager's ServerRoot, Listen, Modules
        // and ProjectRoot match the file again; a snapshot value with no matching line in the file
        // is not reflected.
        await _apacheModule.ConfigManager.WriteFileAsync(snapshot, ct);
        await _apacheModule.ConfigManager.ReadFileAsync(ct);
        // The restart task is discarded, so the reply goes back without waiting for Apache to stop
        // and start.
        _ = _apacheModule.ScheduleRestartAsync();

        return PipeResponse.Ok(_apacheModule.Config, "Apache configuration saved.");
    }
}
