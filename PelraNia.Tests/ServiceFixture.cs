/*
 * Starts the service as a child dotnet process against a temporary install built from the stubs,
 * and gives tests a pipe client to talk to it. InitializeAsync creates the install, patches
 * Apache's listen port and calls StartAsync, which passes the base directory and PHP ports as
 * configuration overrides and polls the pipe until a StateSync event arrives. StopAsync sends
 * SIGTERM, and DisposeAsync stops the service and then deletes the directory. PipeTestClient runs
 * one background reader that queues events in a channel and completes per-correlation-id sources
 * that SendAsync awaits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using PelraNia.Communication.Enums;
using PelraNia.Communication.IPC;
using PelraNia.Communication.Models;

namespace PelraNia.Tests;

/// <summary>
/// Runs the built service against a fresh copy of the stubs/ install, with free ports written in.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets its own new temp directory, so no files from an earlier run are reused.
    /// </summary>
    public string BaseDir { get; } = Directory.CreateTempSubdirectory("pelrania-").FullName;
    /// <summary>
    /// Ports are picked once, when the fixture is built, so a StartAsync after StopAsync brings the
    /// stack back on the same ports.
    /// </summary>
    public int ApachePort { get; } = FreePort();
    public int[] PhpPorts { get; } = [FreePort(), FreePort()];
    private Process? _service;

    public static string RepoRoot { get; } = FindRepoRoot();

    public async Task InitializeAsync()
    {
        // The script gets the base directory as its argument, and Run fails the fixture if it
        // exits non-zero.
        Run("sh", Path.Combine(RepoRoot, "stubs", "new-install.sh"), BaseDir);
        var httpdConf = Path.Combine(BaseDir, "config", "apache", "httpd.conf");
        // Only the exact text "Listen 8080" is replaced; if the stub lacks it, the file is written
        // back unchanged.
        File.WriteAllText(httpdConf, File.ReadAllText(httpdConf).Replace("Listen 8080", $"Listen {ApachePort}"));
        await StartAsync();
    }

    public async Task StartAsync()
    {
        var startInfo = new ProcessStartInfo("dotnet");
        // ArgumentList keeps each argument whole, so a BaseDir with spaces needs no quoting;
        // indexes 0 and 1 address the first two PHP version entries.
        foreach (var arg in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "PelraNia.Service.dll"),
                     $"--AppSettings:BaseDirectory={BaseDir}",
                     $"--Programs:PHP:versions:0:port={PhpPorts[0]}",
                     $"--Programs:PHP:versions:1:port={PhpPorts[1]}",
                 })
            startInfo.ArgumentList.Add(arg);
        _service = Process.Start(startInfo)!;

        // The pipe is served only once the stack is up.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // A connect or event failure is retried every 500 ms only while the 60 s deadline holds
        // and the process is alive; otherwise the exception propagates and the start fails at
        // once.
        while (true)
        {
            try
            {
                await using var client = await PipeTestClient.ConnectAsync();
                await client.NextEventAsync(EventType.StateSync);
                return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !_service.HasExited)
            {
                await Task.Delay(500);
            }
        }
    }

    /// <summary>
    /// Asks the service to shut down, as the service manager would.
    /// </summary>
    public async Task StopAsync()
    {
        // A fixture that never started, or whose process already exited, returns without
        // signalling.
        if (_service is null || _service.HasExited) return;
        // SIGTERM lets the service run its own shutdown, unlike Process.Kill, which sends SIGKILL
        // on Unix.
        Run("kill", "-TERM", _service.Id.ToString());
        // After 60 s this throws TimeoutException and leaves the process running.
        await _service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        // Runs after StopAsync, so the service has exited before its files are removed.
        Directory.Delete(BaseDir, recursive: true);
    }

    public static void Run(string fileName, params string[] args)
    {
        using var process = Process.Start(fileName, args);
        process.WaitForExit();
        // A failing command fails the calling test or fixture.
        Assert.Equal(0, process.ExitCode);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose; disposing the listener frees the port before it is returned.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepoRoot()
    {
        // Walks up from the test output directory to the first ancestor that holds a stubs folder.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// xUnit shares one ServiceFixture, and so one service process, among all classes in this
/// collection.
/// </summary>
[CollectionDefinition(nameof(ServiceCollection))]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;

/// <summary>
/// A pipe client as the window uses it: commands matched to their responses by correlation id,
/// events queued in order.
/// </summary>
public sealed class PipeTestClient : IAsyncDisposable
{
    private readonly PipeSession _session;
    private readonly Channel<PipeEvent> _events = Channel.CreateUnbounded<PipeEvent>();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<PipeResponse>> _pending = new();
    private readonly Task _reader;

    private PipeTestClient(PipeSession session)
    {
        _session = session;
        // The reader starts at construction, so events the server sends right after connecting are
        // queued.
        _reader = Task.Run(ReadLoopAsync);
    }

    public static async Task<PipeTestClient> ConnectAsync()
        => new(await PipeServerFactory.ConnectAsync(5000));

    public async Task<PipeResponse> SendAsync(CommandType command, string? target = null, object? payload = null)
    {
        var element = payload is null ? (System.Text.Json.JsonElement?)null : PipeJsonOptions.ToElement(payload);
        var id = await _session.SendCommandAsync(new PipeCommand(command, target, element));
        // The reader may have completed this id's source before SendCommandAsync returned;
        // GetOrAdd finds it either way. No response within 30 s throws TimeoutException.
        return await Pending(id).Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The next event of the type, skipping others.
    /// </summary>
    public async Task<PipeEvent> NextEventAsync(EventType type, string? target = null, int timeoutSeconds = 30)
    {
        // The timeout covers the whole wait, skipped events included, and ends in
        // OperationCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        while (true)
        {
            var evt = await _events.Reader.ReadAsync(cts.Token);
            // Skipped events are consumed, so later calls never see them.
            if (evt.Event == type && (target is null || evt.Target == target))
                return evt;
        }
    }

    /// <summary>
    /// Waits for the next StateSync rather than returning an earlier one.
    /// </summary>
    public async Task<SystemState> StateAsync()
        => (await NextEventAsync(EventType.StateSync)).GetPayload<SystemState>()!;

    /// <summary>
    /// Whichever of the reader and the sender comes first creates the entry.
    /// </summary>
    private TaskCompletionSource<PipeResponse> Pending(string correlationId)
        => _pending.GetOrAdd(correlationId, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

    private async Task ReadLoopAsync()
    {
        // The loop ends when ReadAsync returns null.
        while (await _session.ReadAsync(CancellationToken.None) is { } envelope)
        {
            if (envelope.Kind == MessageKind.Event)
                _events.Writer.TryWrite(envelope.GetPayload<PipeEvent>()!);
            else
                Pending(envelope.CorrelationId).SetResult(envelope.GetPayload<PipeResponse>()!);
        }
        // Completing the channel makes a waiting NextEventAsync fail at once instead of timing
        // out.
        _events.Writer.TryComplete();
    }

    public async ValueTask DisposeAsync()
    {
        await _session.DisposeAsync();
        // Disposing the session first is what ends the reader, so its exception is expected and
        // ignored.
        try { await _reader; } catch (Exception) { /* the pipe closed under the reader */ }
    }
}
