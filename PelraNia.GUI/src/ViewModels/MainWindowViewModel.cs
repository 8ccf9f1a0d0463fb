using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;
using PelraNia.GUI.Provider;
using PelraNia.GUI.Services;

namespace PelraNia.GUI.ViewModels;

/// <summary>
/// The main window: the project list and the Apache panel, filled from the service's StateSync
/// and kept up to date from the responses to its own commands.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly SystemStateProvider _state;
    private readonly SynchronizationContext _ui;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<PipeResponse>> _pending = new();
    private volatile PipeSession? _session;

    private const string NotConnected = "sem ligação ao serviço.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AliasesCommand), nameof(DeleteCommand))]
    private ProjectState? _selectedProject;

    /// <summary>
    /// The last failure, shown in the window; null after a command that succeeded.
    /// </summary>
    [ObservableProperty] private string? _errorMessage;

    public MainWindowViewModel(IDialogService dialogs, SystemStateProvider state)
    {
        _dialogs = dialogs;
        _state = state;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        ApacheConfig.SetSaveAction(payload => SendAsync(CommandType.UpdateApacheConfig, null, payload));
    }

    public ObservableCollection<ProjectState> Projects { get; } = [];

    public ApacheConfigViewModel ApacheConfig { get; } = new();

    /// <summary>
    /// Connects to the service and reads until the pipe closes. Responses complete the command
    /// waiting for their correlation id; events are applied on the UI context. Never throws.
    /// </summary>
    public async Task RunAsync()
    {
        string message;
        try
        {
            await using var session = await PipeServerFactory.ConnectAsync(5000).ConfigureAwait(false);
            _session = session;
            while (await session.ReadAsync(default).ConfigureAwait(false) is { } envelope)
            {
                if (envelope.Kind == MessageKind.Response)
                    Pending(envelope.CorrelationId).TrySetResult(
                        envelope.GetPayload<PipeResponse>() ?? PipeResponse.Fail("Resposta vazia do serviço."));
                else if (envelope.Kind == MessageKind.Event && envelope.GetPayload<PipeEvent>() is { } evt)
                    _ui.Post(_ => Apply(evt), null);
            }
            message = "O serviço fechou a ligação.";
        }
        catch (Exception ex)
        {
            message = $"Sem ligação ao serviço: {ex.Message}";
        }

        _session = null;
        foreach (var pending in _pending.Values)
            pending.TrySetResult(PipeResponse.Fail(message));
        _ui.Post(_ => ErrorMessage = message, null);
    }

    private void Apply(PipeEvent evt)
    {
        if (evt.Event != EventType.StateSync || evt.GetPayload<SystemState>() is not { } state)
            return;

        _state.Update(state);
        Projects.Clear();
        foreach (var project in state.Projects)
            Projects.Add(project);

        var apache = state.ApacheConfig;
        ApacheConfig.LoadFromConfig(apache.ServerRoot, apache.ListenPort, apache.Modules, apache.ProjectRoot);
    }

    /// <summary>
    /// Whichever of the reader and the sender comes first creates the entry, so a response that
    /// arrives before SendCommandAsync returns is not lost.
    /// </summary>
    private TaskCompletionSource<PipeResponse> Pending(string correlationId) =>
        _pending.GetOrAdd(correlationId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    private async Task<PipeResponse> SendAsync(CommandType command, string? target, JsonElement? payload)
    {
        PipeResponse response;
        try
        {
            var session = _session ?? throw new InvalidOperationException(NotConnected);
            var id = await session.SendCommandAsync(new PipeCommand(command, target, payload));
            var pending = Pending(id);
            // The reader fails what is pending once the pipe has closed; this covers a command
            // that got its entry just after.
            if (_session is null)
                pending.TrySetResult(PipeResponse.Fail(NotConnected));
            response = await pending.Task;
            _pending.TryRemove(id, out _);
        }
        catch (Exception ex)
        {
            response = PipeResponse.Fail(ex.Message);
        }

        ErrorMessage = response.Success ? null : $"{command}: {response.Message}";
        return response;
    }

    private bool HasSelection() => SelectedProject is not null;

    [RelayCommand]
    private async Task NewProjectAsync()
    {
        if (_dialogs.ShowNewProjectDialog([.. Projects.Select(p => p.AppName)]) is not { } draft)
            return;

        var response = await SendAsync(CommandType.CreateProject, draft.Name, PipeJsonOptions.ToElement(draft));
        if (response.GetPayload<ProjectState>() is { } created)
            Projects.Add(created);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task AliasesAsync()
    {
        var project = SelectedProject!;
        if (_dialogs.ShowAliasManagerDialog(project.AppName, project.Aliases) is not { } entries)
            return;

        var response = await SendAsync(CommandType.AddAlias, project.AppName, PipeJsonOptions.ToElement(entries));
        var index = Projects.IndexOf(project);
        if (response.GetPayload<ProjectState>() is { } updated && index >= 0)
            Projects[index] = updated;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteAsync()
    {
        var project = SelectedProject!;
        if (_dialogs.ShowDeleteConfirmationDialog(project.AppName)
            && (await SendAsync(CommandType.RemoveProject, project.AppName, null)).Success)
            Projects.Remove(project);
    }
}
