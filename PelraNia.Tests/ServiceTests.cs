/*
 * Drives the running service through PipeTestClient and checks both the pipe replies and the files
 * under the fixture's base directory. All tests share one fixture, so the service, its project
 * registry and created projects carry over between tests, which is why each test uses its own
 * project names. Config changes restart processes, so several tests wait for ProcessStarted before
 * checking results. The last test stops and restarts the service itself, and the other tests rely
 * on StartAsync leaving it running.
 */
using PelraNia.Communication.Enums;
using PelraNia.Communication.Models;

namespace PelraNia.Tests;

/// <summary>
/// Jobs run through the real service and its pipe.
/// </summary>
[Collection(nameof(ServiceCollection))]
public sealed class ServiceTests(ServiceFixture fixture)
{
    /// <summary>
    /// For example, ConfigFile("sites-enabled", "alpha.conf") gives
    /// BaseDir/config/apache/sites-enabled/alpha.conf.
    /// </summary>
    private string ConfigFile(params string[] parts) => Path.Combine([fixture.BaseDir, "config", "apache", .. parts]);

    [Fact]
    public async Task NewClientGetsTheStateOfTheRunningStack()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        var state = await client.StateAsync();

        Assert.Equal(ServiceState.Running, state.ApacheStatus.State);
        // Keys are sorted so dictionary order does not matter.
        Assert.Equal(["8.3.30", "8.4.18"], state.PhpStatus.Keys.Order());
        Assert.All(state.PhpStatus.Values, s => Assert.Equal(ServiceState.Running, s.State));
        Assert.False(state.PhpConfig["8.4.18"].Extensions["curl"]);
        Assert.True(state.ApacheConfig.Modules["rewrite_module"]);
        Assert.False(state.ApacheConfig.Modules["status_module"]);
        Assert.Equal(Path.Combine(fixture.BaseDir, "www"), state.ApacheConfig.ProjectRoot);
        // The ports the fixture passed on the command line must reach Apache's port defines.
        var ports = File.ReadAllText(ConfigFile("php_ports.conf"));
        Assert.Contains($"Define PHP83_PORT {fixture.PhpPorts[0]}", ports);
        Assert.Contains($"Define PHP84_PORT {fixture.PhpPorts[1]}", ports);
    }

    [Fact]
    public async Task OpenShellAndLogManifestGiveThePaths()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        Assert.True((await client.SendAsync(CommandType.CreateProject, "shell", new ProjectDraft("shell", "8.4.18"))).Success);

        // The project name goes as the payload, not the target; without it, OpenShell fails.
        var shell = (await client.SendAsync(CommandType.OpenShell, payload: "shell")).GetPayload<ShellConfig>()!;
        Assert.Equal(Path.Combine(fixture.BaseDir, "www", "shell"), shell.WorkingDirectory);
        Assert.Equal(Path.Combine(fixture.BaseDir, "php", "php-8.4.18"), shell.PhpBinaryDir);
        Assert.False((await client.SendAsync(CommandType.OpenShell)).Success);

        var logs = (await client.SendAsync(CommandType.GetLogManifest)).GetPayload<LogManifest>()!;
        var logDir = Path.Combine(fixture.BaseDir, "apache", "Apache24", "logs");
        // The order is asserted too: error_log before access_log.
        Assert.Equal([Path.Combine(logDir, "error_log"), Path.Combine(logDir, "access_log")], logs.Sources.Select(s => s.FilePath));
    }

    [Fact]
    public async Task DllDroppedIntoExtIsWrittenToPhpIniAndRestartsThatVersion()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        var phpDir = Path.Combine(fixture.BaseDir, "php", "php-8.3.30");
        // An empty file is enough, since only the php.ini line and the restart are checked.
        File.WriteAllBytes(Path.Combine(phpDir, "ext", "php_gd.dll"), []);

        // Waits for the 8.3.30 restart before reading php.ini; the new entry is expected in its
        // commented-out form.
        await client.NextEventAsync(EventType.ProcessStarted, "8.3.30");
        Assert.Contains(";extension=gd", File.ReadAllLines(Path.Combine(phpDir, "php.ini")));
    }

    [Fact]
    public async Task KilledPhpProcessIsBroadcastAndRestarted()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        var pid = (await client.StateAsync()).PhpStatus["8.4.18"].Pid!.Value;

        // SIGKILL allows no orderly exit, so the service has to notice the crash itself.
        ServiceFixture.Run("kill", "-9", pid.ToString());
        await client.NextEventAsync(EventType.ProcessCrashed, "8.4.18");
        await client.NextEventAsync(EventType.ProcessStarted, "8.4.18");

        // A new connection is needed because the first client's StateSync was already consumed;
        // each connection gets a fresh one.
        await using var next = await PipeTestClient.ConnectAsync();
        var status = (await next.StateAsync()).PhpStatus["8.4.18"];
        Assert.Equal(ServiceState.Running, status.State);
        Assert.NotEqual(pid, status.Pid);
        // This expects exactly one restart, so no other test may kill 8.4.18 first.
        Assert.Equal(1, status.RestartCount);
    }

    [Fact]
    public async Task UpdateApacheConfigRewritesOnlyItsLinesAndRestartsApache()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        var config = (await client.StateAsync()).ApacheConfig;
        var before = File.ReadAllLines(ConfigFile("httpd.conf"));
        var port = fixture.ApachePort + 1;
        // A copy, so the modules from the current state are left unchanged.
        var modules = new Dictionary<string, bool>(config.Modules) { ["headers_module"] = false };

        var response = await client.SendAsync(CommandType.UpdateApacheConfig, payload: config with { ListenPort = port, Modules = modules });
        Assert.True(response.Success, response.Message);
        var after = File.ReadAllLines(ConfigFile("httpd.conf"));
        Assert.Equal(
            [$"Listen {port}", "#LoadModule headers_module /usr/lib/apache2/modules/mod_headers.so"],
            after.Where((line, i) => line != before[i]));
        // Waits for Apache to come back before checking state from a new client.
        await client.NextEventAsync(EventType.ProcessStarted, "apache");

        await using var next = await PipeTestClient.ConnectAsync();
        var state = await next.StateAsync();
        Assert.Equal(port, state.ApacheConfig.ListenPort);
        Assert.False(state.ApacheConfig.Modules["headers_module"]);
        Assert.Equal(ServiceState.Running, state.ApacheStatus.State);
    }

    [Fact]
    public async Task ProjectsAreCreatedServedAliasedAndRemoved()
    {
        await using var client = await PipeTestClient.ConnectAsync();
        var created = await client.SendAsync(CommandType.CreateProject, "alpha", new ProjectDraft("alpha", "8.4.18"));
        Assert.True(created.Success, created.Message);
        // A new project starts with the single alias /alpha.
        Assert.Equal("/alpha", Assert.Single(created.GetPayload<ProjectState>()!.Aliases).AliasName);
        Assert.True((await client.SendAsync(CommandType.CreateProject, "beta", new ProjectDraft("beta", "8.3.30"))).Success);
        Assert.Contains("${PHP84_PORT}", File.ReadAllText(ConfigFile("sites-enabled", "alpha.conf")));
        Assert.Contains("${PHP83_PORT}", File.ReadAllText(ConfigFile("sites-enabled", "beta.conf")));

        var duplicate = await client.SendAsync(CommandType.CreateProject, "alpha", new ProjectDraft("alpha", "8.3.30"));
        Assert.False(duplicate.Success);
        // The rejected duplicate must leave alpha.conf on the 8.4 port.
        Assert.Contains("${PHP84_PORT}", File.ReadAllText(ConfigFile("sites-enabled", "alpha.conf")));

        // Apache serves the project through its PHP version once the debounced restart is done.
        File.WriteAllText(Path.Combine(fixture.BaseDir, "www", "alpha", "index.php"), "<?php echo 'from ' . basename(__DIR__);");
        var port = (await client.StateAsync()).ApacheConfig.ListenPort;
        // The restart is debounced, so the request is retried until it succeeds.
        Assert.Equal("from alpha", await GetUntilOkAsync($"http://127.0.0.1:{port}/alpha/"));
        Assert.True((await client.SendAsync(CommandType.CreateProject, "my site", new ProjectDraft("my site", "8.4.18"))).Success);
        File.WriteAllText(Path.Combine(fixture.BaseDir, "www", "my site", "index.php"), "<?php echo 'from ' . basename(__DIR__);");
        // The space in the project name is URL-encoded as %20.
        Assert.Equal("from my site", await GetUntilOkAsync($"http://127.0.0.1:{port}/my%20site/"));

        var added = await client.SendAsync(CommandType.AddAlias, "alpha", new[] { new AliasEntry("public", "public", Actions.Add) });
        // The relative alias name "public" is stored under the project as /alpha/public.
        Assert.Contains(added.GetPayload<ProjectState>()!.Aliases, a => a.AliasName == "/alpha/public");
        var aliases = File.ReadAllLines(ConfigFile("alias", "rentarel.conf")).Where(l => l.StartsWith("Alias ")).ToList();
        // The nested alias must come before /alpha, because Apache uses the first Alias that
        // matches.
        Assert.True(aliases.FindIndex(l => l.StartsWith("Alias \"/alpha/public\" ")) < aliases.FindIndex(l => l.StartsWith("Alias \"/alpha\" ")));
        // Removal names the alias by its full path.
        await client.SendAsync(CommandType.AddAlias, "alpha", new[] { new AliasEntry("/alpha/public", "public", Actions.Remove) });
        Assert.DoesNotContain("/alpha/public", File.ReadAllText(ConfigFile("alias", "rentarel.conf")));

        Assert.True((await client.SendAsync(CommandType.RemoveProject, "beta")).Success);
        Assert.False(Directory.Exists(Path.Combine(fixture.BaseDir, "www", "beta")));
        Assert.False(File.Exists(ConfigFile("sites-enabled", "beta.conf")));
        Assert.DoesNotContain("/beta", File.ReadAllText(ConfigFile("alias", "rentarel.conf")));
        var unknown = await client.SendAsync(CommandType.RemoveProject, "nope");
        // The tuple checks the result and the message together.
        Assert.Equal((false, "Project 'nope' does not exist."), (unknown.Success, unknown.Message));
    }

    [Fact]
    public async Task ShutdownStopsTheStackAndTheRegistrySurvivesARestart()
    {
        await using (var client = await PipeTestClient.ConnectAsync())
        {
            Assert.True((await client.SendAsync(CommandType.CreateProject, "kept", new ProjectDraft("kept", "8.3.30"))).Success);
            await client.NextEventAsync(EventType.ProcessStarted, "apache");
        }

        await fixture.StopAsync();
        // Binding each PHP port after the stop proves the PHP processes released them; Start
        // throws SocketException if a port is still held.
        foreach (var port in fixture.PhpPorts)
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
        }
        // Restarts with the same base directory and ports, so the registry must be reloaded from
        // disk.
        await fixture.StartAsync();

        await using var again = await PipeTestClient.ConnectAsync();
        var shell = await again.SendAsync(CommandType.OpenShell, payload: "kept");
        Assert.True(shell.Success, shell.Message);
        Assert.Contains((await again.StateAsync()).Projects, p => p.AppName == "kept");
    }

    private static async Task<string> GetUntilOkAsync(string url)
    {
        using var http = new HttpClient();
        // Makes up to 41 requests, 250 ms apart, about 10 s in all. On attempt 40 the body is
        // returned even for an error status, so the caller's assertion shows it, and a connection
        // error on that attempt propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var response = await http.GetAsync(url);
                if (response.IsSuccessStatusCode || attempt == 40)
                    return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException) when (attempt < 40) { }
            await Task.Delay(250);
        }
    }
}
