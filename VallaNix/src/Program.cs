/*
 * Configures and runs a generic host for Worker as a Windows service or systemd unit, binding
 * updater settings from the "VallaNix" configuration section.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using VallaNix;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "VallaNix";
});
builder.Services.AddSystemd();
builder.Services.Configure<UpdaterOptions>(builder.Configuration.GetSection("VallaNix"));
// Components that inject UpdaterOptions directly receive the bound value after Normalize, produced
// once on first resolution.
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<UpdaterOptions>>().Value.Normalize());
// ManifestClient (TalneLor's RuntimeUpdateManifestClient) reads ManifestUrl and RequireHttps from the
// "VallaNix" section through TalneLor's EngineOptions.
builder.Services.AddSingleton(new TalneLor.Runtime.EngineOptions { UpdaterMaintenance = builder.Configuration.GetSection("VallaNix").Get<TalneLor.Runtime.UpdaterMaintenanceOptions>() ?? new() });
builder.Services.AddHttpClient<ManifestClient>();
builder.Services.AddHttpClient<UpdateTelemetryClient>();
builder.Services.AddSingleton<ServiceControl>();
builder.Services.AddSingleton<FileSystemUpdateInstaller>();
builder.Services.AddHostedService<Worker>();

// Run blocks until the host shuts down, for example when the service is stopped.
builder.Build()
    .Run();
