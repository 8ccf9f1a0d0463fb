/*
 * Combined state: Apache status and config, PHP status and config keyed by string, and projects.
 */
namespace PelraNia.Communication.Models;

public record SystemState(
    ServiceStatus ApacheStatus,
    ApacheConfigSnapshot ApacheConfig,
    Dictionary<string, ServiceStatus> PhpStatus,
    Dictionary<string, PhpConfigSnapshot> PhpConfig,
    IReadOnlyList<ProjectState> Projects
);
