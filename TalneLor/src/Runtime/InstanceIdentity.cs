/*
 * Gives the engine a persistent identifier. It reads a GUID from a file under the content root. If
 * that file is missing or unparsable, it writes a freshly generated GUID in its place.
 */
using Microsoft.Extensions.Hosting;

namespace TalneLor.Runtime;

public sealed class InstanceIdentity
{
    private readonly EngineOptions _options;
    private readonly IHostEnvironment _environment;

    public InstanceIdentity(EngineOptions options, IHostEnvironment environment)
    {
        _options = options;
        _environment = environment;
    }

    public string GetOrCreate()
    {
        var path = Path.Combine(_environment.ContentRootPath, _options.InstanceIdFile);
        if (File.Exists(path))
        {
            // Trimming accepts trailing newlines. The stored text is returned as found, not
            // reformatted.
            var existing = File.ReadAllText(path).Trim();
            if (Guid.TryParse(existing, out _))
            {
                return existing;
            }
        }

        var created = Guid.NewGuid().ToString("D");
        File.WriteAllText(path, created);
        return created;
    }
}
