using PelraNia.Communication.Models;

namespace PelraNia.GUI.Services;

/// <summary>
/// The dialogs the main window opens; a cancelled dialog gives null or false.
/// </summary>
public interface IDialogService
{
    ProjectDraft? ShowNewProjectDialog(IReadOnlyCollection<string> existingNames);

    IReadOnlyList<AliasEntry>? ShowAliasManagerDialog(
        string projectName,
        IReadOnlyCollection<AliasEntry> existingAliases);

    bool ShowDeleteConfirmationDialog(string projectName);
}
