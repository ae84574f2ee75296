using System.Globalization;
using System.Text.Json;
using Garrobex.Integration;
using TalneLor.Contracts;
using TalneLor.Runtime;
using TalneLor.Sync;

namespace TalneLor;

/// <summary>
/// The remote engine's management plane: the heartbeat per tenant, the commands it hands back,
/// each answered with its result or error, and the last cycle's failures as logs.
/// </summary>
public sealed partial class Worker
{
    /// <summary>
    /// Web defaults write camelCase names and read them in any case. They serve both the result
    /// round trip and the MixFiscal diagnostic request.
    /// </summary>
    private static readonly JsonSerializerOptions CommandJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Called after each cycle tick, so the last cycle's failure goes out once as a log.
    /// </summary>
    internal async Task SendManagementHeartbeatAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        // One entry is built per heartbeat and sent to every tenant. Its timestamp is the send
        // time, not the time of the failure.
        Dictionary<string, object?>[] logs = _lastSyncError is null
            ? []
            : [new() { ["level"] = "error", ["source"] = "sync_cycle", ["message"] = _lastSyncError, ["timestamp"] = DateTimeOffset.UtcNow }];
        // A sync server that does not answer costs this heartbeat, never the engine.
        try
        {
            // The status is "error" when the last cycle failed, else the last summary's. The next
            // cycle is previewed only when no cycle has ended yet. The preview sits inside the
            // try, so its failure also costs only this heartbeat.
            var syncStatus = _lastSyncError is not null ? "error"
                : _lastSummary?.Status ?? (await _orchestrator.PreviewNextCycleAsync(activation, cancellationToken)).Status;
            // Tenants go one at a time. A failure on one ends this heartbeat for the tenants after
            // it.
            foreach (var tenant in ManagementTenants(activation))
            {
                await SendManagementHeartbeatAsync(activation, tenant, syncStatus, logs, cancellationToken);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Heartbeat de gestao ao RemoteEngine nao enviado.");
        }
    }

