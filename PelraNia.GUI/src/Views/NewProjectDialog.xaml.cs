using System.Windows;
using PelraNia.GUI.ViewModels;

namespace PelraNia.GUI.Views;

/// <summary>
/// Asks for a new project's name and PHP version.
/// </summary>
public partial class NewProjectDialog : Window
{
    public NewProjectDialog(NewProjectDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
