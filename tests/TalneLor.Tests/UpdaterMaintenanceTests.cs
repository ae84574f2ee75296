/*
 * Runs single update cycles of UpdaterMaintenanceWorker against VallaNix zip packages that are
 * built in a temporary folder and served over local HTTP with a manifest. InitializeAsync seeds an
 * install at version 2.0.0, starts the file host, and wires the manifest client and installer into
 * the worker. Each test then publishes one component with Package and Serve and calls
 * RunCycleAsync. The assertions read back the install, cache, backup and unit-state files to see
 * whether a version was installed, skipped or rejected. The collection attribute keeps these tests
 * from running alongside others that share the process-wide systemctl folder setting.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;

namespace TalneLor.Tests;

/// <summary>
/// The updater maintenance as Program.cs joins it, against the served-files stand-in and the
/// systemctl stand-in, on VallaNix packages built here. In IntegracaoMix's collection because the
/// systemctl stand-in's folder is one environment variable for the whole process.
/// </summary>
[Collection(IntegracaoMixCollection.Name)]
public sealed class UpdaterMaintenanceTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary root, so nothing under it carries over between
    /// tests, and DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talnelor-updater-").FullName;
    private readonly EngineOptions _options = new();
    private string Updates => Path.Combine(_root, "updates");
    private string Units => Path.Combine(_root, "units");
    private string Install => Path.Combine(_root, "VallaNix");
    private WebApplication _files = null!;
    private UpdaterMaintenanceWorker _worker = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Updates);
        Directory.CreateDirectory(Units);
        TalneLorEnv.UseSystemctlStandIn(Units);
        // The unit state starts as inactive. After an install the tests expect active in this same
        // file, and any test where nothing is installed expects inactive unchanged.
        File.WriteAllText(Path.Combine(Units, "VallaNix"), "inactive");
        Directory.CreateDirectory(Install);
        // The existing install is version 2.0.0 with a local appsettings.json. Every version
        // comparison starts from this, and the update test checks that these settings survive.
        foreach (var (file, content) in new[] { ("VallaNix", "old"), ("old.dll", "old"), ("appsettings.json", "local"), (".garrobex-runtime-version", "2.0.0") })
            File.WriteAllText(Path.Combine(Install, file), content);

        // Port 0 lets the OS pick a free port, so the manifest URL is built from the address the
        // started host reports.
        _files = StubHost.Build(["--urls", "http://127.0.0.1:0", "--updates", Updates]);
        await _files.StartAsync();
        var updater = _options.UpdaterMaintenance;
        updater.ManifestUrl = StubHost.BaseAddress(_files) + "/updates/manifest.json";
        updater.RequireHttps = false;
        updater.UpdaterInstallDir = Install;
        updater.CacheDir = Path.Combine(_root, "cache");
        updater.BackupDir = Path.Combine(_root, "backups");
        var installer = new UpdaterComponentInstaller(_options, new RuntimeUpdateServiceControl(NullLogger<RuntimeUpdateServiceControl>.Instance), NullLoggerFactory.Instance);
        _worker = new UpdaterMaintenanceWorker(_options, new RuntimeUpdateManifestClient(new HttpClient(), _options), installer, NullLogger<UpdaterMaintenanceWorker>.Instance);
    }

    public async Task DisposeAsync()
    {
        await _files.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task NewerVallaNixIsDownloadedCheckedAndInstalledKeepingItsSettings()
    {
        Serve(Package("2.1.0", ("VallaNix", "new"), ("new.dll", "new"), ("appsettings.json", "packaged")));

        await _worker.RunCycleAsync(CancellationToken.None);

        // The package's appsettings.json says packaged, yet local is expected: the binary and
        // version file are replaced while the installed settings file is kept.
        Assert.Equal(("new", "local", "2.1.0"), (Read(Install, "VallaNix"), Read(Install, "appsettings.json"), Read(Install, ".garrobex-runtime-version")));
        Assert.True(File.Exists(Path.Combine(Install, "new.dll")));
        Assert.False(File.Exists(Path.Combine(Install, "old.dll")));
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "cache"), "VallaNix-2.1.0-*.zip"));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(_root, "backups"), "backup-*"));
        Assert.Matches(@"backup-\d{14}$", backup);
        Assert.Equal(("old", "2.0.0"), (Read(backup, "vallanix", "old.dll"), Read(backup, "vallanix", ".garrobex-runtime-version")));
        // Stopped, then started again once the files were in place.
        Assert.Equal("active", Read(Units, "VallaNix"));
    }

    [Fact]
    public async Task EqualVersionIsLeftAloneAndLowerOneOnlyWithAllowDowngrade()
    {
        Serve(Package("1.9.0", ("VallaNix", "older")));
        await _worker.RunCycleAsync(CancellationToken.None);
        // 1.9.0 is below the installed 2.0.0 and AllowDowngrade is still false, so nothing changes
        // and the unit is never started.
        AssertOldInstall("inactive");

        _options.UpdaterMaintenance.AllowDowngrade = true;
        Serve(Package("2.0.0", ("VallaNix", "same")));
        await _worker.RunCycleAsync(CancellationToken.None);
        AssertOldInstall("inactive");
        // An equal version is skipped even with AllowDowngrade, and before any download, since the
        // cache folder was never created.
        Assert.False(Directory.Exists(Path.Combine(_root, "cache")));

        Serve(Package("1.9.0", ("VallaNix", "older")));
        await _worker.RunCycleAsync(CancellationToken.None);
        Assert.Equal(("older", "1.9.0"), (Read(Install, "VallaNix"), Read(Install, ".garrobex-runtime-version")));
    }

    [Fact]
    public async Task FourPartVersionsCompareByNumber()
    {
        File.WriteAllText(Path.Combine(Install, ".garrobex-runtime-version"), "2.0.0.9");
        Serve(Package("2.0.0.10", ("VallaNix", "new")));

        await _worker.RunCycleAsync(CancellationToken.None);

        Assert.Equal(("new", "2.0.0.10"), (Read(Install, "VallaNix"), Read(Install, ".garrobex-runtime-version")));
    }

    [Fact]
    public async Task PackageWhoseHashDoesNotMatchChangesNothing()
    {
        var component = Package("2.1.0", ("VallaNix", "new"));
        // The listed hash is replaced with one that does not match the archive's bytes.
        component.Sha256 = new string('0', 64);
        Serve(component);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _worker.RunCycleAsync(CancellationToken.None));

        Assert.Contains("SHA256", error.Message);
        AssertOldInstall("inactive");
        // No backup folder exists, so the hash check runs before the install is touched.
        Assert.False(Directory.Exists(Path.Combine(_root, "backups")));
    }

    private void AssertOldInstall(string unitState) =>
        Assert.Equal(("old", "old", "local", "2.0.0", unitState),
            (Read(Install, "VallaNix"), Read(Install, "old.dll"), Read(Install, "appsettings.json"), Read(Install, ".garrobex-runtime-version"), Read(Units, "VallaNix")));

    private static string Read(params string[] path) => File.ReadAllText(Path.Combine(path)).Trim();

    /// <summary>
    /// A VallaNix package of that version for this runtime, owned by the engine, as the manifest lists it.
    /// </summary>
    private RuntimeUpdateComponent Package(string version, params (string Path, string Content)[] files)
    {
        var name = $"vallanix-{version}.zip";
        // ZipFile.Open in Create mode fails on an existing file, and a test may build the same
        // version twice, so any earlier archive is removed first.
        File.Delete(Path.Combine(Updates, name));
        using (var zip = ZipFile.Open(Path.Combine(Updates, name), ZipArchiveMode.Create))
        {
            foreach (var (path, content) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(content);
            }
        }

        // The archive is closed when the using block ends, so the hash below covers the finished
        // file. The Url is just the file name, relative to where the manifest is served.
        return new RuntimeUpdateComponent
        {
            Product = "VallaNix",
            Version = version,
            Runtime = RuntimeIdentifier.Current(),
            InstallOwner = "engine",
            Url = name,
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Updates, name))))
        };
    }

    /// <summary>
    /// Each call replaces the whole manifest with this single component, so the next cycle sees
    /// only it.
    /// </summary>
    private void Serve(RuntimeUpdateComponent component) =>
        File.WriteAllText(Path.Combine(Updates, "manifest.json"), JsonSerializer.Serialize(new RuntimeUpdateManifest { Version = component.Version, Components = [component] }));
}
