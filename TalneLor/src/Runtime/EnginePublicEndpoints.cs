/*
 * Turns a configured base URL into a Uri. When the URL names the public hostname or its legacy
 * host, it is replaced by the canonical https root.
 */
namespace TalneLor.Runtime;

public static class EnginePublicEndpoints
{
    public static Uri ResolveOne(string configured)
    {
        return Resolve(configured, "one.vendor.example", "203.0.113.187");
    }

    public static Uri ResolveRemote(string configured)
    {
        return Resolve(configured, "remoteengine.vendor.example", "203.0.113.225");
    }

    private static Uri Resolve(string configured, string hostname, string legacyHost)
    {
        var uri = new Uri(configured.TrimEnd('/') + "/");
        if (!uri.Host.Equals(hostname, StringComparison.OrdinalIgnoreCase) && uri.Host != legacyHost)
        {
            return uri;
        }

        return new Uri("https://" + hostname + "/");
    }
}