    private async Task SendManagementHeartbeatAsync(
        EngineActivationState activation,
        string tenant,
        string syncStatus,
        IReadOnlyList<Dictionary<string, object?>> logs,
        CancellationToken cancellationToken)
    {
        var heartbeat = await _remoteEngine.SendManagementHeartbeatAsync(
            tenant, InstanceId, MachineId, Environment.MachineName, LocalIpAddress(), syncStatus, _lastSyncError ?? string.Empty,
            null, _options.SyncIntervalMinutes, cancellationToken);
        foreach (var command in heartbeat.PendingCommands)
        {
            // A command without a payload gives a Null element, for which Text returns null for
            // every name.
            var payload = JsonSerializer.SerializeToElement(command.GetValueOrDefault("payload"));
            var type = command.GetValueOrDefault("type")?.ToString();
            // A command whose id is not an integer cannot be answered, so it is skipped without a
            // result.
            if (!int.TryParse(command.GetValueOrDefault("id")?.ToString(), out var commandId))
            {
                _logger.LogWarning("Comando de gestao sem id recebido do RemoteEngine ({CommandType}); ignorado.", type);
                continue;
            }

            (bool Success, object? Result, string? Error) outcome;
            try
            {
                // A command that throws is answered as a failure with its message. Once the token
                // is cancelled the exception propagates, and no result is sent.
                outcome = await RunManagementCommandAsync(activation, tenant, type, payload, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                outcome = (false, null, ex.Message);
            }

            _logger.LogInformation("Comando de gestao {CommandId} ({CommandType}) do tenant {TenantCnpj}: {Outcome}.",
                commandId, type, tenant, outcome.Success ? "concluido" : outcome.Error);
            // The round trip turns anonymous objects and records into a plain dictionary with
            // camelCase keys. The values arrive as JsonElement.
            var result = outcome.Result is null ? null : JsonSerializer.SerializeToElement(outcome.Result, CommandJson).Deserialize<Dictionary<string, object?>>();
            // Each result goes out as soon as its command ends. A failed send ends the loop, and
            // the remaining commands and the logs are not sent.
            await _remoteEngine.SendManagementCommandResultAsync(tenant, commandId, outcome.Success, result, outcome.Error, cancellationToken);
        }

        if (logs.Count > 0)
        {
            await _remoteEngine.SendManagementLogsAsync(tenant, InstanceId, logs, cancellationToken);
        }
    }

    private async Task<(bool Success, object? Result, string? Error)> RunManagementCommandAsync(
        EngineActivationState activation,
        string tenant,
        string? type,
        JsonElement payload,
        CancellationToken cancellationToken)
    {
        switch (type)
        {
            // Acceptance requires a literal JSON true under "success". A missing answer, a string
            // "true" or false all count as refused.
            case "carga_geral":
                // The next RunCycleAsync runs the full load and completes or fails it.
                var started = await _remoteEngine.StartCargaGeralAsync(tenant, cancellationToken);
                var accepted = started?.GetValueOrDefault("success") is JsonElement { ValueKind: JsonValueKind.True };
                return (accepted, started, accepted ? null : started?.GetValueOrDefault("error")?.ToString() ?? "Carga geral recusada pelo RemoteEngine.");
            case "gestores_users":
                // Without targetTenantCnpj, the users sync runs for the tenant whose heartbeat
                // brought the command.
                return Outcome(await _orchestrator.RunGestoresUsersSyncAsync(activation, Text(payload, "targetTenantCnpj") ?? tenant, cancellationToken));
            case "bi_period_reload":
                // Both dates must parse with the invariant culture, or nothing runs.
                if (!DateTime.TryParse(Text(payload, "startDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var startDate) ||
                    !DateTime.TryParse(Text(payload, "endDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
                {
                    return (false, null, "Periodo invalido para o reprocessamento do BI.");
                }

                // A missing or non-array targetTenantCnpjs gives an empty list. A non-string item
                // gives its raw JSON text.
                var targets = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("targetTenantCnpjs", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Select(item => item.ToString()).ToArray()
                    : [];
                return Outcome(await _orchestrator.RunBiPeriodReloadAsync(activation, startDate, endDate, targets, cancellationToken));
            case "mixfiscal_review_report":
                var report = await _mixFiscalReviewClient.GenerateReportAsync(
                    Text(payload, "targetTenantCnpj") ?? tenant, cancellationToken, Text(payload, "reportKind") ?? "review_description");
                // The report file goes out as base64 inside the result. On failure only the error
                // is sent.
                return (report.Success, report.Success ? new { fileName = report.FileName, content = Convert.ToBase64String(report.Content!) } : null, report.Error);
            case "mixfiscal_runtime":
                var configured = await _mixFiscalRuntimeClient.ConfigureAsync(payload, cancellationToken);
                return (configured.Success, configured.Runtime, configured.Error);
            case "mixfiscal_operation":
                var operation = await _mixFiscalRuntimeClient.RunOperationAsync(payload, cancellationToken);
                return (operation.Success, operation.Runtime, operation.Error);
            case "mixfiscal_diagnostics":
                return await ReadMixFiscalDiagnosticsAsync(payload, cancellationToken);
            case "diagnostics":
                // Null means another read holds the sampler or DiagnosticsBudget ran out. On
                // success only this tenant's slice is returned.
                var snapshot = await _diagnosticsSampler.ReadAsync(token => _diagnosticsReader.ReadAsync(activation, token), DiagnosticsBudget, cancellationToken);
                return snapshot is null
                    ? (false, null, "Diagnostico local em andamento ou sem resposta no tempo limite.")
                    : (true, snapshot.ForTenant(tenant), null);
            case "service":
                var service = await ControlServiceAsync(Text(payload, "serviceName"), Text(payload, "action"), cancellationToken);
                return (service.Success, service, service.Success ? null : service.Message);
            default:
                return (false, null, $"Tipo de comando desconhecido: {type}.");
        }
    }

    private static async Task<(bool Success, object? Result, string? Error)> ReadMixFiscalDiagnosticsAsync(JsonElement payload, CancellationToken cancellationToken)
    {
        MixFiscalDiagnosticRequest? request;
        try
        {
            request = payload.Deserialize<MixFiscalDiagnosticRequest>(CommandJson);
        }
        catch (JsonException)
        {
            request = null;
        }

        // A payload of JSON null deserializes to null and gets the same answer as an unreadable
        // one.
        if (request is null)
        {
            return (false, null, "Parametros do diagnostico MixFiscal invalidos.");
        }

        // Without the local key no request is made to IntegracaoMix.
        var key = MixFiscalReviewClient.TryReadControlKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return (false, null, "A chave local do IntegracaoMix nao esta disponivel para o GarrobexEngine.");
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var remote = await MixFiscalDiagnosticsClient.ReadAsync(http, request, key, cancellationToken);
        // Local evidence is read and returned even when the remote gave nothing. Success depends
        // only on the remote diagnostic.
        var local = await MixFiscalLocalEvidenceReader.ReadAsync(request, cancellationToken);
        return (remote is not null, new { diagnostics = remote, localEvidence = local },
            remote is null ? "O IntegracaoMix nao devolveu um diagnostico MixFiscal valido." : null);
    }

    /// <summary>
    /// Starts, stops or restarts one of the services the local diagnostics list.
    /// </summary>
    private async Task<ServiceCommandResult> ControlServiceAsync(string? serviceName, string? action, CancellationToken cancellationToken)
    {
        // Only services the local diagnostics list can be controlled, matched by name in any case.
        // The action must be one of the three, in lower case.
        if (serviceName is null || !_diagnosticsReader.Services.Any(service => service.Name.Equals(serviceName, StringComparison.OrdinalIgnoreCase)) || action is not ("start" or "stop" or "restart"))
        {
            return new ServiceCommandResult(false, serviceName ?? string.Empty, "unknown", "Servico ou acao invalidos para o comando de servico.");
        }

        try
        {
            // Restart is a stop followed by a start. The state reported is read afterwards, so
            // success means the steps ran, not that the service is running.
            if (action is "stop" or "restart") await _serviceControl.StopAsync(serviceName, cancellationToken);
            if (action is "start" or "restart") await _serviceControl.StartAsync(serviceName, cancellationToken);
            var running = await _serviceControl.IsRunningAsync(serviceName, cancellationToken);
            return new ServiceCommandResult(true, serviceName, running ? "running" : "stopped", $"Servico {serviceName}: {action} concluido.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            // Only these exception types become a service result. Others reach the command loop,
            // which answers with their message.
            return new ServiceCommandResult(false, serviceName, "error", ex.Message);
        }
    }

    /// <summary>
    /// A command that ran a cycle succeeds only when no module failed.
    /// </summary>
    private static (bool Success, object? Result, string? Error) Outcome(SyncCycleSummary summary)
        => (summary.FailedModules == 0, summary, summary.Error);

    /// <summary>
    /// A value that is not a JSON string, a number for example, reads as null.
    /// </summary>
    private static string? Text(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// The main tenant is added last, and Distinct keeps the first occurrence. Only values that are
    /// 14 characters long after Digits are used.
    /// </summary>
    private static IEnumerable<string> ManagementTenants(EngineActivationState activation)
        => (activation.TenantCnpjs ?? []).Append(activation.TenantCnpj)
            .Select(MixFiscalRuntimeContract.Digits)
            .Where(cnpj => cnpj.Length == 14)
            .Distinct();

    /// <summary>
    /// The first IPv4 address of an active, non-loopback adapter; empty when there is none.
    /// </summary>
    private static string LocalIpAddress()
        => LocalDiagnosticsReader.ReadAdapters()
            .Where(adapter => adapter.Status == nameof(System.Net.NetworkInformation.OperationalStatus.Up))
            .SelectMany(adapter => adapter.Ipv4Addresses)
            .FirstOrDefault() ?? string.Empty;
}
