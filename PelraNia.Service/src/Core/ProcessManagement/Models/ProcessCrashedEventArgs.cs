namespace PelraNia.Service.Core.ProcessManagement.Models;

/// <summary>
/// Event data for a process that exited without being asked to.
/// </summary>
public class ProcessCrashedEventArgs(string processId, int exitCode) : EventArgs
{
    public string ProcessId { get; } = processId;
    public int ExitCode { get; } = exitCode;
}
