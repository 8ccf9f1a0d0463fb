using PelraNia.Service.Core;
using PelraNia.Service.IPC;

namespace PelraNia.Service;

/// <summary>
/// Starts the stack, serves the pipe until shutdown, then stops the stack.
/// </summary>
public sealed class Worker(Supervisor supervisor, PipeServer pipeServer) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await supervisor.StartAsync(stoppingToken);
            await pipeServer.StartAsync(stoppingToken);
        }
        finally
        {
            await supervisor.StopAsync(CancellationToken.None);
        }
    }
}
