namespace PelraNia.Communication.Enums;

/// <summary>The commands a client can send; each is served by one ICommandHandler.</summary>
public enum CommandType
{
    CreateProject,
    AddAlias,
    RemoveProject,
    OpenShell,
    GetLogManifest,
    Start,
    Stop,
    UpdateApacheConfig
}

/// <summary>What an AliasEntry asks for.</summary>
public enum Actions
{
    Add,
    Remove
}

public enum LogSourceType
{
    File
}

/// <summary>The states a supervised process moves through.</summary>
public enum ServiceState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Crashed
}

/// <summary>The kind of an envelope on the pipe.</summary>
public enum MessageKind
{
    Command,
    Response,
    Event
}

public enum EventType
{
    StateSync,
    ProcessStarted,
    ProcessStopped,
    ProcessCrashed
}
