/*
 * Holds the engine settings as mutable properties with defaults. Nested option classes group the
 * settings for the Gestores database, the remote engine, the local core service, updater
 * maintenance and diagnostics. Intervals are in minutes unless the name says Seconds.
 * ConsoleTelemetry reads several of these settings directly when it prints the startup banner.
 */
namespace TalneLor.Runtime;

public sealed class EngineOptions
{
    public string OneBackendUrl { get; set; } = "https://one.vendor.example";
    public string ActivationToken { get; set; } = string.Empty;
    /// <summary>
    /// InstanceIdentity joins this name to the content root with Path.Combine. A rooted path
    /// therefore replaces the content root instead of being nested under it.
    /// </summary>
    public string InstanceIdFile { get; set; } = "instance.id";
    /// <summary>
    /// This value and SyncPricesIntervalMinutes are printed in the startup banner as the cycle and
    /// price intervals.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;
    public int SyncPricesIntervalMinutes { get; set; } = 1;
    public int BatchSize { get; set; } = 1000;
    public int SyncDownFullIntervalMinutes { get; set; } = 5;
    public int SyncUpMaxRoundsPerCycle { get; set; } = 2;
    public bool AppHubInventoryImmediateEnabled { get; set; } = true;
    public int AppHubInventoryImmediateIntervalSeconds { get; set; } = 2;
    public bool RunOnce { get; set; }
    public bool SyncDownEnabled { get; set; } = true;
    public bool SyncUpEnabled { get; set; } = true;
    /// <summary>
    /// The nested objects start non-null. ConsoleTelemetry dereferences Gestores and RemoteEngine
    /// without null checks, so they must not be assigned null.
    /// </summary>
    public GestoresOptions Gestores { get; set; } = new();
    public RemoteEngineOptions RemoteEngine { get; set; } = new();
    public CoreLocalOptions CoreLocal { get; set; } = new();
    public UpdaterMaintenanceOptions UpdaterMaintenance { get; set; } = new();
    public DiagnosticsOptions Diagnostics { get; set; } = new();
}

public sealed class GestoresOptions
{
    public string ConnectionXmlPath { get; set; } = string.Empty;
    public string CredentialStorePath { get; set; } = string.Empty;
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// This port, along with Host and Database, appears in the startup banner as
    /// host:port/database.
    /// </summary>
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "gestores";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool ResetCredentials { get; set; }
}

public sealed class RemoteEngineOptions
{
    /// <summary>
    /// When this is left empty and the activation state has no URL either, the banner prints that
    /// the remote engine is not configured.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string ApiVersion { get; set; } = "v1";
    public string ApiKey { get; set; } = string.Empty;
    public bool AllowPrivateUrl { get; set; }
}

public sealed class CoreLocalOptions
{
    /// <summary>
    /// The default points at plain http on the local machine.
    /// </summary>
    public string Url { get; set; } = "http://localhost:5158";
    public string ServiceName { get; set; } = "GarrobexCore";
    public int TimeoutSeconds { get; set; } = 120;
    public int CommandPollIntervalSeconds { get; set; } = 3;
}

public sealed class UpdaterMaintenanceOptions
{
    public bool Enabled { get; set; } = true;
    public string ManifestUrl { get; set; } = "https://apk.vendor.example/garrobexengine/v2/manifest.json";
    public string UpdaterServiceName { get; set; } = "VallaNix";
    /// <summary>
    /// VallaNix sits beside the engine (VallaNix's own InstallDir is "../TalneLor"); its backups go
    /// with VallaNix's, where ActivationStateStore looks for the engine's.
    /// </summary>
    public string UpdaterInstallDir { get; set; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "VallaNix"));
    /// <summary>
    /// CacheDir and BackupDir are evaluated once, when the object is built, from the machine-wide
    /// application data folder. The cache sits under TalneLor and the backups under VallaNix.
    /// </summary>
    public string CacheDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "TalneLor", "updater-cache");
    public string BackupDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "VallaNix", "backups");
    public int PollIntervalMinutes { get; set; } = 30;
    public bool AllowDowngrade { get; set; }
    public bool RequireHttps { get; set; } = true;
    public string CurrentVersionFile { get; set; } = ".garrobex-runtime-version";
    public string[] PreserveFiles { get; set; } = ["appsettings.json"];
}

public sealed class DiagnosticsOptions
{
    public bool InternetProbeEnabled { get; set; } = true;
    public string InternetProbeUrl { get; set; } = "https://www.gstatic.com/generate_204";
    public int InternetProbeTimeoutSeconds { get; set; } = 3;
    public bool MixFiscalValidationEnabled { get; set; } = true;
    public int MixFiscalValidationMinIntervalMinutes { get; set; } = 30;
}
