namespace VallaNix;

/// <summary>
/// The "VallaNix" settings. TalneLor (the engine) and Core have their folders, services and
/// preserved files here; any other product the updater installs is one of ManagedComponents.
/// </summary>
public sealed class UpdaterOptions
{
    public int PollIntervalMinutes { get; set; } = 30;
    /// <summary>
    /// Where each update step is posted; blank means the steps are only logged.
    /// </summary>
    public string TelemetryUrl { get; set; } = string.Empty;
    public string InstallDir { get; set; } = "../TalneLor";
    public string CoreInstallDir { get; set; } = "../Core";
    /// <summary>
    /// Blank means CommonApplicationData/Garrobex/VallaNix/cache and .../backups; the engine looks
    /// for VallaNix's backups in the latter.
    /// </summary>
    public string CacheDir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public string CurrentVersionFile { get; set; } = ".garrobex-runtime-version";
    public string ServiceName { get; set; } = "TalneLor";
    public string CoreServiceName { get; set; } = "GarrobexCore";
    public bool AllowDowngrade { get; set; }
    public string[] PreserveFiles { get; set; } = ["appsettings.json"];
    public string[] CorePreserveFiles { get; set; } = ["appsettings.json"];
    public ManagedComponentOptions[] ManagedComponents { get; set; } = [];

    public ManagedComponentOptions? FindComponent(string product) =>
        ManagedComponents.FirstOrDefault(component => component.Product.Equals(product, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fills the blank cache and backup folders and makes every folder absolute, relative ones
    /// taken from VallaNix's own folder (a service's working directory is not its own).
    /// </summary>
    public UpdaterOptions Normalize()
    {
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex", "VallaNix");
        InstallDir = Path.GetFullPath(InstallDir, AppContext.BaseDirectory);
        CoreInstallDir = Path.GetFullPath(CoreInstallDir, AppContext.BaseDirectory);
        CacheDir = Path.GetFullPath(string.IsNullOrWhiteSpace(CacheDir) ? Path.Combine(dataRoot, "cache") : CacheDir, AppContext.BaseDirectory);
        BackupDir = Path.GetFullPath(string.IsNullOrWhiteSpace(BackupDir) ? Path.Combine(dataRoot, "backups") : BackupDir, AppContext.BaseDirectory);
        foreach (var component in ManagedComponents.Where(component => !string.IsNullOrWhiteSpace(component.InstallDir)))
        {
            component.InstallDir = Path.GetFullPath(component.InstallDir, AppContext.BaseDirectory);
        }

        return this;
    }
}

/// <summary>
/// A product the updater installs besides TalneLor and Core, such as GarrobexOneTray.
/// </summary>
public sealed class ManagedComponentOptions
{
    public string Product { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string[] PreserveFiles { get; set; } = [];
    public string ServiceName { get; set; } = string.Empty;
    public string ExpectedExecutable { get; set; } = string.Empty;
    public string[] ProcessNames { get; set; } = [];
    public int StopOrder { get; set; } = 50;
    public int StartOrder { get; set; } = 50;
    /// <summary>
    /// The package folder holding this product's files, when it is not named after the product.
    /// </summary>
    public string? PayloadSubdirectory { get; set; }
}
