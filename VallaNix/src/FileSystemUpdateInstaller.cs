/*
 * Installs update packages into local install folders and rolls them back when the update fails.
 * Each package is turned into per-component update records, and every record's executable is
 * checked. The services involved are stopped in StopOrder, and a component whose service will not
 * stop is left for a later cycle. Each remaining component then goes through preserve, backup,
 * replace, restore-local and post-install steps. Version markers are written, and services are
 * started in StartOrder. A failure while starting restores every component's backup and restarts
 * the services stopped earlier, and the outer catch repeats the recovery with
 * CancellationToken.None. Telemetry is sent at each step.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace VallaNix;

public sealed class FileSystemUpdateInstaller
{
    /// <summary>
    /// Product name that the tray component is configured under. ResolveComponents and
    /// ApplyPostInstallActionsAsync match against it; OneTrayRunValueName is the separate name of
    /// the registry Run value.
    /// </summary>
    private const string OneTrayProduct = "GarrobexOneTray";
    private const string OneTrayRunValueName = "GarrobexOneTray";
    private readonly UpdaterOptions _options;
    private readonly ServiceControl _serviceControl;
    private readonly UpdateTelemetryClient _telemetry;
    private readonly ILogger<FileSystemUpdateInstaller> _logger;

    public FileSystemUpdateInstaller(UpdaterOptions options, ServiceControl serviceControl, UpdateTelemetryClient telemetry, ILogger<FileSystemUpdateInstaller> logger)
    {
        _options = options;
        _serviceControl = serviceControl;
        _telemetry = telemetry;
        _logger = logger;
    }

    /// <summary>
    /// Reads the marker file in the main install folder, trimmed of whitespace. When the file is
    /// missing it returns "0.0.0", so any offered version that parses as higher will install.
    /// </summary>
    public string ReadCurrentVersion()
    {
        var versionFile = Path.Combine(_options.InstallDir, _options.CurrentVersionFile);
        return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0.0.0";
    }

    /// <summary>
    /// An upgrade installs whenever the offered version compares higher. With AllowDowngrade set,
    /// any different version installs too. Equal versions never install, e.g. "1.2" and "1.2.0"
    /// both parse to 1.2.0.0.
    /// </summary>
    public bool ShouldInstall(string currentVersion, string availableVersion) =>
        CompareVersions(availableVersion, currentVersion) > 0 ||
        (_options.AllowDowngrade && CompareVersions(availableVersion, currentVersion) != 0);

    /// <summary>
    /// Core is read first from its app's own version.json and then from its marker file. Any other
    /// product reads the marker in its configured InstallDir, or in the main InstallDir when it is
    /// not configured.
    /// </summary>
    public string ReadCurrentComponentVersion(UpdateComponent component)
    {
        if (component.Product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            var appVersion = TryReadCoreAppVersion();
            if (!string.IsNullOrWhiteSpace(appVersion))
            {
                return appVersion;
            }

            // WriteInstalledVersion writes the whole package's manifest version into the Core
            // folder's marker, so that marker can hold a number from another scheme. A marker of
            // "2.5.0" against an offered "1.8.0" would compare as newer and block the install, so
            // "0.0.0" is returned instead to let it install.
            var coreMarkerVersion = ReadVersionMarker(_options.CoreInstallDir);
            return LooksLikeRuntimeVersion(coreMarkerVersion) && LooksLikeCoreAppVersion(component.Version)
                ? "0.0.0"
                : coreMarkerVersion;
        }

        var managedComponent = _options.FindComponent(component.Product);
        return managedComponent is null
            ? ReadVersionMarker(_options.InstallDir)
            : ReadVersionMarker(managedComponent.InstallDir);
    }

    /// <summary>
    /// Same rule as ShouldInstall, applied to one component. The version currently installed comes
    /// from ReadCurrentComponentVersion.
    /// </summary>
    public bool ShouldInstallComponent(UpdateComponent component)
    {
        var currentVersion = ReadCurrentComponentVersion(component);
        var comparison = CompareVersions(component.Version, currentVersion);
        return comparison > 0 || (_options.AllowDowngrade && comparison != 0);
    }

    /// <summary>
    /// Installs one full package that may hold engine, core and tray folders, all stamped with the
    /// manifest version. Any exception is rethrown after the services stopped so far are started
    /// again and a failure event is sent. The staging and preserve folders are always removed in
    /// the finally block.
    /// </summary>
    public async Task InstallAsync(string packagePath, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        // Staging and backup names carry the UTC time to the second. The preserve folder uses a
        // GUID, so each run gets its own preserved copies.
        var stagingRoot = Path.Combine(_options.CacheDir, "staging-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);
        // Both start empty so the outer catch can run its recovery even when extraction or
        // validation fails before any service was stopped. In that case
        // TryStartStoppedServicesAsync sees no services and does nothing.
        IReadOnlyList<ComponentUpdate> originalComponents = Array.Empty<ComponentUpdate>();
        IReadOnlyList<string> stoppedServices = Array.Empty<string>();

        try
        {
            ZipFile.ExtractToDirectory(packagePath, stagingRoot);
            var payloadRoot = ResolvePayloadRoot(stagingRoot);
            // Folders in the package carry no version of their own, so each component record is
            // given the manifest version. Telemetry and marker files then report that one number.
            var components = ResolveComponents(payloadRoot)
                .Select(component => component with { Version = manifest.Version })
                .ToArray();
            // Runs before any service is stopped, so a package that lacks an expected executable
            // throws while everything is still running.
            ValidatePayload(components);
            originalComponents = components;

            await SendCycleTelemetryAsync(
                "update_cycle_started",
                "in_progress",
                "service_stop",
                components,
                "Iniciando atualizacao do runtime Garrobex.",
                cancellationToken);

            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            // From here on, components holds only the records whose service stopped, had no
            // service name, or had no installed service. Records with a blocked service are
            // dropped.
            components = stopOutcome.Components;

            // Every component had a blocked service, so nothing is replaced. The event lists the
            // full original set so the deferral shows what was skipped.
            if (components.Length == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            // Components are installed one at a time in list order. If one throws, it has already
            // restored its own backup. Components installed before it keep their new files, and
            // the outer catch only restarts services.
            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, cancellationToken);
            }

            // Markers are written before services start. A start failure below restores the
            // backups, and those backups contain the old marker files.
            WriteInstalledVersion(manifest, components);

            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                // Cleared once every start succeeded, so a later failure in the completion
                // telemetry does not make the outer catch restart services again.
                stoppedServices = Array.Empty<string>();
                await SendCycleTelemetryAsync(
                    "update_cycle_completed",
                    "success",
                    "completed",
                    components,
                    $"Runtime Garrobex atualizado para {manifest.Version}.",
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync(
                    "update_cycle_failed",
                    "error",
                    "service_start",
                    components,
                    "Novo runtime Garrobex nao iniciou. Restaurando backup.",
                    cancellationToken,
                    ex);

                // Each component's backup sits under the backup folder in a subfolder named after
                // the component's Name, the same path InstallComponentPayloadAsync used.
                foreach (var component in components)
                {
                    await RestoreBackupAsync(component, Path.Combine(backupPath, component.Name));
                }

                // The restart uses the original component list, so start ordering still finds each
                // stopped service's StartOrder even for a component that was deferred.
                await TryStartStoppedServicesAsync(
                    stoppedServices,
                    stopOutcome.OriginalComponents,
                    "rollback_service_start",
                    ex,
                    cancellationToken);
                // The rethrow also reaches the outer catch below. That catch calls
                // TryStartStoppedServicesAsync again with the same stoppedServices, which were not
                // cleared on this path.
                throw;
            }
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets recovery and the failure event run even when the cycle
            // failed because the token was cancelled.
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync("update_cycle_failed", "error", "install", null, null, null, "Falha ao instalar pacote completo do runtime Garrobex.", ex, CancellationToken.None);
            throw;
        }
        finally
        {
            // Cleanup failures here are not caught, so an exception from DeleteDirectory replaces
            // whatever the try block produced.
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// A package may wrap its content in an "app" folder. When that folder exists it is the root;
    /// otherwise the extraction folder itself is.
    /// </summary>
    private string ResolvePayloadRoot(string stagingRoot)
    {
        var appRoot = Path.Combine(stagingRoot, "app");
        return Directory.Exists(appRoot) ? appRoot : stagingRoot;
    }

    /// <summary>
    /// Builds one record for each known subfolder found in the payload. Engine stops at 10 and
    /// starts at 20, while Core stops at 20 and starts at 10, so engine stops before Core and Core
    /// starts before engine.
    /// </summary>
    private ComponentUpdate[] ResolveComponents(string payloadRoot)
    {
        var engineRoot = Path.Combine(payloadRoot, "engine");
        var coreRoot = Path.Combine(payloadRoot, "core");
        var trayRoot = Path.Combine(payloadRoot, "tray");
        var components = new List<ComponentUpdate>();

        if (Directory.Exists(engineRoot))
        {
            components.Add(new ComponentUpdate(
                "TalneLor",
                string.Empty,
                "engine",
                engineRoot,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "TalneLor.exe" : "TalneLor",
                new[] { "TalneLor" },
                StopOrder: 10,
                StartOrder: 20));
        }

        if (Directory.Exists(coreRoot))
        {
            components.Add(new ComponentUpdate(
                "Core",
                string.Empty,
                "core",
                coreRoot,
                _options.CoreInstallDir,
                _options.CorePreserveFiles,
                _options.CoreServiceName,
                OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                new[] { "Core.Api" },
                StopOrder: 20,
                StartOrder: 10));
        }

        if (Directory.Exists(trayRoot))
        {
            // A tray folder in the package is ignored unless the tray product is configured in the
            // options. Its install folder, service, executable, process names and order all come
            // from that configuration.
            var trayComponent = _options.FindComponent(OneTrayProduct);
            if (trayComponent is not null)
            {
                components.Add(new ComponentUpdate(
                    trayComponent.Product,
                    string.Empty,
                    "garrobexonetray",
                    trayRoot,
                    trayComponent.InstallDir,
                    trayComponent.PreserveFiles,
                    trayComponent.ServiceName,
                    trayComponent.ExpectedExecutable,
                    trayComponent.ProcessNames,
                    trayComponent.StopOrder,
                    trayComponent.StartOrder));
            }
        }

        // With no recognised subfolder, the whole payload root is treated as the engine. This way
        // a flat package of engine files still installs.
        if (components.Count == 0)
        {
            components.Add(new ComponentUpdate(
                "TalneLor",
                string.Empty,
                "engine",
                payloadRoot,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "TalneLor.exe" : "TalneLor",
                new[] { "TalneLor" },
                StopOrder: 10,
                StartOrder: 20));
        }

        return components.ToArray();
    }

    /// <summary>
    /// Installs separately downloaded component packages. Each package is extracted into its own
    /// folder, and each component keeps its own version rather than the manifest's. Stop, install,
    /// start and rollback follow the same path as InstallAsync. An empty package list returns
    /// before any folder is created.
    /// </summary>
    public async Task InstallComponentsAsync(IReadOnlyList<ComponentPackage> packages, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (packages.Count == 0)
        {
            return;
        }

        var stagingRoot = Path.Combine(_options.CacheDir, "components-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var backupPath = Path.Combine(_options.BackupDir, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        var preservePath = Path.Combine(_options.CacheDir, "preserve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(_options.BackupDir);
        Directory.CreateDirectory(preservePath);
        IReadOnlyList<ComponentUpdate> originalComponents = Array.Empty<ComponentUpdate>();
        IReadOnlyList<string> stoppedServices = Array.Empty<string>();

        try
        {
            var components = new List<ComponentUpdate>();
            foreach (var package in packages)
            {
                // The product name is made filesystem-safe so each package gets a separate
                // extraction folder. Two products that map to the same segment would share one
                // folder.
                var extractPath = Path.Combine(stagingRoot, SafeFileSegment(package.Component.Product));
                Directory.CreateDirectory(extractPath);
                ZipFile.ExtractToDirectory(package.PackagePath, extractPath);
                var payloadDir = ResolveComponentPayloadDir(extractPath, package.Component);
                components.Add(BuildComponentUpdate(package.Component, payloadDir));
            }

            ValidatePayload(components);
            originalComponents = components.ToArray();

            await SendCycleTelemetryAsync(
                "update_cycle_started",
                "in_progress",
                "service_stop",
                components,
                "Iniciando atualizacao dos componentes Garrobex.",
                cancellationToken);

            var stopOutcome = await StopServicesAsync(components, cancellationToken);
            stoppedServices = stopOutcome.StoppedServices;
            components = stopOutcome.Components.ToList();

            if (components.Count == 0)
            {
                await SendCycleTelemetryAsync(
                    "update_cycle_deferred",
                    "warning",
                    "service_stop",
                    stopOutcome.OriginalComponents,
                    "Nenhum componente Garrobex ficou apto para atualizacao neste ciclo.",
                    cancellationToken);
                return;
            }

            foreach (var component in components)
            {
                await InstallComponentPayloadAsync(component, preservePath, backupPath, cancellationToken);
            }

            // Each component's marker gets that component's own version, and all of them get the
            // same manifest JSON.
            WriteInstalledComponentVersions(components, manifest);

            try
            {
                await StartServicesAsync(stoppedServices, components, cancellationToken);
                stoppedServices = Array.Empty<string>();
                await SendCycleTelemetryAsync(
                    "update_cycle_completed",
                    "success",
                    "completed",
                    components,
                    "Componentes Garrobex atualizados.",
                    cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError("Novo runtime Garrobex nao iniciou. Restaurando backup {BackupPath}.", backupPath);
                await SendCycleTelemetryAsync(
                    "update_cycle_failed",
                    "error",
                    "service_start",
                    components,
                    "Novo runtime Garrobex nao iniciou. Restaurando backup.",
                    cancellationToken,
                    ex);

                foreach (var component in components)
                {
                    await RestoreBackupAsync(component, Path.Combine(backupPath, component.Name));
                }

                await TryStartStoppedServicesAsync(
                    stoppedServices,
                    stopOutcome.OriginalComponents,
                    "rollback_service_start",
                    ex,
                    cancellationToken);
                throw;
            }
        }
        catch (Exception ex)
        {
            await TryStartStoppedServicesAsync(stoppedServices, originalComponents, "install_recovery", ex, CancellationToken.None);
            await _telemetry.SendAsync("update_cycle_failed", "error", "install", null, null, null, "Falha ao instalar componentes Garrobex.", ex, CancellationToken.None);
            throw;
        }
        finally
        {
            DeleteDirectory(stagingRoot);
            DeleteDirectory(preservePath);
        }
    }

    /// <summary>
    /// Picks the folder inside an extracted package that holds the component's files. It tries the
    /// ComponentName subfolder first, e.g. "core" for product Core, then the configured
    /// PayloadSubdirectory, and finally the payload root itself.
    /// </summary>
    private string ResolveComponentPayloadDir(string stagingRoot, UpdateComponent component)
    {
        var root = ResolvePayloadRoot(stagingRoot);
        var preferred = Path.Combine(root, ComponentName(component.Product));
        if (Directory.Exists(preferred))
        {
            return preferred;
        }

        var managedComponent = _options.FindComponent(component.Product);
        if (!string.IsNullOrWhiteSpace(managedComponent?.PayloadSubdirectory))
        {
            var payloadSubdirectory = Path.Combine(root, managedComponent.PayloadSubdirectory);
            if (Directory.Exists(payloadSubdirectory))
            {
                return payloadSubdirectory;
            }
        }

        return root;
    }

    /// <summary>
    /// Core and engine use fixed definitions built from the top-level options, with the same stop
    /// and start orders as ResolveComponents. Any other product must be configured, and its record
    /// is built from that configuration.
    /// </summary>
    private ComponentUpdate BuildComponentUpdate(UpdateComponent component, string payloadDir)
    {
        return ComponentName(component.Product) switch
        {
            "core" => new ComponentUpdate(
                "Core",
                component.Version,
                "core",
                payloadDir,
                _options.CoreInstallDir,
                _options.CorePreserveFiles,
                _options.CoreServiceName,
                OperatingSystem.IsWindows() ? "Core.Api.exe" : "Core.Api",
                new[] { "Core.Api" },
                20,
                10),
            "engine" => new ComponentUpdate(
                "TalneLor",
                component.Version,
                "engine",
                payloadDir,
                _options.InstallDir,
                _options.PreserveFiles,
                _options.ServiceName,
                OperatingSystem.IsWindows() ? "TalneLor.exe" : "TalneLor",
                new[] { "TalneLor" },
                10,
                20),
            _ => BuildManagedComponentUpdate(component, ComponentName(component.Product), payloadDir)
        };
    }

    /// <summary>
    /// Throws when the product is not configured or has a blank InstallDir. Without an InstallDir,
    /// replacing files and writing markers would have no target folder.
    /// </summary>
    private ComponentUpdate BuildManagedComponentUpdate(
        UpdateComponent component,
        string componentName,
        string payloadDir)
    {
        var managedComponent = _options.FindComponent(component.Product) ??
            throw new InvalidOperationException($"Componente nao configurado no updater: {component.Product}.");
        if (string.IsNullOrWhiteSpace(managedComponent.InstallDir))
        {
            throw new InvalidOperationException($"Componente {component.Product} sem InstallDir configurado no updater.");
        }

        return new ComponentUpdate(
            managedComponent.Product,
            component.Version,
            componentName,
            payloadDir,
            managedComponent.InstallDir,
            managedComponent.PreserveFiles,
            managedComponent.ServiceName,
            managedComponent.ExpectedExecutable,
            managedComponent.ProcessNames,
            managedComponent.StopOrder,
            managedComponent.StartOrder);
    }

    /// <summary>
    /// Checks that each component's executable exists directly in its payload folder. A blank
    /// ExpectedExecutable falls back to the product name, with ".exe" added on Windows. The first
    /// missing file throws, which stops the whole cycle.
    /// </summary>
    private static void ValidatePayload(IReadOnlyList<ComponentUpdate> components)
    {
        foreach (var component in components)
        {
            var expectedExecutable = string.IsNullOrWhiteSpace(component.ExpectedExecutable)
                ? OperatingSystem.IsWindows() ? component.Product + ".exe" : component.Product
                : component.ExpectedExecutable;
            var candidate = Path.Combine(component.PayloadDir, expectedExecutable);
            if (!File.Exists(candidate))
            {
                throw new InvalidOperationException($"Pacote invalido: {expectedExecutable} nao encontrado em {component.PayloadDir}.");
            }
        }
    }

    /// <summary>
    /// Service names sorted by each component's StopOrder, with blanks removed and case-insensitive
    /// duplicates kept only once. For two components that share a service, the lower StopOrder
    /// decides its position.
    /// </summary>
    private string[] StopOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StopOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Same as StopOrder but sorted by StartOrder, so the service that must run first comes first.
    /// </summary>
    private string[] StartOrder(IReadOnlyList<ComponentUpdate> components)
    {
        return components
            .OrderBy(component => component.StartOrder)
            .Select(ServiceNameFor)
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Stops services in StopOrder and reports which components may be updated. A service that does
    /// not exist is skipped and its component stays eligible. A service that fails to stop, even
    /// after a forced retry, is blocked, and every component using it is excluded.
    /// </summary>
    private async Task<ServiceStopOutcome> StopServicesAsync(IReadOnlyList<ComponentUpdate> components, CancellationToken cancellationToken)
    {
        var services = StopOrder(components);
        var stoppedServices = new List<string>();
        var blockedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var service in services)
        {
            var component = ComponentForService(components, service);
            // A service that is not yet installed is not added to the stopped list, so recovery
            // will not try to start it. Its component still installs, and post-install may
            // register the service.
            if (!await _serviceControl.ExistsAsync(service, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; parada ignorada no ciclo de update.", service);
                await _telemetry.SendAsync(
                    "service_stop_skipped",
                    "success",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} ainda nao existe; nada para parar neste ciclo.",
                    null,
                    cancellationToken);
                continue;
            }

            await _telemetry.SendAsync(
                "service_stop_started",
                "in_progress",
                "service_stop",
                service,
                component?.Product,
                component?.Version,
                $"Parando servico {service} para atualizar {component?.Product ?? "runtime Garrobex"}.",
                null,
                cancellationToken);
            try
            {
                await _serviceControl.StopAsync(service, cancellationToken);
                stoppedServices.Add(service);
                await _telemetry.SendAsync(
                    "service_stop_completed",
                    "success",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} parado.",
                    null,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // On Windows, the processes running from the component's folder are killed and the
                // stop is retried once. Cancellation is rethrown above and never reaches this
                // point.
                if (await TryForceStopServiceAsync(service, component, ex, cancellationToken))
                {
                    stoppedServices.Add(service);
                    await _telemetry.SendAsync(
                        "service_stop_completed",
                        "success",
                        "service_stop",
                        service,
                        component?.Product,
                        component?.Version,
                        $"Servico {service} parado apos encerrar processo residual.",
                        null,
                        cancellationToken);
                    continue;
                }

                // Failure telemetry uses CancellationToken.None so the event is still sent during
                // shutdown.
                blockedServices.Add(service);
                _logger.LogWarning(ex, "Servico {ServiceName} nao parou; componente {Product} sera ignorado neste ciclo.", service, component?.Product);
                await _telemetry.SendAsync(
                    "service_stop_failed",
                    "warning",
                    "service_stop",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} nao parou; {component?.Product ?? "componente"} sera tentado novamente em outro ciclo.",
                    ex,
                    CancellationToken.None);
            }
        }

        // A component is kept when it has no service name or when its service is not blocked. Its
        // service may have stopped, or it may not exist at all.
        return new ServiceStopOutcome(
            components.ToArray(),
            components
                .Where(component => string.IsNullOrWhiteSpace(ServiceNameFor(component)) || !blockedServices.Contains(ServiceNameFor(component)))
                .ToArray(),
            stoppedServices.ToArray());
    }

    /// <summary>
    /// Returns false without trying when not on Windows or when the service matches no component,
    /// since it then has no install folder to clear. Otherwise it kills the component's processes
    /// and calls StopAsync again. Cancellation propagates, and any other retry error returns false.
    /// </summary>
    private async Task<bool> TryForceStopServiceAsync(
        string service,
        ComponentUpdate? component,
        Exception stopException,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || component is null)
        {
            return false;
        }

        _logger.LogWarning(
            stopException,
            "Servico {ServiceName} nao parou no prazo. Tentando encerrar processo residual de {Product}.",
            service,
            component.Product);
        await _telemetry.SendAsync(
            "service_stop_forced",
            "warning",
            "service_stop",
            service,
            component.Product,
            component.Version,
            $"Servico {service} nao parou no prazo. Encerrando processo residual de {component.Product}.",
            stopException,
            CancellationToken.None);

        TerminateProcessesUsingInstallDir(component);

        try
        {
            await _serviceControl.StopAsync(service, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception retryEx)
        {
            _logger.LogWarning(
                retryEx,
                "Servico {ServiceName} continuou ativo apos tentativa de encerramento forcado de {Product}.",
                service,
                component.Product);
            return false;
        }
    }

    /// <summary>
    /// Starts the union of the services stopped earlier and the services of the installed
    /// components. A service with no matching component sorts as 50. For example, Core (10), engine
    /// (20) and an unmatched service (50) start in that order. The first StartAsync that throws
    /// stops the loop and propagates.
    /// </summary>
    private async Task StartServicesAsync(IReadOnlyList<string> servicesToStart, IReadOnlyList<ComponentUpdate> components, CancellationToken cancellationToken)
    {
        var services = servicesToStart
            .Concat(StartOrder(components))
            .Where(service => !string.IsNullOrWhiteSpace(service))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(service => ComponentForService(components, service)?.StartOrder ?? 50)
            .ToArray();

        foreach (var service in services)
        {
            var component = ComponentForService(components, service);
            if (!await _serviceControl.ExistsAsync(service, cancellationToken))
            {
                _logger.LogInformation("Servico {ServiceName} ainda nao existe; inicio ignorado no ciclo de update.", service);
                await _telemetry.SendAsync(
                    "service_start_skipped",
                    "success",
                    "service_start",
                    service,
                    component?.Product,
                    component?.Version,
                    $"Servico {service} ainda nao existe; nada para iniciar neste ciclo.",
                    null,
                    cancellationToken);
                continue;
            }

            await _telemetry.SendAsync(
                "service_start_started",
                "in_progress",
                "service_start",
                service,
                component?.Product,
                component?.Version,
                $"Iniciando servico {service}.",
                null,
                cancellationToken);
            await _serviceControl.StartAsync(service, cancellationToken);
            await _telemetry.SendAsync(
                "service_start_completed",
                "success",
                "service_start",
                service,
                component?.Product,
                component?.Version,
                $"Servico {service} iniciado.",
                null,
                cancellationToken);
        }
    }

    /// <summary>
    /// Restarts services after a failure without letting a second error hide the first. A start
    /// error is logged and sent together with the original cause. Cancellation is not caught.
    /// </summary>
    private async Task TryStartStoppedServicesAsync(
        IReadOnlyList<string> stoppedServices,
        IReadOnlyList<ComponentUpdate> components,
        string phase,
        Exception cause,
        CancellationToken cancellationToken)
    {
        if (stoppedServices.Count == 0)
        {
            return;
        }

        try
        {
            await StartServicesAsync(stoppedServices, components, cancellationToken);
        }
        catch (Exception startEx) when (startEx is not OperationCanceledException)
        {
            _logger.LogError(startEx, "Falha ao recuperar servicos Garrobex parados apos erro em {Phase}.", phase);
            await _telemetry.SendAsync(
                "service_recovery_failed",
                "error",
                phase,
                null,
                null,
                null,
                "Falha ao religar servicos Garrobex apos erro no updater.",
                new AggregateException(cause, startEx),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs the per-component steps and, on failure, sends an event and rethrows. The preserve and
    /// backup subfolders are both named after the component's Name.
    /// </summary>
    private async Task InstallComponentPayloadAsync(
        ComponentUpdate component,
        string preserveRoot,
        string backupRoot,
        CancellationToken cancellationToken)
    {
        var replacing = false;
        try
        {
            await _telemetry.SendAsync(
                "component_update_started",
                "in_progress",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"Comecando update de {component.Product} {component.Version}.",
                null,
                cancellationToken);

            // Order matters: local files are copied aside and the install is backed up before
            // anything is deleted. Processes are then killed so their files can be removed, and
            // the preserved files go back over the new payload before post-install runs.
            PreserveLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            BackupCurrentInstall(component, Path.Combine(backupRoot, component.Name));
            TerminateProcessesUsingInstallDir(component);
            // Set just before the install folder is changed. A failure while preserving, backing
            // up or killing leaves the old files in place, so there is nothing to restore.
            replacing = true;
            await ReplaceInstallFilesAsync(component, cancellationToken);
            RestoreLocalFiles(component, Path.Combine(preserveRoot, component.Name));
            await ApplyPostInstallActionsAsync(component, cancellationToken);
            await _telemetry.SendAsync(
                "component_update_completed",
                "success",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"{component.Product} {component.Version} atualizado.",
                null,
                cancellationToken);
        }
        catch (Exception ex)
        {
            await _telemetry.SendAsync(
                "component_update_failed",
                "error",
                "replace_files",
                ServiceNameFor(component),
                component.Product,
                component.Version,
                $"Falha ao atualizar {component.Product} {component.Version}.",
                ex,
                CancellationToken.None);
            // Once its files were being replaced, the component gets its backup back, so its
            // service is restarted on the old install rather than a half-replaced one.
            if (replacing)
            {
                await RestoreBackupAsync(component, Path.Combine(backupRoot, component.Name));
            }

            throw;
        }
    }

    /// <summary>
    /// Makes sure the component's service is registered against its installed executable. For the
    /// tray product on Windows, it also checks the executable, registers it to run at startup, and
    /// tries to launch it. A missing tray executable throws, which rolls the component back.
    /// </summary>
    private async Task ApplyPostInstallActionsAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(component.ServiceName))
        {
            // With no ExpectedExecutable set, the same fallback as ValidatePayload.
            var executablePath = Path.Combine(component.InstallDir, string.IsNullOrWhiteSpace(component.ExpectedExecutable)
                ? OperatingSystem.IsWindows() ? component.Product + ".exe" : component.Product
                : component.ExpectedExecutable);
            await _serviceControl.EnsureInstalledAsync(component.ServiceName, executablePath, component.Product, cancellationToken);
        }

        if (!component.Product.Equals(OneTrayProduct, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The tray executable name is fixed here, independent of the configured
        // ExpectedExecutable.
        var trayExe = Path.Combine(component.InstallDir, "GarrobexOneTray.exe");
        if (!File.Exists(trayExe))
        {
            throw new InvalidOperationException($"GarrobexOneTray atualizado, mas executavel nao encontrado em {trayExe}.");
        }

        RegisterOneTrayStartup(trayExe);
        await _telemetry.SendAsync(
            "component_post_install_completed",
            "success",
            "startup_registration",
            null,
            component.Product,
            component.Version,
            "Garrobex One bandeja registrado para iniciar com o Windows.",
            null,
            cancellationToken);

        TryStartOneTrayInteractive(component, trayExe);
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterOneTrayStartup(string trayExe)
    {
        using var runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true) ??
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        runKey.SetValue(OneTrayRunValueName, QuotePath(trayExe), RegistryValueKind.String);
    }

    /// <summary>
    /// Launches the tray only from an interactive session and only when no process of that name
    /// already runs from its install folder. A launch failure is logged at debug level and does not
    /// fail the update.
    /// </summary>
    private void TryStartOneTrayInteractive(ComponentUpdate component, string trayExe)
    {
        if (!Environment.UserInteractive || IsProcessRunningFromPath(component.InstallDir, "GarrobexOneTray"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(trayExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = component.InstallDir
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Nao foi possivel iniciar GarrobexOneTray em sessao interativa.");
        }
    }

    /// <summary>
    /// Sends one event for a whole cycle, with the product names comma-joined. Blank versions are
    /// dropped, so records from ResolveComponents before their version is assigned contribute no
    /// version.
    /// </summary>
    private async Task SendCycleTelemetryAsync(
        string eventType,
        string status,
        string phase,
        IReadOnlyList<ComponentUpdate> components,
        string message,
        CancellationToken cancellationToken,
        Exception? exception = null)
    {
        await _telemetry.SendAsync(
            eventType,
            status,
            phase,
            null,
            string.Join(", ", components.Select(component => component.Product)),
            string.Join(", ", components.Select(component => component.Version).Where(version => !string.IsNullOrWhiteSpace(version))),
            message,
            exception,
            cancellationToken);
    }

    private string ServiceNameFor(ComponentUpdate component) => component.ServiceName;

    /// <summary>
    /// First component whose service name matches, ignoring case, or null when none does. For
    /// shared service names, list order decides.
    /// </summary>
    private ComponentUpdate? ComponentForService(IReadOnlyList<ComponentUpdate> components, string serviceName) =>
        components.FirstOrDefault(component => serviceName.Equals(ServiceNameFor(component), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies each listed file that exists into the preserve folder, keeping its relative path,
    /// e.g. "conf/app.json" goes to preserve/engine/conf/app.json. Listed files that are missing
    /// are skipped.
    /// </summary>
    private void PreserveLocalFiles(ComponentUpdate component, string preservePath)
    {
        foreach (var relativePath in component.PreserveFiles)
        {
            var source = Path.Combine(component.InstallDir, relativePath);
            if (!File.Exists(source))
            {
                continue;
            }

            var target = Path.Combine(preservePath, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// Copies everything kept by PreserveLocalFiles back over the new install, so local files win
    /// over payload files of the same path.
    /// </summary>
    private void RestoreLocalFiles(ComponentUpdate component, string preservePath)
    {
        if (!Directory.Exists(preservePath))
        {
            return;
        }

        foreach (var source in Directory.EnumerateFiles(preservePath, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(preservePath, source);
            var target = Path.Combine(component.InstallDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>
    /// A component with no install folder yet gets no backup. RestoreBackupAsync then finds nothing
    /// and leaves the folder as it is.
    /// </summary>
    private static void BackupCurrentInstall(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(component.InstallDir))
        {
            return;
        }

        CopyDirectory(component.InstallDir, backupPath, overwrite: true);
    }

    /// <summary>
    /// Clears the install folder and copies the payload in. Deletion compares PreserveFiles only
    /// with top-level entry names, so a nested entry such as "conf/app.json" does not keep its
    /// folder. That file comes back through RestoreLocalFiles.
    /// </summary>
    private async Task ReplaceInstallFilesAsync(ComponentUpdate component, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(component.InstallDir);
        foreach (var entry in Directory.EnumerateFileSystemEntries(component.InstallDir))
        {
            var name = Path.GetFileName(entry);
            if (component.PreserveFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Between delete retries, processes running from the install folder are killed again,
            // in case a service or child process reopened the files.
            await DeleteFileSystemEntryWithRetryAsync(entry, () => TerminateProcessesUsingInstallDir(component), cancellationToken);
        }

        // The copy skips paths listed in PreserveFiles, so a payload file never replaces a
        // preserved top-level entry that was left in place.
        CopyDirectory(component.PayloadDir, component.InstallDir, overwrite: true, skipRelativeFiles: component.PreserveFiles);
    }

    /// <summary>
    /// Windows only. It kills every process whose executable lies under the component's install
    /// folder. Named processes are checked first, using ProcessNames or else the ExpectedExecutable
    /// name without extension. Then all processes are scanned, so differently named executables in
    /// the folder are caught too.
    /// </summary>
    private void TerminateProcessesUsingInstallDir(ComponentUpdate component)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var names = component.ProcessNames.Length == 0
            ? new[] { Path.GetFileNameWithoutExtension(component.ExpectedExecutable) }
            : component.ProcessNames;

        var processIds = new HashSet<int>();
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                TryTerminateProcessUsingInstallDir(process, component, processIds, name);
            }
        }

        foreach (var process in Process.GetProcesses())
        {
            TryTerminateProcessUsingInstallDir(process, component, processIds, process.ProcessName);
        }
    }

    /// <summary>
    /// Takes ownership of the Process and disposes it. Reading MainModule can throw for protected
    /// or exited processes, and any such error is logged at debug level and skipped.
    /// </summary>
    private void TryTerminateProcessUsingInstallDir(
        Process process,
        ComponentUpdate component,
        ISet<int> visitedProcessIds,
        string processName)
    {
        using (process)
        {
            try
            {
                // The ID set keeps a process found in both scans from being checked and killed
                // twice.
                if (!visitedProcessIds.Add(process.Id))
                {
                    return;
                }

                var path = process.MainModule?.FileName;

                if (string.IsNullOrWhiteSpace(path) || !IsUnderDirectory(path, component.InstallDir))
                {
                    return;
                }

                _logger.LogWarning("Encerrando processo residual {ProcessName} ({ProcessId}) em {Path}.", process.ProcessName, process.Id, path);
                // Kills the whole tree so child processes holding files are ended too. It then
                // waits up to 10 seconds, and a timeout is not treated as an error.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10000);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Nao foi possivel encerrar processo residual {ProcessName}.", processName);
            }
        }
    }

    /// <summary>
    /// True when any process with this name runs from under the directory. Processes whose path
    /// cannot be read are ignored.
    /// </summary>
    private static bool IsProcessRunningFromPath(string directory, string processName)
    {
        if (!Directory.Exists(directory))
        {
            return false;
        }

        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(path) && IsUnderDirectory(path, directory))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Quoting keeps an executable path with spaces as a single command in the Run key.
    /// </summary>
    private static string QuotePath(string path) => "\"" + path + "\"";

    /// <summary>
    /// Deletes a file or directory with up to 12 attempts. Only IOException and
    /// UnauthorizedAccessException are retried; any other exception, or a failure on the 12th
    /// attempt, propagates. An entry that no longer exists counts as deleted.
    /// </summary>
    private static async Task DeleteFileSystemEntryWithRetryAsync(string entry, Action beforeRetry, CancellationToken cancellationToken)
    {
        const int attempts = 12;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                PrepareFileSystemEntryForDelete(entry);
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else if (File.Exists(entry))
                {
                    File.Delete(entry);
                }
                return;
            }
            catch (Exception ex) when (IsRetriableFileSystemException(ex) && attempt < attempts)
            {
                PrepareFileSystemEntryForDelete(entry);
                beforeRetry();
                // Waits 1 second after attempts 1 to 3 and 2 seconds after attempts 4 to 11, about
                // 19 seconds in all before the last try.
                await Task.Delay(TimeSpan.FromSeconds(attempt <= 3 ? 1 : 2), cancellationToken);
            }
        }
    }

    /// <summary>
    /// On Windows, clears blocking attributes on the entry and, for a directory, on everything
    /// under it.
    /// </summary>
    private static void PrepareFileSystemEntryForDelete(string entry)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            if (File.Exists(entry))
            {
                ClearDeleteBlockingAttributes(entry);
                return;
            }

            if (!Directory.Exists(entry))
            {
                return;
            }

            ClearDeleteBlockingAttributes(entry);
            foreach (var child in Directory.EnumerateFileSystemEntries(entry, "*", SearchOption.AllDirectories))
            {
                ClearDeleteBlockingAttributes(child);
            }
        }
        catch
        {
            // Best effort: the retry loop will retry the actual delete failure.
        }
    }

    /// <summary>
    /// Removes ReadOnly, Hidden and System and leaves other flags unchanged. A read-only file
    /// cannot be deleted on Windows. It writes only when a flag was actually set.
    /// </summary>
    private static void ClearDeleteBlockingAttributes(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            var allowedAttributes = attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System;
            if (allowedAttributes != attributes)
            {
                File.SetAttributes(path, allowedAttributes);
            }
        }
        catch
        {
            // Best effort only; caller will retry or surface the file lock.
        }
    }

    private static bool IsRetriableFileSystemException(Exception ex) =>
        ex is IOException || ex is UnauthorizedAccessException;

    /// <summary>
    /// A separator is added to the directory before the prefix check, so "C:\App2\x.exe" is not
    /// taken to be under "C:\App". Case is ignored on Windows only.
    /// </summary>
    private static bool IsUnderDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullDirectory, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Puts a component back from its backup subfolder. With no backup it returns without touching
    /// the install folder.
    /// </summary>
    private async Task RestoreBackupAsync(ComponentUpdate component, string backupPath)
    {
        if (!Directory.Exists(backupPath))
        {
            return;
        }

        if (Directory.Exists(component.InstallDir))
        {
            // The install folder is wiped before copying the backup back, so files added by the
            // failed update do not survive the rollback. A service already started from it holds
            // its files, so they are freed as when the files were replaced.
            await DeleteFileSystemEntryWithRetryAsync(component.InstallDir, () => TerminateProcessesUsingInstallDir(component), CancellationToken.None);
        }

        CopyDirectory(backupPath, component.InstallDir, overwrite: true);
    }

    /// <summary>
    /// Writes the package version and the manifest JSON for a full-package install into the main
    /// install folder and into the Core folder.
    /// </summary>
    private void WriteInstalledVersion(UpdateManifest manifest, IReadOnlyList<ComponentUpdate> components)
    {
        // Only a folder that a component of this cycle was installed into gets the markers; a
        // component deferred or missing from the package keeps its version for a later cycle.
        var installedDirs = components.Select(component => component.InstallDir).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (installedDirs.Contains(_options.InstallDir))
        {
            Directory.CreateDirectory(_options.InstallDir);
            File.WriteAllText(Path.Combine(_options.InstallDir, _options.CurrentVersionFile), manifest.Version);
            File.WriteAllText(Path.Combine(_options.InstallDir, "last-update-manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }

        // When Core shares the main install folder, the markers were already written above.
        if (installedDirs.Contains(_options.CoreInstallDir) && !string.Equals(_options.CoreInstallDir, _options.InstallDir, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(_options.CoreInstallDir);
            File.WriteAllText(Path.Combine(_options.CoreInstallDir, _options.CurrentVersionFile), manifest.Version);
            File.WriteAllText(Path.Combine(_options.CoreInstallDir, "last-update-manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private void WriteInstalledComponentVersions(IReadOnlyList<ComponentUpdate> components, UpdateManifest manifest)
    {
        foreach (var component in components)
        {
            Directory.CreateDirectory(component.InstallDir);
            File.WriteAllText(Path.Combine(component.InstallDir, _options.CurrentVersionFile), component.Version);
            File.WriteAllText(Path.Combine(component.InstallDir, "last-update-manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Marker contents are trimmed. A missing marker reads as "0.0.0".
    /// </summary>
    private string ReadVersionMarker(string installDir)
    {
        var path = Path.Combine(installDir, _options.CurrentVersionFile);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "0.0.0";
    }

    /// <summary>
    /// Reads "version" from Core's wwwroot/version.json and adds "+build_number" when present, e.g.
    /// {"version":"1.8.0","build_number":"112"} gives "1.8.0+112". It returns null when the file,
    /// the field or its value is missing, or when the JSON is malformed. A non-string "version"
    /// throws InvalidOperationException, which is not caught here.
    /// </summary>
    private string? TryReadCoreAppVersion()
    {
        var versionFile = Path.Combine(_options.CoreInstallDir, "wwwroot", "version.json");
        if (!File.Exists(versionFile))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(versionFile));
            if (!document.RootElement.TryGetProperty("version", out var versionElement))
            {
                return null;
            }

            var version = versionElement.GetString();
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            if (document.RootElement.TryGetProperty("build_number", out var buildElement))
            {
                var build = buildElement.GetString();
                if (!string.IsNullOrWhiteSpace(build))
                {
                    return $"{version}+{build}";
                }
            }

            return version;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Nao foi possivel ler a versao atual do CORE em {Path}.", versionFile);
            return null;
        }
    }

    /// <summary>
    /// Recreates the folder tree first, so empty source folders also exist in the target, then
    /// copies the files. Skipped paths are relative to sourceDir and compare case-insensitively on
    /// Windows only.
    /// </summary>
    private static void CopyDirectory(
        string sourceDir,
        string targetDir,
        bool overwrite,
        IEnumerable<string>? skipRelativeFiles = null)
    {
        var skipped = new HashSet<string>(
            skipRelativeFiles ?? Array.Empty<string>(),
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (var directory in Directory.EnumerateDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var targetDirectory = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, directory));
            Directory.CreateDirectory(targetDirectory);
        }

        foreach (var source in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, source);
            if (skipped.Contains(relativePath))
            {
                continue;
            }

            var target = Path.Combine(targetDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite);
        }
    }

    /// <summary>
    /// No retry here. A locked file makes this throw.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Compares numerically when both sides parse, and otherwise falls back to an ordinal
    /// case-insensitive string compare. For example, "1.10" beats "1.9" numerically, but "abc"
    /// against "1.0" compares as text.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        if (TryParseComparableVersion(left, out var parsedLeft) && TryParseComparableVersion(right, out var parsedRight))
        {
            return parsedLeft.CompareTo(parsedRight);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseComparableVersion(string version, out Version parsed)
    {
        var coreVersion = version.Split('-', '+')[0];
        var parts = coreVersion.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Pads to three parts so that the build number appended below lands in the fourth slot; a
        // version that has its own fourth part keeps it and takes no build number.
        while (parts.Count < 3)
        {
            parts.Add("0");
        }

        // Takes the text after the first '+' up to any '-' or '.'. A non-numeric build such as
        // "+abc" becomes 0.
        var buildText = version.Contains('+', StringComparison.Ordinal)
            ? version[(version.IndexOf('+') + 1)..].Split('-', '.')[0]
            : "0";
        if (parts.Count < 4)
        {
            parts.Add(int.TryParse(buildText, out var build) ? build.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
        }

        return Version.TryParse(string.Join('.', parts), out parsed!);
    }

    /// <summary>
    /// Only the leading "2." is checked. ReadCurrentComponentVersion uses this with
    /// LooksLikeCoreAppVersion to tell the two numbering schemes apart.
    /// </summary>
    private static bool LooksLikeRuntimeVersion(string version) => version.StartsWith("2.", StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeCoreAppVersion(string version) => version.StartsWith("1.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps Core to "core" and the engine product to "engine". Any other product is trimmed and
    /// lowercased, e.g. " OneTray " gives "onetray". The result is used as a payload subfolder name
    /// and as the component's Name.
    /// </summary>
    private static string ComponentName(string product)
    {
        if (product.Equals("Core", StringComparison.OrdinalIgnoreCase))
        {
            return "core";
        }

        if (product.Equals("TalneLor", StringComparison.OrdinalIgnoreCase))
        {
            return "engine";
        }

        return product.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Replaces invalid filename characters and whitespace with '-' after trimming, e.g. " One Tray
    /// " gives "One-Tray".
    /// </summary>
    private static string SafeFileSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value.Trim().Select(character => invalidChars.Contains(character) || char.IsWhiteSpace(character) ? '-' : character).ToArray());
    }

    /// <summary>
    /// One component's update in a cycle. Name is the folder name used under the preserve and
    /// backup roots. PayloadDir is where the new files are and InstallDir is where they go. A lower
    /// StopOrder stops first, and a lower StartOrder starts first.
    /// </summary>
    private sealed record ComponentUpdate(
        string Product,
        string Version,
        string Name,
        string PayloadDir,
        string InstallDir,
        string[] PreserveFiles,
        string ServiceName,
        string ExpectedExecutable,
        string[] ProcessNames,
        int StopOrder,
        int StartOrder);

    /// <summary>
    /// OriginalComponents is every component given to the stop step. Components is the subset still
    /// eligible for install, and StoppedServices is the list of services actually stopped, for
    /// later restart.
    /// </summary>
    private sealed record ServiceStopOutcome(
        IReadOnlyList<ComponentUpdate> OriginalComponents,
        ComponentUpdate[] Components,
        string[] StoppedServices);

    /// <summary>
    /// A downloaded zip for one component. PackagePath is extracted into a staging folder named
    /// after the component's product.
    /// </summary>
    public sealed record ComponentPackage(UpdateComponent Component, string PackagePath);
}
