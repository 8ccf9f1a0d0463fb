using PelraNia.Communication.Enums;

namespace PelraNia.Service.Core.ProcessManagement.Models;

/// <summary>
/// Event data naming the process whose state changed and the state it is in now.
/// </summary>
public class ProcessStateChangedEventArgs(string processId, ServiceState current) : EventArgs
{
    public string ProcessId { get; } = processId;
    public ServiceState Current { get; } = current;
}
