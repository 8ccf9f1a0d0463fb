using System.Windows;
using PelraNia.GUI.ViewModels;

namespace PelraNia.GUI.Views;

/// <summary>
/// Adds and removes a project's aliases.
/// </summary>
public partial class AliasManagerDialog : Window
{
    public AliasManagerDialog(AliasManagerDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
