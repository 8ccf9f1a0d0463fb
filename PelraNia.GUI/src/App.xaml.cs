using System.Windows;
using PelraNia.GUI.Provider;
using PelraNia.GUI.Services;
using PelraNia.GUI.ViewModels;

namespace PelraNia.GUI;

/// <summary>
/// Builds the main window and connects it to the service.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var state = new SystemStateProvider();
        var viewModel = new MainWindowViewModel(new DialogService(state), state);
        MainWindow = new MainWindow(viewModel);
        MainWindow.Show();
        _ = viewModel.RunAsync();
    }
}
