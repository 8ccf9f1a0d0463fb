using PelraNia.Communication.Models;

namespace PelraNia.GUI.Provider;

/// <summary>
/// The GUI's state provider: empty until the first StateSync fills it.
/// </summary>
public sealed class SystemStateProvider : ISystemStateProvider
{
    public IReadOnlyList<string> AvailablePhpVersions { get; private set; } = [];

    public string AvailableBasePath { get; private set; } = string.Empty;

    public void Update(SystemState state)
    {
        AvailablePhpVersions = [.. state.PhpStatus.Keys];
        AvailableBasePath = state.ApacheConfig.ProjectRoot;
    }
}
