// Host of the stand-ins for the outside hosts (README, "Stand-ins"): one small web program on the loopback addresses given with --urls.
namespace Stubs;

/// <summary>
/// Stand-in host: one small web program that answers as each outside host does, on the loopback
/// addresses given with --urls. Tests build it in-process through Build.
/// </summary>
public static class StubHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<RemoteEngineState>();
        builder.Services.AddSingleton<IntegracaoMixState>();
        builder.Services.AddSingleton<OneState>();
        var app = builder.Build();
        // Each host adds its routes here.
        UpdateFilesStub.Map(app);
        RemoteEngineStub.Map(app);
        IntegracaoMixStub.Map(app);
        OneStub.Map(app);
        // Stand-in for the internet probe's target (GarrobexEngine:Diagnostics:InternetProbeUrl).
        app.MapGet("/generate_204", () => Results.NoContent());
        return app;
    }

    /// <summary>
    /// The first address the started host listens on, e.g. http://127.0.0.1:54321.
    /// </summary>
    public static string BaseAddress(WebApplication app) => app.Urls.First();
}
