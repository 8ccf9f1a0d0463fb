/*
 * Opens modal WPF dialogs, each owned by the application's main window and backed by a new view
 * model, and returns their outcome. The state provider supplies the PHP versions offered for a new
 * project and the base path for alias management. Closing or cancelling a dialog gives null or
 * false.
 */
using System.IO;
using System.Windows;
using PelraNia.Communication.Models;
using PelraNia.GUI.Provider;
using PelraNia.GUI.ViewModels;
using PelraNia.GUI.Views;

namespace PelraNia.GUI.Services;

public sealed class DialogService : IDialogService
{
    private readonly ISystemStateProvider _stateProvider;

    public DialogService(ISystemStateProvider stateProvider)
    {
        this._stateProvider = stateProvider;
    }

    public ProjectDraft? ShowNewProjectDialog(IReadOnlyCollection<string> existingNames)
    {
        var phpVersions = _stateProvider.AvailablePhpVersions;
        // An empty version list is replaced by a single placeholder entry so the dialog still has
        // one to show.
        if (phpVersions.Count == 0)
        {
            phpVersions = ["A carregar..."];
        }

        var viewModel = new NewProjectDialogViewModel(existingNames, phpVersions);
        var dialog = new NewProjectDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog returns a nullable bool; only true yields the view model's Result.
        return dialog.ShowDialog() == true ? viewModel.Result : null;
    }

    public IReadOnlyList<AliasEntry>? ShowAliasManagerDialog(
        string projectName,
        IReadOnlyCollection<AliasEntry> existingAliases)
    {
        // The project folder is the base path joined with the name, e.g. C:\www and "shop" give
        // C:\www\shop.
        var viewModel = new AliasManagerDialogViewModel(
            Path.Combine(_stateProvider.AvailableBasePath, projectName), existingAliases);
        var dialog = new AliasManagerDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        return dialog.ShowDialog() == true ? viewModel.Result : null;
    }

    public bool ShowDeleteConfirmationDialog(string projectName)
    {
        var dialog = new DeleteConfirmationDialog(new DeleteConfirmationViewModel(projectName))
        {
            Owner = Application.Current.MainWindow
        };

        return dialog.ShowDialog() == true;
    }
}
