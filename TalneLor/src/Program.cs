/*
 * Runs the engine as a Windows service host and allows only one instance per machine through a
 * named global mutex. It registers configuration, singletons, HTTP clients and two hosted workers,
 * then blocks in host.Run until shutdown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TalneLor;
using TalneLor.Compatibility;
using TalneLor.Gestores;
using TalneLor.One;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;
using TalneLor.Sync;

static void RunNativeService(string[] args)
{
    // The "Global\" prefix makes the name visible across all sessions, so a copy started in
    // another session also sees it.
    const string mutexName = @"Global\TalneLor.SingleInstance";
    using var singleInstance = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
    // Another process already holds the mutex, so this one exits before building the host,
    // avoiding duplicate sync.
    if (!createdNew)
    {
        Console.Error.WriteLine("GarrobexEngine V2 ja esta em execucao. Esta instancia sera encerrada para evitar sincronizacao duplicada.");
        return;
    }

    var builder = Host.CreateApplicationBuilder(args);
    // This drops everything below Information, and the two category filters that follow raise
    // HttpClient and lifetime logs to Warning.
    builder.Logging.AddFilter((_, logLevel) => logLevel >= LogLevel.Information);
    builder.Logging.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);
    builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Warning);
    builder.Services.AddWindowsService(options => options.ServiceName = "TalneLor");
    builder.Services.Configure<EngineOptions>(builder.Configuration.GetSection("GarrobexEngine"));
    // EngineOptions is exposed directly so that consumers can inject it without IOptions.
    builder.Services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<EngineOptions>>().Value);
    builder.Services.AddSingleton<InstanceIdentity>();
    builder.Services.AddSingleton<MachineIdentity>();
    builder.Services.AddSingleton<GestoresDatabase>();
    builder.Services.AddSingleton<GestoresCnpjDiscovery>();
    builder.Services.AddSingleton<GestoresCredentialStore>();
    builder.Services.AddSingleton<GestoresVersionReader>();
    builder.Services.AddSingleton<GestoresUserLoadReader>();
    builder.Services.AddSingleton<BranchRules>();
    builder.Services.AddSingleton<ConsoleTelemetry>();
    builder.Services.AddSingleton<LocalDiagnosticsReader>();
    builder.Services.AddSingleton<MixFiscalReviewClient>();
    builder.Services.AddSingleton<MixFiscalRuntimeClient>();
    builder.Services.AddSingleton<ThirdPartyTokenStore>();
    builder.Services.AddHttpClient<OneActivationClient>();
    builder.Services.AddHttpClient<RuntimeUpdateManifestClient>();
    builder.Services.AddHttpClient("RemoteEngineClient");
    builder.Services.AddHttpClient<CoreLocalClient>();
    // The named client is created once through the factory and handed to a singleton, so
    // RemoteEngineClient keeps that one HttpClient for the process lifetime.
    builder.Services.AddSingleton(sp => new RemoteEngineClient(
        sp.GetRequiredService<IHttpClientFactory>().CreateClient("RemoteEngineClient"),
        sp.GetRequiredService<ILogger<RemoteEngineClient>>()));
    builder.Services.AddSingleton<CompatibilityReporter>();
    builder.Services.AddSingleton<RuntimeUpdateServiceControl>();
    builder.Services.AddSingleton<UpdaterComponentInstaller>();
    builder.Services.AddSingleton<DownwardNativeSync>();
    builder.Services.AddSingleton<UpwardOrdersNativeSync>();
    builder.Services.AddSingleton<UpwardPromotionsNativeSync>();
    builder.Services.AddSingleton<UpwardNativeSync>();
    builder.Services.AddSingleton<NativeSyncOrchestrator>();
    builder.Services.AddSingleton<OneGestoresUserLoadSync>();
    builder.Services.AddHostedService<Worker>();
    builder.Services.AddHostedService<UpdaterMaintenanceWorker>();
    var host = builder.Build();
    try
    {
        host.Run();
    }
    finally
    {
        // Releasing the mutex after Run returns lets a later instance start; the using declaration
        // disposes it afterward.
        singleInstance.ReleaseMutex();
    }
}

RunNativeService(args);
