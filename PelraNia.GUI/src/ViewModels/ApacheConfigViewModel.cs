/*
 * Holds an editable copy of Apache settings (server root, listen port, per-module on/off flags and
 * project root) for data binding. LoadFromConfig fills it, and SaveAsync packs the current values
 * into a snapshot JSON element and passes it to the callback registered through SetSaveAction.
 * Until a callback is set, saving does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelraNia.Communication.IPC;

namespace PelraNia.GUI.ViewModels;

/// <summary>
/// Editable representation of the loaded Apache configuration.
/// </summary>
public partial class ApacheConfigViewModel : ObservableObject
{
  public ObservableCollection<ModuleItemViewModel> Modules { get; } = [];

  [ObservableProperty] private string _serverRoot = string.Empty;
  [ObservableProperty] private int _listenPort = 80;
  [ObservableProperty] private string _projectRoot = string.Empty;
  [ObservableProperty] private bool _isBusy;

  private Func<JsonElement?, Task>? _saveAction;

  [RelayCommand]
  private async Task SaveAsync()
  {
    if (_saveAction is null)
      return;

    // IsBusy stays true while the callback runs, and the finally block clears it even if the
    // callback throws.
    IsBusy = true;
    try
    {
      var snapshot = new Communication.Models.ApacheConfigSnapshot(
        ServerRoot, ListenPort, GetModuleMap(), ProjectRoot);

      await _saveAction(PipeJsonOptions.ToElement(snapshot));
    }
    finally
    {
      IsBusy = false;
    }
  }

  public void SetSaveAction(
    Func<JsonElement?, Task> saveAction) => _saveAction = saveAction;

  public void LoadFromConfig(
    string serverRoot,
    int port,
    Dictionary<string, bool> modules,
    string projectRoot)
  {
    ServerRoot = serverRoot;
    ListenPort = port;
    Modules.Clear();
    // Sorting by key gives an alphabetical list whatever the dictionary order, so { ssl, rewrite }
    // shows rewrite first.
    foreach (var (name, active) in modules.OrderBy(m => m.Key))
      Modules.Add(new ModuleItemViewModel { Name = name, IsActive = active });

    ProjectRoot = projectRoot;
  }

  /// <summary>
  /// ToDictionary throws if two modules share a Name.
  /// </summary>
  public Dictionary<string, bool> GetModuleMap() =>
    Modules.ToDictionary(m => m.Name, m => m.IsActive);
}
