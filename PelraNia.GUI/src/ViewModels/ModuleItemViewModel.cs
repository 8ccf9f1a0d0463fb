using CommunityToolkit.Mvvm.ComponentModel;

namespace PelraNia.GUI.ViewModels;

/// <summary>
/// One LoadModule line of httpd.conf: on when IsActive, '#'-commented when not.
/// </summary>
public partial class ModuleItemViewModel : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isActive;
}
