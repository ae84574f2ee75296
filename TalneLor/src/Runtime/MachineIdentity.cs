/*
 * Derives a stable machine identifier. The registry MachineGuid is used when it can be read;
 * otherwise a GUID is read from, or written to, a file under the content root. The raw value is
 * hashed with SHA-256 and shortened, so the underlying GUID is never returned.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace TalneLor.Runtime;

public sealed class MachineIdentity
{
    private const string FallbackFileName = "machine.id";
    private readonly IHostEnvironment _environment;

    public MachineIdentity(IHostEnvironment environment)
    {
        _environment = environment;
    }

    public string GetOrCreate()
    {
        // The fallback file is touched only when the registry value is missing or could not be
        // read.
        var rawValue = ReadWindowsMachineGuid() ?? ReadOrCreateFallbackId();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(rawValue));
        // The hex string is uppercase; the first 16 characters cover 8 of the 32 hash bytes, so
        // every result has 20 characters.
        return "ME2-" + Convert.ToHexString(hash)[..16];
    }

    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private string ReadOrCreateFallbackId()
    {
        var path = Path.Combine(_environment.ContentRootPath, FallbackFileName);
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            // A missing file, or one whose text is not a GUID, leads to a new GUID that replaces
            // the old contents.
            if (Guid.TryParse(existing, out _))
            {
                return existing;
            }
        }

        var generated = Guid.NewGuid().ToString("D");
        File.WriteAllText(path, generated);
        return generated;
    }
}
