using System.Windows;
using PelraNia.GUI.ViewModels;

namespace PelraNia.GUI.Views;

/// <summary>
/// Confirms a project's removal once its exact name is typed.
/// </summary>
public partial class DeleteConfirmationDialog : Window
{
    public DeleteConfirmationDialog(DeleteConfirmationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
