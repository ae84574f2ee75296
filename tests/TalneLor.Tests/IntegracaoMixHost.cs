using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace TalneLor.Tests;

[CollectionDefinition(Name)]
public sealed class IntegracaoMixCollection : ICollectionFixture<IntegracaoMixHost>
{
    public const string Name = "IntegracaoMix";
}

/// <summary>
/// The IntegracaoMix stand-in on the fixed address the code calls, and its key file where the code
/// reads it with no registry (ProgramData: CommonApplicationData). One collection, so one host binds
/// 5038 and one test at a time touches the key file.
/// </summary>
public sealed class IntegracaoMixHost : IAsyncLifetime
{
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IntegracaoMix");

    public WebApplication App { get; } = StubHost.Build(["--urls", "http://127.0.0.1:5038"]);
    public IntegracaoMixState State => App.Services.GetRequiredService<IntegracaoMixState>();
    public string Key { get; } = Guid.NewGuid().ToString("N");
    public string BackendRoot { get; } = Path.Combine(Root, "Backends", "monitor-api");

    // A key file that was there before the tests is put back afterwards.
    private string? _previousKey;
    // The backend folder goes afterwards only when the tests made it; else only the files they wrote.
    private bool _backendRootExisted;

    public void WriteKey(string key) => File.WriteAllText(IntegracaoMixState.KeyPath, key + "\n");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IntegracaoMixState.KeyPath)!);
        _previousKey = File.Exists(IntegracaoMixState.KeyPath) ? File.ReadAllText(IntegracaoMixState.KeyPath) : null;
        _backendRootExisted = Directory.Exists(BackendRoot);
        WriteKey(Key);
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        if (_previousKey is null) File.Delete(IntegracaoMixState.KeyPath);
        else File.WriteAllText(IntegracaoMixState.KeyPath, _previousKey);
        if (!_backendRootExisted)
        {
            if (Directory.Exists(BackendRoot)) Directory.Delete(BackendRoot, recursive: true);
            return;
        }

        foreach (var file in new[] { "monitor-activity-state.json", Path.Combine("logs", "monitor-api.out.log") })
            if (File.Exists(Path.Combine(BackendRoot, file))) File.Delete(Path.Combine(BackendRoot, file));
    }
}
