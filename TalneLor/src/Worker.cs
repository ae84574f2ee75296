using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TalneLor.Compatibility;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.One;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;
using TalneLor.Sync;

namespace TalneLor;

/// <summary>
/// The engine's start: the compatibility report, the machine and instance ids and the activation
/// with One, which is the engine's licence: nothing syncs before it. Then RunActivatedAsync.
/// </summary>
public sealed partial class Worker : BackgroundService
{
    // How long a One heartbeat waits for the local diagnostics before it goes without them.
    private static readonly TimeSpan DiagnosticsBudget = TimeSpan.FromSeconds(20);
    private readonly EngineOptions _options;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly MachineIdentity _machineIdentity;
    private readonly InstanceIdentity _instanceIdentity;
    private readonly ActivationStateStore _activationStore;
    private readonly GestoresCredentialStore _credentialStore;
    private readonly GestoresCnpjDiscovery _cnpjDiscovery;
    private readonly GestoresVersionReader _versionReader;
    private readonly OneActivationClient _one;
    private readonly OneGestoresUserLoadSync _userLoadSync;
    private readonly RemoteEngineClient _remoteEngine;
    private readonly NativeSyncOrchestrator _orchestrator;
    private readonly UpwardNativeSync _upwardSync;
    private readonly LocalDiagnosticsReader _diagnosticsReader;
    private readonly MixFiscalReviewClient _mixFiscalReviewClient;
    private readonly MixFiscalRuntimeClient _mixFiscalRuntimeClient;
    private readonly RuntimeUpdateServiceControl _serviceControl;
    private readonly ConsoleTelemetry _telemetry;
    private readonly CompatibilityReporter _compatibilityReporter;
    private readonly ILogger<Worker> _logger;
    private readonly HeartbeatDiagnosticsSampler<LocalDiagnosticsSnapshot> _diagnosticsSampler = new();
    private string? _machineId;
    private string? _instanceId;
    // The last cycle's result, for the management heartbeat.
    private SyncCycleSummary? _lastSummary;
    private string? _lastSyncError;

    public Worker(
        EngineOptions options,
        IHostEnvironment environment,
        IHostApplicationLifetime lifetime,
        MachineIdentity machineIdentity,
        InstanceIdentity instanceIdentity,
        GestoresCredentialStore credentialStore,
        GestoresCnpjDiscovery cnpjDiscovery,
        GestoresVersionReader versionReader,
        OneActivationClient one,
        OneGestoresUserLoadSync userLoadSync,
        RemoteEngineClient remoteEngine,
        NativeSyncOrchestrator orchestrator,
        UpwardNativeSync upwardSync,
        LocalDiagnosticsReader diagnosticsReader,
        MixFiscalReviewClient mixFiscalReviewClient,
        MixFiscalRuntimeClient mixFiscalRuntimeClient,
        RuntimeUpdateServiceControl serviceControl,
        ConsoleTelemetry telemetry,
        CompatibilityReporter compatibilityReporter,
        ILogger<Worker> logger)
    {
        _options = options;
        _lifetime = lifetime;
        _machineIdentity = machineIdentity;
        _instanceIdentity = instanceIdentity;
        // activation-state.json lives beside instance.id, in the content root.
        _activationStore = new ActivationStateStore(environment.ContentRootPath);
        _credentialStore = credentialStore;
        _cnpjDiscovery = cnpjDiscovery;
        _versionReader = versionReader;
        _one = one;
        _userLoadSync = userLoadSync;
        _remoteEngine = remoteEngine;
        _orchestrator = orchestrator;
        _upwardSync = upwardSync;
        _diagnosticsReader = diagnosticsReader;
        _mixFiscalReviewClient = mixFiscalReviewClient;
        _mixFiscalRuntimeClient = mixFiscalRuntimeClient;
        _serviceControl = serviceControl;
        _telemetry = telemetry;
        _compatibilityReporter = compatibilityReporter;
        _logger = logger;
    }

    /// <summary>
    /// Read once and then cached for the Worker's lifetime, so every call to One carries the same
    /// id.
    /// </summary>
    private string MachineId => _machineId ??= _machineIdentity.GetOrCreate();

    private string InstanceId => _instanceId ??= _instanceIdentity.GetOrCreate();

    /// <summary>
    /// Runs before the activation is read, so the report and the credentials are written even on a
    /// machine that never activates.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _compatibilityReporter.WriteReportAsync(stoppingToken);
        await _credentialStore.EnsureAsync(stoppingToken);
        EngineActivationState? activation;
        try
        {
            // The record is read against this MachineId. Null means there is no record yet, and
            // that leads to ActivateAsync below.
            activation = await _activationStore.ReadAsync(MachineId, stoppingToken);
        }
        catch (InvalidDataException ex) when (ex.Message == "activation_state_recovery_required")
        {
            // A damaged record with no good copy is not "never activated": the engine stops.
            _telemetry.PrintError("Estado de ativacao corrompido e sem copia recuperavel (activation-state.json). Reative o GarrobexEngine com o token de ativacao do One.");
            // Stops the whole host, not only this worker. The return keeps RunActivatedAsync from
            // starting.
            _lifetime.StopApplication();
            return;
        }

