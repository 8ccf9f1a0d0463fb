/*
 * Builds the generic host as a Windows service named "PelraNiaService", reading configuration from
 * the binary's folder. It binds AppSettings and two named ProgramSettings sections and registers
 * every component as a singleton. Worker is the only hosted service. CommandDispatcher is built
 * from the registered ICommandHandler collection, so a command type is routable only if its
 * handler is added here.
 */
using PelraNia.Communication.Commands;
using PelraNia.Service;
using PelraNia.Service.Commands;
using PelraNia.Service.Config;
using PelraNia.Service.Core;
using PelraNia.Service.Core.ProcessManagement;
using PelraNia.Service.IPC;
using PelraNia.Service.IPC.Commands;
using PelraNia.Service.Module.Apache;
using PelraNia.Service.Module.PHP;
using PelraNia.Service.Services;
using PelraNia.Service.Services.PHP;

// A Windows service starts in the system folder, so settings are read beside the binary.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Services.AddWindowsService(options => options.ServiceName = "PelraNiaService");

builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
// Named options: PhpModule asks for "PHP" through IOptionsMonitor.Get, so these names must match
// what consumers request.
builder.Services.Configure<ProgramSettings>("Apache", builder.Configuration.GetSection("Programs:Apache"));
builder.Services.Configure<ProgramSettings>("PHP", builder.Configuration.GetSection("Programs:PHP"));

builder.Services.AddSingleton<ProcessManager>();
// Two classes named ConfigManager exist, one for Apache and one for PHP, hence the full names.
builder.Services.AddSingleton<PelraNia.Service.Module.Apache.ConfigManager>();
builder.Services.AddSingleton<PelraNia.Service.Module.PHP.ConfigManager>();
builder.Services.AddSingleton<ProxyConfigManager>();
builder.Services.AddSingleton<SiteConfigGenerator>();
builder.Services.AddSingleton<AliasFileManager>();
builder.Services.AddSingleton<ApacheProcess>();
builder.Services.AddSingleton<ApacheModule>();
builder.Services.AddSingleton<PhpModule>();
builder.Services.AddSingleton<ExtensionSyncService>();
builder.Services.AddSingleton<ProjectService>();
builder.Services.AddSingleton<Supervisor>();
builder.Services.AddSingleton<PipeServer>();

// Each registration adds to the collection the dispatcher receives; a command with no handler gets
// a failed "No handler for command" response.
builder.Services.AddSingleton<ICommandHandler, CreateProjectCommandHandler>();
builder.Services.AddSingleton<ICommandHandler, AddAliasCommandHandler>();
builder.Services.AddSingleton<ICommandHandler, RemoveProjectCommandHandler>();
builder.Services.AddSingleton<ICommandHandler, OpenProjectShell>();
builder.Services.AddSingleton<ICommandHandler, GetLogManifestHandler>();
builder.Services.AddSingleton<ICommandHandler, UpdateApacheConfigCommandHandler>();
builder.Services.AddSingleton<CommandDispatcher>();

builder.Services.AddHostedService<Worker>();

// Blocks until the host shuts down.
builder.Build().Run();
