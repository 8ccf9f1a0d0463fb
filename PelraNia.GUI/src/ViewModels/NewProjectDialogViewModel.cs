using CommunityToolkit.Mvvm.ComponentModel;
using PelraNia.Communication.Models;

namespace PelraNia.GUI.ViewModels;

/// <summary>
/// Backs the new-project dialog. A name is valid when, trimmed, it is not empty, not taken in
/// any case, and holds no quote, control character or path separator.
/// </summary>
public partial class NewProjectDialogViewModel : ObservableObject
{
    private readonly HashSet<string> _existingNames;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(Result))]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(Result))]
    private string? _selectedPhpVersion;

    public NewProjectDialogViewModel(IReadOnlyCollection<string> existingNames, IReadOnlyList<string> phpVersions)
    {
        _existingNames = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        PhpVersions = phpVersions;
        _selectedPhpVersion = phpVersions.FirstOrDefault();
    }

    public IReadOnlyList<string> PhpVersions { get; }

    public bool IsValid
    {
        get
        {
            var name = Name.Trim();
            return name.Length > 0
                && !string.IsNullOrEmpty(SelectedPhpVersion)
                && !name.Any(c => c is '"' or '\'' or '/' or '\\' || char.IsControl(c))
                && !_existingNames.Contains(name);
        }
    }

    /// <summary>
    /// The draft to create, or null while the input is not valid.
    /// </summary>
    public ProjectDraft? Result => IsValid ? new ProjectDraft(Name.Trim(), SelectedPhpVersion!) : null;
}