        // One is asked only when no stored record exists. A stored activation is reused without
        // contacting One.
        activation ??= await ActivateAsync(stoppingToken);
        await RunActivatedAsync(activation, stoppingToken);
    }

    /// <summary>
    /// Asks One until it activates this machine; the record is saved with its MachineId.
    /// </summary>
    private async Task<EngineActivationState> ActivateAsync(CancellationToken stoppingToken)
    {
        // Retries wait as long as a sync interval, with a floor of one minute. An interval of 0 or
        // -5 gives 1 min.
        var retry = TimeSpan.FromMinutes(Math.Max(1, _options.SyncIntervalMinutes));
        while (true)
        {
            try
            {
                // The CNPJs and the version are read again on every attempt, so each retry sends
                // current data.
                var cnpjs = await _cnpjDiscovery.GetActiveCnpjsAsync(stoppingToken);
                var version = await _versionReader.ReadAsync(stoppingToken);
                var activation = await _one.ActivateAsync(MachineId, InstanceId, cnpjs, version, stoppingToken);
                // The record is saved before returning. If the save throws, the next attempt asks
                // One again.
                await _activationStore.SaveAsync(activation, stoppingToken);
                _telemetry.PrintProgress("Ativacao confirmada pelo One.");
                return activation;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _telemetry.PrintError($"Ativacao nao concluida ({ex.Message}). Nova tentativa em {retry.TotalMinutes:0} min; a sincronizacao so inicia com o motor ativado.");
            }

            // Throws when stoppingToken is cancelled, which ends the activation loop during
            // shutdown.
            await Task.Delay(retry, stoppingToken);
        }
    }

    /// <summary>
    /// Everything that runs once the engine is activated: the banner, the initial users load, the
    /// cycle every SyncIntervalMinutes (or once with RunOnce), the prices and AppHub lanes and the
    /// heartbeats.
    /// </summary>
    public async Task RunActivatedAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        // Configured once up front. Without a usable URL the cycle pauses until a One heartbeat
        // supplies one.
        ConfigureRemote(activation);
        // Stays empty when Gestores cannot be read, so the banner still prints.
        IReadOnlyList<string> cnpjs = [];
        try
        {
            cnpjs = await _cnpjDiscovery.GetActiveCnpjsAsync(stoppingToken);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "CNPJs ativos do Gestores nao lidos.");
        }

        _telemetry.PrintStartup(activation, _options, cnpjs);
        // A failed users load is only logged. The cycles start regardless.
        await SendInitialUsersLoadAsync(activation, stoppingToken);
        // RunOnce runs a single tick, including its heartbeats, and then stops the host. The other
        // lanes never start.
        if (_options.RunOnce)
        {
            await RunCycleTickAsync(activation, stoppingToken);
            _lifetime.StopApplication();
            return;
        }

        // The lanes read the current activation, which a One heartbeat may replace. The prices and
        // AppHub lanes write into Gestores, so they run only with the upward sync on.
        var lanes = new List<Task> { RunCyclesAsync() };
        if (_options.SyncUpEnabled)
        {
            lanes.Add(RunLaneAsync(TimeSpan.FromMinutes(Math.Max(1, _options.SyncPricesIntervalMinutes)), ct => RunPricesTickAsync(activation, ct), stoppingToken));
        }

        if (_options.SyncUpEnabled && _options.AppHubInventoryImmediateEnabled)
        {
            // Measured in seconds, not minutes, with a floor of one second.
            lanes.Add(RunLaneAsync(TimeSpan.FromSeconds(Math.Max(1, _options.AppHubInventoryImmediateIntervalSeconds)), ct => RunAppHubTickAsync(activation, ct), stoppingToken));
        }

        // The lanes run until stoppingToken is cancelled. Their timers then throw, and that ends
        // WhenAll.
        await Task.WhenAll(lanes);

        async Task RunCyclesAsync()
        {
            // The do/while runs the first cycle at once. PeriodicTimer buffers at most one tick,
            // so a cycle longer than the interval is followed by one cycle, not a backlog.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, _options.SyncIntervalMinutes)));
            do
            {
                // Writes back into the captured activation, which is the value the prices and
                // AppHub lambdas read on their next tick.
                activation = await RunCycleTickAsync(activation, stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
    }

    /// <summary>
    /// One cycle when the sync server answers, then the One and management heartbeats; returns the
    /// activation, with the sync server settings One may have sent.
    /// </summary>
    internal async Task<EngineActivationState> RunCycleTickAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        // When no URL is configured the cycle is skipped, but the heartbeats below still run. That
        // is how One can deliver the URL.
        if (!_remoteEngine.IsConfigured)
        {
            _telemetry.PrintWaitingRemoteEngine("URL do servidor de sincronizacao nao configurada; ciclo pausado, heartbeat ao One ativo.");
        }
        else if (!await _remoteEngine.CheckAvailabilityAsync(stoppingToken))
        {
            // _lastSummary keeps the previous cycle's result. Only the error changes.
            _lastSyncError = "RemoteEngine indisponivel.";
            _telemetry.PrintWaitingRemoteEngine("RemoteEngine indisponivel; nova tentativa no proximo ciclo.");
        }
        else
        {
            try
            {
                _lastSummary = await _orchestrator.RunCycleAsync(activation, stoppingToken);
                // A successful cycle may carry a null Error, which clears the error left by an
                // earlier tick.
                _lastSyncError = _lastSummary.Error;
                _telemetry.PrintCycle(_lastSummary, _options.SyncIntervalMinutes);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Cleared so the management heartbeat does not report a summary from before the
                // failure.
                _lastSummary = null;
                _lastSyncError = ex.Message;
                _telemetry.PrintError("Ciclo de sincronizacao falhou: " + ex.Message);
            }
        }

        // Reached on all three paths. The returned activation may carry new sync server settings.
        activation = await SendOneHeartbeatAsync(activation, stoppingToken);
        // Receives the activation as updated by the One heartbeat.
        await SendManagementHeartbeatAsync(activation, stoppingToken);
        return activation;
    }

    internal async Task RunPricesTickAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        var results = await _upwardSync.RunPricesOnlyAsync(activation, stoppingToken);
        // Only failures are printed. Successful modules stay silent.
        foreach (var failed in results.Where(result => !result.Success))
        {
            _telemetry.PrintError($"Precos: {failed.Module}: {failed.Error}");
        }
    }

    private async Task RunAppHubTickAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        var result = await _upwardSync.RunAppHubInventoryImmediateAsync(activation, stoppingToken);
        if (!result.Success)
        {
            _telemetry.PrintError($"AppHub: {result.Error}");
        }
    }

    /// <summary>
    /// A lane ticks only while the sync server is configured.
    /// </summary>
    private async Task RunLaneAsync(TimeSpan interval, Func<CancellationToken, Task> tick, CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(interval);
        // The first tick comes one interval after start, unlike the cycle lane, which runs at
        // once.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Checked on every tick, so a lane resumes by itself once a heartbeat configures the
            // server.
            if (!_remoteEngine.IsConfigured) continue;
            try
            {
                await tick(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _telemetry.PrintError(ex.Message);
            }
        }
    }

    private void ConfigureRemote(EngineActivationState activation)
    {
        // A false result means there is no usable URL. Only the message is shown, and the engine
        // keeps running.
        if (!_remoteEngine.Configure(_options, activation))
        {
            _telemetry.PrintWaitingRemoteEngine("Servidor de sincronizacao sem URL utilizavel; o ciclo aguarda a URL enviada pelo One.");
        }
    }

    private async Task SendInitialUsersLoadAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        try
        {
            var response = await _userLoadSync.RunAsync(activation, InstanceId, stoppingToken);
            if (!response.Success)
            {
                _logger.LogWarning("Carga inicial de usuarios do Gestores nao aceita pelo One: {Error}", response.Error);
            }
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Carga inicial de usuarios do Gestores nao enviada ao One.");
        }
    }

    /// <summary>
    /// The One heartbeat carries the local diagnostics (single flight, within the budget). When One
    /// sends other sync server settings, they are saved and the client configured again.
    /// </summary>
    private async Task<EngineActivationState> SendOneHeartbeatAsync(EngineActivationState activation, CancellationToken stoppingToken)
    {
        try
        {
            // The diagnostics read is bounded by DiagnosticsBudget. When the read yields nothing,
            // snapshot is null and the heartbeat is sent without diagnostics.
            var snapshot = await _diagnosticsSampler.ReadAsync(ct => _diagnosticsReader.ReadAsync(activation, ct), DiagnosticsBudget, stoppingToken);
            var remote = await _one.SendHeartbeatAsync(activation, InstanceId, MachineId, snapshot?.ForTenant(activation.TenantCnpj ?? string.Empty), stoppingToken);
            // Null means One sent no settings. Settings equal to the current ones cause no write
            // and no reconfiguration.
            if (remote is not null && remote != activation.RemoteEngine)
            {
                activation = activation with { RemoteEngine = remote };
                // Saved before the client is reconfigured, so a restart also starts with the new
                // settings.
                await _activationStore.SaveAsync(activation, stoppingToken);
                ConfigureRemote(activation);
            }
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Heartbeat do One nao enviado.");
        }

        return activation;
    }
}
