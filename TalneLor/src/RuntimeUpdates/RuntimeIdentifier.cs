/*
 * Builds the runtime identifier that the updater matches against manifest components, for example
 * "win-x64" or "linux-arm64". Any other architecture or operating system throws
 * PlatformNotSupportedException.
 */
using System.Runtime.InteropServices;

namespace TalneLor.RuntimeUpdates;

public static class RuntimeIdentifier
{
    public static string Current()
    {
        var architecture = RuntimeInformation.ProcessArchitecture;
        // The architecture is checked before the operating system, so an unsupported architecture
        // throws even on Windows or Linux.
        var arch = architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => throw new PlatformNotSupportedException($"Arquitetura nao suportada pelo updater: {architecture}.")
        };

        if (OperatingSystem.IsWindows())
        {
            return $"win-{arch}";
        }

        if (OperatingSystem.IsLinux())
        {
            return $"linux-{arch}";
        }

        throw new PlatformNotSupportedException("Sistema operacional nao suportado pelo updater.");
    }
}
