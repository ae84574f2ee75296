using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;
using VallaNix;

namespace VallaNix.Tests;

/// <summary>
/// The update cycle as VallaNix's Program.cs joins it, against the served-files stand-in and the
/// systemctl stand-in (stubs/ first on PATH), on packages built here.
/// </summary>
public sealed class UpdateCycleTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("vallanix-").FullName;
    private string Updates => Path.Combine(_root, "updates");
    private string Units => Path.Combine(_root, "units");
    private string Engine => Path.Combine(_root, "TalneLor");
    private WebApplication _files = null!;
    private Worker _worker = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Updates);
        Directory.CreateDirectory(Units);
        // The stubs folder is five levels above the test binaries. Its systemctl must come first
        // on PATH.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // This is prepended only once, so PATH does not grow with each test in the same process.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(stubs))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        // The stub systemctl keeps each unit's state in a file of that name under Units, which the
        // tests read back.
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_DIR", Units);
        File.WriteAllText(Path.Combine(Units, "TalneLor"), "inactive");
        Directory.CreateDirectory(Engine);
        File.WriteAllText(Path.Combine(Engine, "TalneLor"), "old");
        File.WriteAllText(Path.Combine(Engine, "old.dll"), "old");
        // appsettings.json is local configuration, and the install must keep it over the packaged
        // one.
        File.WriteAllText(Path.Combine(Engine, "appsettings.json"), "local");
        // The installed version is 2.0.0, so 2.1.0 in the manifest counts as newer.
        File.WriteAllText(Path.Combine(Engine, ".garrobex-runtime-version"), "2.0.0");

        // Port 0 takes any free port, and BaseAddress reads back the one bound.
        _files = Stubs.StubHost.Build(["--urls", "http://127.0.0.1:0", "--updates", Updates]);
        await _files.StartAsync();

        var options = new UpdaterOptions
        {
            InstallDir = Engine,
            CoreInstallDir = Path.Combine(_root, "Core"),
            CacheDir = Path.Combine(_root, "cache"),
            BackupDir = Path.Combine(_root, "backups")
        }.Normalize();
        // The file host serves plain http, so the https requirement is turned off.
        var engineOptions = new EngineOptions { UpdaterMaintenance = { ManifestUrl = Stubs.StubHost.BaseAddress(_files) + "/updates/manifest.json", RequireHttps = false } };
        var telemetry = new UpdateTelemetryClient(new HttpClient(), options, NullLogger<UpdateTelemetryClient>.Instance);
        var installer = new FileSystemUpdateInstaller(options, new RuntimeUpdateServiceControl(NullLogger<RuntimeUpdateServiceControl>.Instance), telemetry, NullLogger<FileSystemUpdateInstaller>.Instance);
        _worker = new Worker(options, new RuntimeUpdateManifestClient(new HttpClient(), engineOptions), installer, NullLogger<Worker>.Instance);
    }

    public async Task DisposeAsync()
    {
        await _files.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task CycleInstallsNewerComponentAndNextCycleInstallsNothing()
    {
        // The same product for "any" too: the exact runtime's package is the one taken.
        var any = Component("TalneLor", "2.1.0", Package("any.zip", ("TalneLor", "any")));
        any.Runtime = "any";
        Serve(Component("TalneLor", "2.1.0", Package("engine.zip", ("TalneLor", "new"), ("new.dll", "new"), ("appsettings.json", "packaged"))), any);

        await _worker.RunCycleAsync(CancellationToken.None);

        Assert.Equal("local", Read(Engine, "appsettings.json"));
        Assert.Equal("new", Read(Engine, "TalneLor"));
        Assert.True(File.Exists(Path.Combine(Engine, "new.dll")));
        Assert.False(File.Exists(Path.Combine(Engine, "old.dll")));
        Assert.Equal("2.1.0", Read(Engine, ".garrobex-runtime-version"));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(_root, "backups"), "backup-*"));
        Assert.Equal("old", Read(backup, "engine", "old.dll"));
        Assert.Equal("active", Read(Units, "TalneLor"));

        // A file the second cycle would remove if it installed again.
        File.WriteAllText(Path.Combine(Engine, "left.txt"), "x");
        // The unit is reset to inactive, so a second install would show up as "active".
        File.WriteAllText(Path.Combine(Units, "TalneLor"), "inactive");
        await _worker.RunCycleAsync(CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(Engine, "left.txt")));
        Assert.Equal("inactive", Read(Units, "TalneLor"));
    }

    [Fact]
    public async Task FailedStartRollsTheFilesBack()
    {
        // This marker file makes the stub's start of the unit fail.
        File.WriteAllText(Path.Combine(Units, "TalneLor.fail"), "");
        Serve(Component("TalneLor", "2.1.0", Package("engine.zip", ("TalneLor", "new"), ("new.dll", "new"))));

        await Assert.ThrowsAnyAsync<Exception>(() => _worker.RunCycleAsync(CancellationToken.None));

        Assert.False(File.Exists(Path.Combine(Engine, "new.dll")));
        AssertOldInstall("inactive");
    }

    [Fact]
    public async Task FailedReplacementRestoresTheOldFilesAndService()
    {
        // The kept appsettings.json file stands where the package has a folder of that name, so the
        // copy fails after the old files were deleted.
        Serve(Component("TalneLor", "2.1.0", Package("engine.zip", ("TalneLor", "new"), ("appsettings.json/readme.txt", "x"))));

        await Assert.ThrowsAnyAsync<Exception>(() => _worker.RunCycleAsync(CancellationToken.None));
        AssertOldInstall("active");
    }

    [Fact]
    public async Task ComponentsForAnotherRuntimeOrOwnedByTheEngineAreLeftAlone()
    {
        // missing.zip is never written and its hash is empty, so the cycle passes only if neither
        // component is taken.
        var otherRuntime = Component("TalneLor", "2.1.0", "missing.zip");
        otherRuntime.Runtime = "other-x64";
        var engineOwned = Component("TalneLor", "2.2.0", "missing.zip");
        engineOwned.InstallOwner = "engine";
        Serve(otherRuntime, engineOwned);

        await _worker.RunCycleAsync(CancellationToken.None);

        AssertOldInstall("inactive");
    }

    private void AssertOldInstall(string unitState)
    {
        Assert.Equal("old", Read(Engine, "TalneLor"));
        Assert.Equal("old", Read(Engine, "old.dll"));
        Assert.Equal("2.0.0", Read(Engine, ".garrobex-runtime-version"));
        Assert.Equal(unitState, Read(Units, "TalneLor"));
    }

    /// <summary>
    /// Trim keeps a trailing newline written by the stub from failing comparisons.
    /// </summary>
    private static string Read(params string[] path) => File.ReadAllText(Path.Combine(path)).Trim();

    /// <summary>
    /// The hash is only taken when the package file already exists. Package must therefore run
    /// first, as it does when passed as an argument.
    /// </summary>
    private RuntimeUpdateComponent Component(string product, string version, string file) => new()
    {
        Product = product,
        Version = version,
        Runtime = RuntimeIdentifier.Current(),
        Url = file,
        Sha256 = File.Exists(Path.Combine(Updates, file)) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Updates, file)))) : ""
    };

    private string Package(string name, params (string Path, string Content)[] files)
    {
        // Create mode refuses an existing file, so each package name is used once per test.
        using var zip = ZipFile.Open(Path.Combine(Updates, name), ZipArchiveMode.Create);
        foreach (var (path, content) in files)
        {
            using var writer = new StreamWriter(zip.CreateEntry(path).Open());
            writer.Write(content);
        }

        return name;
    }

    private void Serve(params RuntimeUpdateComponent[] components) =>
        File.WriteAllText(Path.Combine(Updates, "manifest.json"), JsonSerializer.Serialize(new RuntimeUpdateManifest { Version = "2.1.0", Components = components }));
}
