/*
 * Drives the Worker's management heartbeat and cycle tick directly against a stub remote engine.
 * Each test queues commands through an HTTP endpoint of the stub, calls the Worker, and then reads
 * back what the stub recorded: command results, heartbeats, logs and the full-load queue, always
 * under the stub's Gate lock. BuildWorker builds a host but never starts it, so nothing runs on
 * its own and each test picks the order of heartbeat and cycle. Sharing the IntegracaoMix
 * collection keeps these tests from running at the same time as the others that use port 5038, the
 * key file, PATH or the console.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs;
using TalneLor.Compatibility;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.One;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;
using TalneLor.Sync;

namespace TalneLor.Tests;

/// <summary>
/// The management heartbeat of the Worker: commands queued at the remote engine stand-in, carried
/// out through the engine's classes (IntegracaoMix stand-in, systemctl stand-in, seeded Gestores),
/// and their answers read back at the stand-in.
/// </summary>
[Collection(IntegracaoMixCollection.Name)]
public sealed class ManagementCommandsTests : IDisposable
{
    // The content root and the units folder of each test lie here and go with it.
    private readonly string _root = Directory.CreateTempSubdirectory("talnelor-management-").FullName;

    /// <summary>
    /// Deletes the whole temporary tree, including the content root and any units folder the test
    /// made.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Both tenants share their first eight digits; the activation below lists both, so each one
    /// gets its own heartbeat.
    /// </summary>
    private const string Tenant1 = "11222333000181", Tenant2 = "11222333000262";

    // Built here (the One activation stays a licence check).
    private static readonly EngineActivationState Activation =
        new(true, 1, Tenant1, [Tenant1, Tenant2], "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(), null);

    /// <summary>
    /// The Worker with its classes registered as Program.cs registers them, the remote configured.
    /// </summary>
    private Worker BuildWorker(TalneLorEnv env)
    {
        // Points the One client at the per-test stub host, which lives on a free loopback port.
        env.Options.OneBackendUrl = StubHost.BaseAddress(env.Stubs);
        env.Options.Diagnostics.InternetProbeEnabled = false;
        // The stub remote only answers with this CFOP as a sale CFOP after it is added here,
        // before the Worker first asks.
        env.RemoteState.CfopVenda.Add("5102");
        // Each test gets its own content root under _root, so whatever the host writes there is
        // removed by Dispose.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = Directory.CreateDirectory(Path.Combine(_root, "content")).FullName });
        builder.Services.AddSingleton(env.Options).AddSingleton(env.Remote).AddHttpClient<OneActivationClient>();
        // Every class is registered as a singleton, so the Worker and the sync classes it resolves
        // share one instance of each within this host.
        foreach (var type in new[]
        {
            typeof(InstanceIdentity), typeof(MachineIdentity), typeof(GestoresDatabase), typeof(GestoresCnpjDiscovery),
            typeof(GestoresCredentialStore), typeof(GestoresVersionReader), typeof(GestoresUserLoadReader), typeof(BranchRules),
            typeof(ConsoleTelemetry), typeof(LocalDiagnosticsReader), typeof(MixFiscalReviewClient), typeof(MixFiscalRuntimeClient),
            typeof(ThirdPartyTokenStore), typeof(CompatibilityReporter), typeof(RuntimeUpdateServiceControl), typeof(DownwardNativeSync),
            typeof(UpwardOrdersNativeSync), typeof(UpwardPromotionsNativeSync), typeof(UpwardNativeSync), typeof(NativeSyncOrchestrator),
            typeof(OneGestoresUserLoadSync), typeof(Worker)
        })
            builder.Services.AddSingleton(type);
        // The env constructor configured Remote for env.Activation, which has no tenant. This call
        // configures it again for Tenant1 with both tenants listed, matching what the Worker is
        // given.
        env.Remote.Configure(env.Options, Activation);
        // Worker is resolved straight from the container rather than as a hosted service, so its
        // loop never starts by itself.
        return builder.Build().Services.GetRequiredService<Worker>();
    }

    /// <summary>
    /// Queues one command for Tenant1 at the stub and returns the numeric id the stub assigns. A
    /// reply without an id makes the test fail here.
    /// </summary>
    private static async Task<int> QueueAsync(TalneLorEnv env, string type, object? payload = null)
    {
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(StubHost.BaseAddress(env.Stubs) + "/stub/remote/management/command", new { tenantCnpj = Tenant1, type, payload });
        return (int)(await response.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;
    }

    private static JsonObject Answer(TalneLorEnv env, int id)
    {
        // The stub writes results on its own request threads, hence the Gate lock. Single fails
        // the test if a command got no answer or more than one.
        lock (env.RemoteState.Gate) return env.RemoteState.CommandResults.Single(item => (int)item.Body["commandId"]! == id).Body;
    }

    /// <summary>
    /// The heartbeat carries out the queued commands, but the full load only completes on the
    /// following cycle tick. Both steps are checked in order.
    /// </summary>
    [Fact]
    public async Task SyncCommandsRunThroughTheOrchestratorAndTheFullLoadCompletesOnTheNextCycle()
    {
        await using var env = await TalneLorEnv.StartAsync();
        var worker = BuildWorker(env);
        // The reload window runs from two days ago to today in local time, sent as yyyy-MM-dd
        // strings.
        var today = DateTime.Today;
        var carga = await QueueAsync(env, "carga_geral");
        // The target uses the same digits as Tenant2, only punctuated, so its answer shows that a
        // formatted CNPJ is accepted.
        var users = await QueueAsync(env, "gestores_users", new { targetTenantCnpj = "11.222.333/0002-62" });
        var reload = await QueueAsync(env, "bi_period_reload",
            new { startDate = today.AddDays(-2).ToString("yyyy-MM-dd"), endDate = today.ToString("yyyy-MM-dd"), targetTenantCnpjs = new[] { Tenant1 } });

        await worker.SendManagementHeartbeatAsync(Activation, default);

        // When a command fails, its error text becomes the assertion message, so the reason
        // appears in the test output.
        foreach (var id in new[] { carga, users, reload }) Assert.True((bool)Answer(env, id)["success"]!, (string?)Answer(env, id)["error"]);
        lock (env.RemoteState.Gate)
        {
            // No cycle ran yet: the status is the preview of the next one; both tenants beat.
            Assert.Equal([(Tenant1, "bi_live_sync"), (Tenant2, "bi_live_sync")], env.RemoteState.Heartbeats.Select(item => (item.Tenant, (string)item.Body["syncStatus"]!)));
            // After the heartbeat, carga_geral is only queued at the stub for Tenant1; nothing has
            // been reported as done yet.
            Assert.Equal([Tenant1], env.RemoteState.CargaGeralQueue);
        }

        // A single tick has to both take the queued full load and send a heartbeat with the
        // cycle's outcome.
        await worker.RunCycleTickAsync(Activation, default);

        lock (env.RemoteState.Gate)
        {
            Assert.Equal((Tenant1, true), env.RemoteState.CargaGeralDone.Select(done => (done.Tenant, done.Success)).Single());
            Assert.Empty(env.RemoteState.CargaGeralQueue);
            // The last heartbeat, index ^1, is the one sent after the cycle, so its status
            // reflects the real result instead of the preview.
            Assert.Equal("success", (string)env.RemoteState.Heartbeats[^1].Body["syncStatus"]!);
        }
    }

    /// <summary>
    /// Commands that act on this machine: MixFiscal calls to the IntegracaoMix host on 5038, local
    /// diagnostics, and a start through the systemctl script kept in the stubs folder.
    /// </summary>
    [Fact]
    public async Task LocalCommandsReachIntegracaoMixTheDiagnosticsAndTheServiceManager()
    {
        await using var env = await TalneLorEnv.StartAsync();
        var worker = BuildWorker(env);
        var units = Directory.CreateDirectory(Path.Combine(_root, "units")).FullName;
        // The systemctl script keeps each unit's state in a file named after the unit, so VallaNix
        // starts out inactive.
        File.WriteAllText(Path.Combine(units, "VallaNix"), "inactive");
        TalneLorEnv.UseSystemctlStandIn(units);
        using var http = new HttpClient();
        // A branch for Tenant1 is seeded on the shared IntegracaoMix host so the MixFiscal
        // commands have something to act on.
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches", new { branchId = "1", branchName = "Centro", branchCnpj = Tenant1, pendingItems = 4 });
        var runtime = await QueueAsync(env, "mixfiscal_runtime", new { targetCnpj = Tenant1, branchEnabled = true, token = "token-mixfiscal" });
        // expiresAt is five minutes ahead, so the operation is still valid when the heartbeat runs
        // it.
        var operation = await QueueAsync(env, "mixfiscal_operation",
            new { targetCnpj = Tenant1, action = "send_products", operationId = Guid.NewGuid().ToString("N"), expiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        var report = await QueueAsync(env, "mixfiscal_review_report", new { targetTenantCnpj = Tenant1, reportKind = "divergences" });
        var mixDiagnostics = await QueueAsync(env, "mixfiscal_diagnostics",
            new { targetCnpj = Tenant1, fromUtc = DateTimeOffset.UtcNow.AddHours(-1), toUtc = DateTimeOffset.UtcNow.AddMinutes(1) });
        var diagnostics = await QueueAsync(env, "diagnostics");
        var start = await QueueAsync(env, "service", new { serviceName = "VallaNix", action = "start" });

        await worker.SendManagementHeartbeatAsync(Activation, default);

        // Each answer carries its handler's result; the contents are the handlers' own tests'.
        foreach (var id in new[] { runtime, operation, report, mixDiagnostics, diagnostics, start })
        {
            Assert.True((bool)Answer(env, id)["success"]!, (string?)Answer(env, id)["error"]);
            Assert.NotNull(Answer(env, id)["result"]);
        }
        Assert.Equal(("VallaNix", "running"), ((string)Answer(env, start)["result"]!["serviceName"]!, (string)Answer(env, start)["result"]!["status"]!));
        // The unit file now reads active, which shows the start reached the systemctl script and
        // not just the answer.
        Assert.Equal("active", File.ReadAllText(Path.Combine(units, "VallaNix")).Trim());
    }

    /// <summary>
    /// Three commands that must be refused with fixed messages, a cycle that must fail and be
    /// reported, and a heartbeat whose server is gone.
    /// </summary>
    [Fact]
    public async Task UnknownOrRejectedCommandsAnswerTheErrorAndAFailedCycleGoesOutAsLogs()
    {
        await using var env = await TalneLorEnv.StartAsync();
        var worker = BuildWorker(env);
        // Registers this table as failing at the stub, which the test expects to turn the cycle
        // into an error.
        env.RemoteState.FailingTables.Add("app_formas_pagamento");
        var unknown = await QueueAsync(env, "reiniciar_maquina");
        // The test expects this service and action pair to be refused rather than run.
        var service = await QueueAsync(env, "service", new { serviceName = "sshd", action = "stop" });
        // Neither value is a yyyy-MM-dd date, so the reload period cannot be parsed.
        var period = await QueueAsync(env, "bi_period_reload", new { startDate = "ontem", endDate = "hoje" });

        // Only a cycle tick is called here, and the test expects it to answer the queued commands
        // as well.
        await worker.RunCycleTickAsync(Activation, default);

        // A command that succeeded maps to an empty string, so an unexpected success shows up as a
        // mismatch in the list.
        Assert.Equal(
            [
                "Tipo de comando desconhecido: reiniciar_maquina.",
                "Servico ou acao invalidos para o comando de servico.",
                "Periodo invalido para o reprocessamento do BI."
            ],
            new[] { unknown, service, period }.Select(id => (bool)Answer(env, id)["success"]! ? "" : (string)Answer(env, id)["error"]!));
        lock (env.RemoteState.Gate)
        {
            var heartbeat = env.RemoteState.Heartbeats.First(item => item.Tenant == Tenant1).Body;
            Assert.Equal("error", (string)heartbeat["syncStatus"]!);
            var log = env.RemoteState.Logs.Single(item => item.Tenant == Tenant1).Body["logs"]!.AsArray().Single()!;
            // The single log entry for Tenant1 must repeat the heartbeat's syncError word for
            // word, at level error.
            Assert.Equal(((string)heartbeat["syncError"]!, "error"), ((string)log["message"]!, (string)log["level"]!));
            Assert.NotEmpty((string)heartbeat["syncError"]!);
        }

        // A sync server that stopped answering costs the heartbeat, not the engine.
        await env.Stubs.StopAsync();
        // No assertion follows: the test passes only if this call returns without throwing after
        // the stub host has stopped.
        await worker.SendManagementHeartbeatAsync(Activation, default);
    }
}
