using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;

namespace PelraNia.GUI.ViewModels;

/// <summary>
/// Backs the alias dialog of one project. Aliases is the edited list; Result is what changed
/// against the project's aliases: new entries as Add, dropped ones as Remove.
/// </summary>
public partial class AliasManagerDialogViewModel : ObservableObject
{
    private readonly string _projectPath;
    private readonly IReadOnlyCollection<AliasEntry> _existingAliases;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newAliasName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newPhysicalPath = string.Empty;

    public AliasManagerDialogViewModel(string projectPath, IReadOnlyCollection<AliasEntry> existingAliases)
    {
        _projectPath = projectPath;
        _existingAliases = existingAliases;
        Aliases = new ObservableCollection<AliasEntry>(existingAliases);
        Aliases.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsValid));
    }

    public ObservableCollection<AliasEntry> Aliases { get; }

    public bool IsValid => Result is not null;

    /// <summary>
    /// The changes to send, or null when there are none.
    /// </summary>
    public IReadOnlyList<AliasEntry>? Result
    {
        get
        {
            List<AliasEntry> changes =
            [
                .. Aliases.Except(_existingAliases).Select(a => a with { Action = Actions.Add }),
                .. _existingAliases.Except(Aliases).Select(a => a with { Action = Actions.Remove })
            ];
            return changes.Count > 0 ? changes : null;
        }
    }

    private bool CanAdd() =>
        !string.IsNullOrWhiteSpace(NewAliasName) && !string.IsNullOrWhiteSpace(NewPhysicalPath);

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        Aliases.Add(new AliasEntry(NewAliasName.Trim(), ToRelative(NewPhysicalPath.Trim()), Actions.Add));
        NewAliasName = NewPhysicalPath = string.Empty;
    }

    [RelayCommand]
    private void Remove(AliasEntry? entry)
    {
        if (entry is not null)
            Aliases.Remove(entry);
    }

    /// <summary>
    /// An absolute path under the project folder becomes relative to it; any other stays as typed.
    /// </summary>
    private string ToRelative(string path)
    {
        if (!Path.IsPathRooted(path))
            return path;

        var relative = Path.GetRelativePath(_projectPath, path);
        return relative.StartsWith("..") || Path.IsPathRooted(relative) ? path : relative;
    }
}
