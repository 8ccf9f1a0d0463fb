using System.Windows;
using PelraNia.GUI.ViewModels;

namespace PelraNia.GUI;

/// <summary>
/// The project list with its commands and the Apache settings panel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
