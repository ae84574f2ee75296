/*
 * Fetches the update manifest from the configured URL and downloads components into a cache
 * directory, checking each file against the manifest's SHA-256. GetManifestAsync must run first
 * because it fills each component's ResolvedUri, and DownloadComponentAsync requires that value.
 * The manifest address and every resolved component address go through the HTTPS rule from the
 * updater options.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using TalneLor.Runtime;

namespace TalneLor.RuntimeUpdates;

public sealed class RuntimeUpdateManifestClient(HttpClient httpClient, EngineOptions options)
{
    public async Task<RuntimeUpdateManifest?> GetManifestAsync(CancellationToken cancellationToken)
    {
        var updater = options.UpdaterMaintenance;
        // A blank manifest URL turns updates off: null is returned and no request is made.
        if (string.IsNullOrWhiteSpace(updater.ManifestUrl))
        {
            return null;
        }

        var manifestUri = new Uri(updater.ManifestUrl, UriKind.Absolute);
        EnsureAllowedUri(manifestUri);
        var manifest = await httpClient.GetFromJsonAsync<RuntimeUpdateManifest>(manifestUri, cancellationToken);
        if (manifest is null)
        {
            return null;
        }

        foreach (var component in manifest.Components)
        {
            if (string.IsNullOrWhiteSpace(component.Url))
            {
                continue;
            }

            // A relative Url resolves against the manifest address, so it lands beside the
            // manifest; an absolute Url replaces it. Components skipped above keep a null
            // ResolvedUri, so downloading them throws.
            component.ResolvedUri = new Uri(manifestUri, component.Url);
            EnsureAllowedUri(component.ResolvedUri);
        }

        return manifest;
    }

    public async Task<string> DownloadComponentAsync(RuntimeUpdateComponent component, string cacheDir, CancellationToken cancellationToken)
    {
        if (component.ResolvedUri is null)
        {
            throw new InvalidOperationException($"Componente {component.Product} sem URL resolvida.");
        }

        Directory.CreateDirectory(cacheDir);
        // The name is built from product, version and runtime, so downloading the same component
        // again reuses one path and replaces the earlier file.
        var target = Path.Combine(cacheDir, $"{SafeFileSegment(component.Product)}-{SafeFileSegment(component.Version)}-{SafeFileSegment(component.Runtime)}.zip");
        // The download is written under a .tmp name first, and the final name is given only after
        // the hash has matched.
        var temp = target + ".tmp";

        await using (var input = await httpClient.GetStreamAsync(component.ResolvedUri, cancellationToken))
        await using (var output = File.Create(temp))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        var actual = await ComputeSha256Async(temp, cancellationToken);
        // Convert.ToHexString yields uppercase, and the case-insensitive comparison still accepts
        // lowercase manifest hashes. On a mismatch the temp file is removed before throwing.
        if (!actual.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException($"Hash SHA256 invalido para {component.Product}. Esperado {component.Sha256}, obtido {actual}.");
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(temp, target);
        return target;
    }

    private void EnsureAllowedUri(Uri uri)
    {
        if (options.UpdaterMaintenance.RequireHttps && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"URL insegura recusada para manutencao do updater: {uri}.");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    private static string SafeFileSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Trims the value, then replaces each invalid file-name or whitespace character with '-',
        // so " 1.2 beta " becomes "1.2-beta".
        return new string(value.Trim().Select(character =>
            invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray());
    }
}
