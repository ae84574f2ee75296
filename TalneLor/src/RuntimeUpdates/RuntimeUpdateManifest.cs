/*
 * Models the update manifest that is deserialized from JSON and chooses the component the updater
 * installs for a runtime. Each component carries its version, download Url and expected SHA-256.
 * ResolvedUri is excluded from JSON and is set after the manifest is fetched.
 */
using System.Text.Json.Serialization;

namespace TalneLor.RuntimeUpdates;

public sealed class RuntimeUpdateManifest
{
    public string Product { get; set; } = "TalneLor";

    public string Version { get; set; } = string.Empty;

    public DateTimeOffset? PublishedAt { get; set; }

    public string? Notes { get; set; }

    public RuntimeUpdateComponent[] Components { get; set; } = Array.Empty<RuntimeUpdateComponent>();

    /// <summary>
    /// A component qualifies only with the hard-coded product name and install owner "engine". An
    /// exact runtime match beats an "any" entry, and among equal matches the first in array order
    /// wins. Null means nothing qualified. For runtimeId "linux-x64" with entries [any, linux-x64],
    /// the linux-x64 entry is returned.
    /// </summary>
    public RuntimeUpdateComponent? SelectUpdaterComponent(string runtimeId)
    {
        var candidates = Components
            .Where(component =>
                component.Product.Equals("VallaNix", StringComparison.OrdinalIgnoreCase) &&
                component.InstallOwner.Equals("engine", StringComparison.OrdinalIgnoreCase) &&
                (component.Runtime.Equals(runtimeId, StringComparison.OrdinalIgnoreCase) ||
                 component.Runtime.Equals("any", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        return candidates.FirstOrDefault(component => component.Runtime.Equals(runtimeId, StringComparison.OrdinalIgnoreCase))
               ?? candidates.FirstOrDefault(component => component.Runtime.Equals("any", StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class RuntimeUpdateComponent
{
    public string Product { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Runtime { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public long? SizeBytes { get; set; }

    /// <summary>
    /// Defaults to "updater", so a component that omits this field is never picked by
    /// SelectUpdaterComponent.
    /// </summary>
    public string InstallOwner { get; set; } = "updater";

    public DateTimeOffset? PublishedAt { get; set; }

    public string? Notes { get; set; }

    [JsonIgnore]
    public Uri? ResolvedUri { get; set; }
}
