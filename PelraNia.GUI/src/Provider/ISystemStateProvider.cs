namespace PelraNia.GUI.Provider;

/// <summary>
/// What the dialogs need to know about the service's state.
/// </summary>
public interface ISystemStateProvider
{
    IReadOnlyList<string> AvailablePhpVersions { get; }

    /// <summary>
    /// The folder the project folders sit in (Apache's PROJROOT).
    /// </summary>
    string AvailableBasePath { get; }
}
