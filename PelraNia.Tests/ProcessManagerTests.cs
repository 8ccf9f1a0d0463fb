/*
 * Starts real child processes ("sleep" and "sh") through ProcessManager, so both must be on the
 * PATH. One test checks that a requested stop is not reported as a crash and leaves the process
 * Stopped with zero restarts. The other checks that a program exiting with code 3 is restarted up
 * to MaxRestarts and then left Crashed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelraNia.Communication.Enums;
using PelraNia.Service.Core.ProcessManagement;

namespace PelraNia.Tests;

public sealed class ProcessManagerTests
{
    private readonly ProcessManager _manager = new(NullLogger<ProcessManager>.Instance);

    [Fact]
    public async Task AStopAskedForIsNotACrash()
    {
        var crashes = 0;
        _manager.ProcessCrashed += (_, _) => crashes++;
        await _manager.StartAsync("sleeper", "sleep", ["30"]);
        Assert.Equal(ServiceState.Running, _manager.GetStatus("sleeper").State);

        await _manager.StopAsync("sleeper");
        // Gives the exit event time to arrive, so a wrongly raised crash would be counted.
        await Task.Delay(200);

        Assert.Equal(0, crashes);
        Assert.Equal((ServiceState.Stopped, 0), (_manager.GetStatus("sleeper").State, _manager.GetStatus("sleeper").RestartCount));
    }

    [Fact]
    public async Task ACrashingProgramIsRestartedABoundedNumberOfTimes()
    {
        var exitCodes = new List<int>();
        // Locked because crash events can come from other threads.
        _manager.ProcessCrashed += (_, e) => { lock (exitCodes) exitCodes.Add(e.ExitCode); };
        await _manager.StartAsync("failing", "sh", ["-c", "exit 3"]);

        // Polls for at most 100 × 50 ms, about 5 seconds.
        for (var i = 0; i < 100 && _manager.GetStatus("failing").RestartCount < ProcessManager.MaxRestarts; i++)
            await Task.Delay(50);
        // The last restart's exit still has to be reported after the count reaches the limit.
        await Task.Delay(300);

        var status = _manager.GetStatus("failing");
        Assert.Equal((ServiceState.Crashed, ProcessManager.MaxRestarts), (status.State, status.RestartCount));
        // The first run plus MaxRestarts restarts gives MaxRestarts + 1 exits, each with code 3; a
        // limit of N gives N + 1 entries.
        Assert.Equal(Enumerable.Repeat(3, ProcessManager.MaxRestarts + 1), exitCodes);
    }
}
