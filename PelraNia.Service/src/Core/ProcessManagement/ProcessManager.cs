/*
 * Keeps one entry per id, holding the launched process, its state and its restart count, with all
 * entry data read and written under one lock. StartAsync replaces an id's entry and launches it.
 * The Exited handler treats an exit as a crash only when StopAsync did not ask for it and the
 * process is still the current one; it then raises ProcessCrashed and relaunches the same entry
 * until MaxRestarts is reached. Every state change goes through SetState, which raises
 * StateChanged while the lock is held.
 */
using System.Diagnostics;
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;
using PelraNia.Service.Core.ProcessManagement.Models;

namespace PelraNia.Service.Core.ProcessManagement;

/// <summary>
/// Starts and stops the supervised programs under an id ("Apache", "PHP-{version}") and
/// restarts one that exits without being asked to, up to <see cref="MaxRestarts"/> times.
/// </summary>
public sealed class ProcessManager
{
    /// <summary>
    /// With 3, a program runs at most four times in a row: the first start plus three restarts. The
    /// fourth crash logs "crashed 4 times" and stays Crashed.
    /// </summary>
    public const int MaxRestarts = 3;

    private readonly ILogger<ProcessManager> _logger;
    /// <summary>
    /// Ids compare case-insensitively, so "apache" and "Apache" address the same entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _entries and every field of every Entry.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Raised synchronously while _lock is held, sometimes on the thread that delivers
    /// Process.Exited.
    /// </summary>
    public event EventHandler<ProcessStateChangedEventArgs>? StateChanged;
    public event EventHandler<ProcessCrashedEventArgs>? ProcessCrashed;

    public ProcessManager(ILogger<ProcessManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Starts the program under the id; does nothing when it is already running.
    /// </summary>
    public Task StartAsync(string id, string fileName, IEnumerable<string> arguments, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Any state other than Running, including Starting or Stopping, gets a fresh entry
            // with RestartCount 0. A replaced process's later exit then fails the identity checks
            // in OnExited and StopAsync.
            if (_entries.TryGetValue(id, out var existing) && existing.State == ServiceState.Running)
                return Task.CompletedTask;

            // The arguments are copied into a new array, so restarts reuse them even if the
            // caller's sequence changes.
            var entry = new Entry(id, fileName, [.. arguments]);
            _entries[id] = entry;
            // StartAsync is not async, so a failed Process.Start throws straight to the caller,
            // leaving the entry Crashed with LastError set.
            Launch(entry);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the program and its child processes; the exit that follows is not a crash.
    /// </summary>
    public async Task StopAsync(string id, CancellationToken ct = default)
    {
        Process? process;
        lock (_lock)
        {
            // Only a Running entry is stopped; an unknown id or a Starting or Crashed entry
            // returns without effect.
            if (!_entries.TryGetValue(id, out var entry) || entry.Process is null || entry.State != ServiceState.Running)
                return;
            // Set before Kill so that OnExited ignores the exit that follows.
            entry.StopRequested = true;
            process = entry.Process;
            SetState(entry, ServiceState.Stopping);
        }

        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* already exited */ }
        // Waits outside the lock so OnExited can take it. If ct is cancelled here, the entry stays
        // Stopping.
        await process.WaitForExitAsync(ct);

        lock (_lock)
        {
            var entry = _entries[id];
            // Skipped when StartAsync replaced the entry or its process while this method was
            // waiting.
            if (entry.Process == process)
                SetState(entry, ServiceState.Stopped);
        }
    }

    public ServiceStatus GetStatus(string id)
    {
        lock (_lock)
        {
            // An id never started reports Stopped, with no pid and zero restarts.
            if (!_entries.TryGetValue(id, out var entry))
                return new ServiceStatus(ServiceState.Stopped, null, null, 0);

            var running = entry.State == ServiceState.Running;
            // Pid and uptime are given only while Running; a process started 90 seconds ago
            // reports an uptime of 90 seconds.
            return new ServiceStatus(
                entry.State,
                running ? entry.Process?.Id : null,
                running ? DateTime.UtcNow - entry.StartedAt : null,
                entry.RestartCount,
                entry.LastError);
        }
    }

    // Called under _lock.
    private void Launch(Entry entry)
    {
        SetState(entry, ServiceState.Starting);

        var startInfo = new ProcessStartInfo(entry.FileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in entry.Arguments)
            startInfo.ArgumentList.Add(argument);

        // EnableRaisingEvents is needed for Exited to fire. The handler captures this process so
        // OnExited can tell it from a later replacement.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += (_, _) => OnExited(entry, process);

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // Rethrown to the caller: StartAsync passes it on, while OnExited logs it.
            entry.LastError = ex.Message;
            SetState(entry, ServiceState.Crashed);
            throw;
        }

        // An Exited event fired before this point blocks on _lock, which the caller holds, so by
        // the time OnExited runs it sees this process here.
        entry.Process = process;
        entry.StartedAt = DateTime.UtcNow;
        _logger.LogInformation("{Id} started with pid {Pid}.", entry.Id, process.Id);
        SetState(entry, ServiceState.Running);
    }

    private void OnExited(Entry entry, Process process)
    {
        lock (_lock)
        {
            // An exit that StopAsync asked for, or of a process already replaced, is no crash.
            if (entry.StopRequested || entry.Process != process || _entries.GetValueOrDefault(entry.Id) != entry)
                return;

            var exitCode = process.ExitCode;
            entry.LastError = $"Exited with code {exitCode}.";
            _logger.LogWarning("{Id} exited unexpectedly with code {Code}.", entry.Id, exitCode);
            SetState(entry, ServiceState.Crashed);
            ProcessCrashed?.Invoke(this, new ProcessCrashedEventArgs(entry.Id, exitCode));

            // RestartCount carries over between restarts of one entry and resets only when
            // StartAsync creates a new entry.
            if (entry.RestartCount >= MaxRestarts)
            {
                _logger.LogError("{Id} crashed {Count} times; not restarting.", entry.Id, entry.RestartCount + 1);
                return;
            }

            entry.RestartCount++;
            // If this launch fails, the entry stays Crashed, and no further retry follows because
            // no process exists to exit.
            try { Launch(entry); }
            catch (Exception ex) { _logger.LogError(ex, "{Id} could not be restarted.", entry.Id); }
        }
    }

    private void SetState(Entry entry, ServiceState state)
    {
        entry.State = state;
        // Handlers run synchronously under the caller's lock.
        StateChanged?.Invoke(this, new ProcessStateChangedEventArgs(entry.Id, state));
    }

    /// <summary>
    /// Mutable and shared with the Exited callback; touched only under _lock.
    /// </summary>
    private sealed class Entry(string id, string fileName, string[] arguments)
    {
        public string Id { get; } = id;
        public string FileName { get; } = fileName;
        public string[] Arguments { get; } = arguments;
        public Process? Process { get; set; }
        public ServiceState State { get; set; } = ServiceState.Stopped;
        public DateTime StartedAt { get; set; }
        public int RestartCount { get; set; }
        public bool StopRequested { get; set; }
        public string? LastError { get; set; }
    }
}
