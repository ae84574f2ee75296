/*
 * Runs the program's real entry point against the stub host and a seeded Gestores database. The
 * built host is captured from the hosting diagnostic listener, so a test can stop it or reach its
 * Worker. Other tests skip activation: they build an EngineActivationState and call
 * RunActivatedAsync directly, with RunOnce set so the entry point returns by itself. Console
 * output is captured to check what the program printed. The last test drives ActivationStateStore
 * on its own over a temporary folder, without any host.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs;
using TalneLor.Contracts;
using TalneLor.Runtime;

namespace TalneLor.Tests;

/// <summary>
/// The start as Program.cs builds it (its entry point, on the stand-ins and a seeded Gestores),
/// and the part after activation, begun with an EngineActivationState built here. In the collection
/// of the other tests that run Worker cycles, as the console it reads is the process's.
/// </summary>
[Collection(IntegracaoMixCollection.Name)]
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// The first of the two CNPJs the activated tests list as active, in that order.
    /// </summary>
    private const string Cnpj = "11222333000181";
    // Every folder a test makes lies here and goes with the test.
    private readonly string _root = Directory.CreateTempSubdirectory("talnelor-start-").FullName;

    [Fact]
    public async Task StartOneRefusesActivationNothingIsSavedOrSynced()
    {
        await using var env = await TalneLorEnv.StartAsync();
        using var console = new ConsoleCapture();
        // The Gestores connection comes from its XML only (the password is blank in the settings).
        var dir = NewDir();
        // The XML gets the real connection values, while the command line below blanks the
        // password and names a database called outro.
        var gestores = env.Options.Gestores;
        await File.WriteAllTextAsync(Path.Combine(dir, "conexao.xml"),
            $"<Gestores><Conexao><Host>{gestores.Host}</Host><Port>{gestores.Port}</Port><Database>{gestores.Database}</Database><Username>{gestores.Username}</Username><Password>{gestores.Password}</Password></Conexao></Gestores>");
        var (_, host, run) = await StartProgramAsync(env, dir, ["--GarrobexEngine:Gestores:Password=", "--GarrobexEngine:Gestores:Database=outro",
            "--GarrobexEngine:Gestores:ConnectionXmlPath=" + Path.Combine(dir, "conexao.xml"), "--GarrobexEngine:Gestores:CredentialStorePath=" + Path.Combine(dir, "credenciais.json")]);

        // Waits up to about thirty seconds for a refusal at the One stub and the matching console
        // line.
        await Until(() => One(env).ActivationsRefused > 0 && console.Text.Contains("Ativacao nao concluida"));
        Assert.True(File.Exists(Path.Combine(dir, "credenciais.json")));
        Assert.False(File.Exists(Path.Combine(dir, "activation-state.json")));
        Assert.Empty(env.RemoteState.Rows);
        Assert.Empty(One(env).UsersLoads);
        // Stopping the host lets the entry point return, and awaiting run keeps it from outliving
        // the database that env drops.
        host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await run;
    }

    [Fact]
    public async Task StartDamagedActivationWithoutCopyStopsWithoutAskingOne()
    {
        await using var env = await TalneLorEnv.StartAsync();
        using var console = new ConsoleCapture();
        var dir = NewDir();
        // A lone brace cannot be parsed as the activation state, and no backups were written to
        // recover from.
        await File.WriteAllTextAsync(Path.Combine(dir, "activation-state.json"), "{");
        var (_, _, run) = await StartProgramAsync(env, dir);

        // No stop is requested, so the program must end on its own within thirty seconds.
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Reative", console.Text);
        // No refusal was counted at the One stub.
        Assert.Equal(0, One(env).ActivationsRefused);
    }

    [Fact]
    public async Task ActivatedRunsCycleBannerAndUsersLoad()
    {
        await using var env = await TalneLorEnv.StartAsync();
        using var console = new ConsoleCapture();
        // RunOnce lets the entry point finish after a single activated run, so awaiting run below
        // completes.
        var (_, host, run) = await StartProgramAsync(env, args: ["--GarrobexEngine:RunOnce", "true"]);
        var worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
        var activation = new EngineActivationState(true, 7, Cnpj, [Cnpj, "11222333000262"], "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(), null);

        // The Worker is run directly with an activation built here, which skips the licence check
        // at One.
        await worker.RunActivatedAsync(activation, default);
        await run;
        Assert.Contains("GarrobexEngine V2 - monitor", console.Text);
        Assert.Contains("CNPJs ativos no Gestores: 11222333000181, 11222333000262", console.Text);
        Assert.Contains("| OK | modulos ok:", console.Text);
        Assert.NotEmpty(env.RemoteState.Rows);
        var load = Assert.Single(One(env).UsersLoads);
        // Two users and three branch permissions are expected from the seeded Gestores data.
        Assert.Equal(2, load["users"]!.AsArray().Count);
        Assert.Equal(3, load["branchPermissions"]!.AsArray().Count);
        Assert.NotNull(Assert.Single(One(env).Heartbeats)["diagnostics"]);
    }

    [Fact]
    public async Task ActivatedLoopbackRemoteWithoutAllowPrivateUrlCycleWaits()
    {
        await using var env = await TalneLorEnv.StartAsync();
        using var console = new ConsoleCapture();
        // This value comes after the default "true" in the argument list, and the later
        // command-line value wins.
        var (_, host, run) = await StartProgramAsync(env, args: ["--GarrobexEngine:RunOnce", "true", "--GarrobexEngine:RemoteEngine:AllowPrivateUrl", "false"]);
        var worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
        var activation = new EngineActivationState(true, 7, Cnpj, null, "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(),
            new RemoteEngineActivationOptions(env.Options.RemoteEngine.Url, "v1", "chave"));

        await worker.RunActivatedAsync(activation, default);
        await run;
        // A loopback remote without AllowPrivateUrl leaves the cycle waiting; no module runs and
        // no rows reach the remote.
        Assert.Contains("| AGUARDANDO |", console.Text);
        Assert.DoesNotContain("modulos ok:", console.Text);
        Assert.Empty(env.RemoteState.Rows);
    }

    [Fact]
    public async Task ActivationStoreRecoversThroughPreviousRefusesAnotherMachine()
    {
        var dir = NewDir();
        // Backups go to their own folder inside the same temporary directory.
        var store = new ActivationStateStore(dir, Path.Combine(dir, "backups"));
        var saved = new EngineActivationState(true, 7, Cnpj, null, "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(), null, "ME2-A");
        await store.SaveAsync(saved, default);
        // A second save with StoreId 8 gives a previous copy with StoreId 7, before the main file
        // is damaged below.
        await store.SaveAsync(saved with { StoreId = 8 }, default);
        await File.WriteAllTextAsync(Path.Combine(dir, "activation-state.json"), "{\"IsActivated\":");

        var recovered = await store.ReadAsync("ME2-A", default);
        // Recovery gives back the previous copy (StoreId 7), not the last save.
        Assert.Equal(7, recovered!.StoreId);
        // A second read has to return the same recovered state.
        Assert.Equal(7, (await store.ReadAsync("ME2-A", default))!.StoreId);
        // The same damaged store read for a different machine id throws instead of recovering.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAsync("ME2-B", default));
        Assert.Equal("activation_state_recovery_required", refused.Message);
    }

    /// <summary>
    /// A random name under _root, so tests never share a folder and Dispose removes them all.
    /// </summary>
    private string NewDir() => Directory.CreateDirectory(Path.Combine(_root, Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Reads what the One stub recorded: refusals, users loads and heartbeats.
    /// </summary>
    private static OneState One(TalneLorEnv env) => env.Stubs.Services.GetRequiredService<OneState>();

    /// <summary>
    /// Runs Program.cs's entry point with the settings on its command line and hands back the host
    /// it builds (announced on the "Microsoft.Extensions.Hosting" diagnostic listener).
    /// </summary>
    private async Task<(string Dir, IHost Host, Task Run)> StartProgramAsync(TalneLorEnv env, string? dir = null, string[]? args = null)
    {
        // Without a folder of its own, the program gets a fresh one as its content root.
        dir ??= NewDir();
        var gestores = env.Options.Gestores;
        // The settings point the program at this env's stubs and database; the caller's args come
        // last so they override these defaults.
        string[] all =
        [
            "--contentRoot", dir,
            "--GarrobexEngine:OneBackendUrl", StubHost.BaseAddress(env.Stubs),
            "--GarrobexEngine:Gestores:Host", gestores.Host, "--GarrobexEngine:Gestores:Port", gestores.Port.ToString(),
            "--GarrobexEngine:Gestores:Database", gestores.Database, "--GarrobexEngine:Gestores:Username", gestores.Username,
            "--GarrobexEngine:Gestores:Password", gestores.Password,
            "--GarrobexEngine:RemoteEngine:Url", env.Options.RemoteEngine.Url, "--GarrobexEngine:RemoteEngine:AllowPrivateUrl", "true",
            "--GarrobexEngine:UpdaterMaintenance:Enabled", "false", "--GarrobexEngine:Diagnostics:InternetProbeEnabled", "false",
            .. args ?? []
        ];
        // Continuations run asynchronously, so the awaiting test never resumes on the listener
        // callback inside the program's own host build.
        var built = new TaskCompletionSource<IHost>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription only has to last until the host is captured; it is disposed when this
        // method returns.
        using var subscription = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name == "Microsoft.Extensions.Hosting")
                listener.Subscribe(new Observer<KeyValuePair<string, object?>>(pair =>
                {
                    // Only a host whose services include EngineOptions counts, which skips the
                    // stub WebApplication and any other host in the process. TrySetResult ignores
                    // later events.
                    if (pair.Value is IHost host && host.Services.GetService<EngineOptions>() is not null) built.TrySetResult(host);
                }));
        }));
        // Invoke receives the argument array as its single parameter; the task ends when the entry
        // point returns.
        var run = Task.Run(() => typeof(Worker).Assembly.EntryPoint!.Invoke(null, [all]));
        // Throws a TimeoutException if no matching host appears within thirty seconds.
        return (dir, await built.Task.WaitAsync(TimeSpan.FromSeconds(30)), run);
    }

    private static async Task Until(Func<bool> done)
    {
        // 300 polls of 100 ms give about thirty seconds at most; the assertion after the loop
        // checks the condition once more.
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// Only OnNext acts; errors and completion from the listeners are ignored.
    /// </summary>
    private sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    /// <summary>What the program prints on the console while the test runs.</summary>
    private sealed class ConsoleCapture : IDisposable
    {
        /// <summary>
        /// The console's writer is kept so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter _previous = Console.Out;
        private readonly StringWriter _text = new();
        private readonly TextWriter _writer;

        public ConsoleCapture()
        {
            // The synchronized wrapper serializes writes from the program's threads.
            _writer = TextWriter.Synchronized(_text);
            Console.SetOut(_writer);
        }

        public string Text
        {
            // Reads lock the same wrapper, so a snapshot never interleaves with a write going
            // through it.
            get { lock (_writer) return _text.ToString(); }
        }

        /// <summary>
        /// Restores the console even if the test failed, since Console.Out is shared by the whole
        /// process.
        /// </summary>
        public void Dispose() => Console.SetOut(_previous);
    }
}
