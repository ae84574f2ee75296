using TalneLor.Runtime;
using VallaNix;

namespace TalneLor.RuntimeUpdates;

/// <summary>
/// Installs a downloaded VallaNix package through VallaNix's own installer, with VallaNix as its one
/// managed component: stop UpdaterServiceName, back up UpdaterInstallDir into
/// BackupDir/backup-yyyyMMddHHmmss/vallanix, replace the files keeping PreserveFiles, write
/// CurrentVersionFile, start, and restore the backup when the start fails.
/// </summary>
public sealed class UpdaterComponentInstaller
{
    private readonly FileSystemUpdateInstaller _installer;

    public UpdaterComponentInstaller(EngineOptions options, RuntimeUpdateServiceControl serviceControl, ILoggerFactory loggerFactory)
    {
        var updater = options.UpdaterMaintenance;
        var installerOptions = new UpdaterOptions
        {
            CacheDir = updater.CacheDir,
            BackupDir = updater.BackupDir,
            CurrentVersionFile = updater.CurrentVersionFile,
            ManagedComponents =
            [
                new ManagedComponentOptions
                {
                    Product = "VallaNix",
                    InstallDir = updater.UpdaterInstallDir,
                    PreserveFiles = updater.PreserveFiles,
                    ServiceName = updater.UpdaterServiceName,
                    ExpectedExecutable = OperatingSystem.IsWindows() ? "VallaNix.exe" : "VallaNix"
                }
            ]
        };
        // TelemetryUrl stays blank: the engine logs each step and posts none.
        _installer = new FileSystemUpdateInstaller(
            installerOptions,
            serviceControl,
            new UpdateTelemetryClient(new HttpClient(), installerOptions, loggerFactory.CreateLogger<UpdateTelemetryClient>()),
            loggerFactory.CreateLogger<FileSystemUpdateInstaller>());
    }

    public Task InstallAsync(RuntimeUpdateManifest manifest, RuntimeUpdateComponent component, string packagePath, CancellationToken cancellationToken) =>
        _installer.InstallComponentsAsync([new(component, packagePath)], manifest, cancellationToken);
}
