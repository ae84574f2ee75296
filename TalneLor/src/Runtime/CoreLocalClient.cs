namespace TalneLor.Runtime;

/// <summary>
/// Typed client of the local Core service, set from CoreLocalOptions (address and timeout).
/// </summary>
public sealed class CoreLocalClient
{
    public CoreLocalClient(HttpClient httpClient, EngineOptions options)
    {
        httpClient.BaseAddress = new Uri(options.CoreLocal.Url.TrimEnd('/') + "/");
        httpClient.Timeout = TimeSpan.FromSeconds(Math.Max(1, options.CoreLocal.TimeoutSeconds));
    }
}
