namespace PelraNia.Service.Module.PHP.Enum;

/// <summary>
/// What happened to a php_*.dll in an ext/ folder.
/// </summary>
public enum DllEventKind
{
    Created,
    Deleted
}
