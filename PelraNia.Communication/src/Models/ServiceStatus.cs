/*
 * Record of a service state; Pid and Uptime may be null, and LastError defaults to null.
 */
using PelraNia.Communication.Enums;

namespace PelraNia.Communication.Models;

public sealed record ServiceStatus(
    ServiceState State,
    int? Pid,
    TimeSpan? Uptime,
    int RestartCount,
    string? LastError = null);
