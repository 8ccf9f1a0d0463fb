/*
 * Unit tests that run against a fresh temp folder for each test, deleted in Dispose, because xUnit
 * creates a class instance per test. The first test checks that concurrent EnsurePhpDefineAsync
 * calls both end up in php_ports.conf and that a later call replaces a value. The second checks
 * that SiteConfigGenerator refuses a project whose PHP version has no Define and writes no site
 * file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelraNia.Communication.Models;
using PelraNia.Service.Config;
using PelraNia.Service.Module.Apache;
using PelraNia.Service.Services.PHP;

namespace PelraNia.Tests;

public sealed class ApacheConfigTests : IDisposable
{
    private readonly string _baseDir = Directory.CreateTempSubdirectory("pelrania-unit-").FullName;
    private IOptions<AppSettings> Settings => Options.Create(new AppSettings { BaseDirectory = _baseDir });

    [Fact]
    public async Task PortDefinesAreKeyedByVersionAndConcurrentEnsuresKeepEachOther()
    {
        var proxy = new ProxyConfigManager(Settings);

        // Both start before either ends; without ProxyConfigManager's lock, each could read the
        // same file and the later move would drop the other's line.
        await Task.WhenAll(proxy.EnsurePhpDefineAsync("83", 9083), proxy.EnsurePhpDefineAsync("84", 9084));
        await proxy.EnsurePhpDefineAsync("84", 9184);

        // "8.3.30" maps to PHP83_PORT, the same name that "83" wrote.
        Assert.Equal("9083", await proxy.GetDefineAsync(ProxyConfigManager.PhpDefineName("8.3.30")));
        Assert.Equal("9184", await proxy.GetDefineAsync(ProxyConfigManager.PhpDefineName("8.4.18")));
        // "7.4.33" gives PHP74_PORT, which was never written, so null is expected.
        Assert.Null(await proxy.GetDefineAsync(ProxyConfigManager.PhpDefineName("7.4.33")));
    }

    [Fact]
    public async Task SiteConfigIsRefusedForAVersionWithoutADefine()
    {
        var proxy = new ProxyConfigManager(Settings);
        await proxy.EnsurePhpDefineAsync("84", 9084);
        var generator = new SiteConfigGenerator(Settings, proxy, NullLogger<SiteConfigGenerator>.Instance);

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => generator.Generate(new ProjectConfig("old", "old", "7.4.33", [new AppConfig("old", "", true)])));
        // The refusal must come before any file is created.
        Assert.False(File.Exists(Path.Combine(_baseDir, "config", "apache", "sites-enabled", "old.conf")));
    }

    public void Dispose() => Directory.Delete(_baseDir, recursive: true);
}
