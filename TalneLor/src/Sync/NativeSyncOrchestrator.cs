/*
 * Runs one sync cycle for an activation. It first asks the remote engine whether a full load
 * (carga geral) is in progress for one of this activation's tenants. If so, and down sync is
 * enabled, it runs every downward branch; otherwise it runs only the operational catalogs plus
 * live BI data. It then reports that full load to the remote as completed or failed, runs the
 * upward sync, and folds every module result into one summary. The BI item catalog refresh is
 * throttled by a per-instance timestamp that is updated only when both catalog modules succeed.
 * Preview, user-only sync and BI period reload reuse the same decision and summary shape.
 */
using Microsoft.Extensions.Logging;
using TalneLor.Compatibility;
using TalneLor.Contracts;
using TalneLor.Runtime;
using TalneLor.RemoteEngine;

namespace TalneLor.Sync;

public sealed class NativeSyncOrchestrator
{
    private readonly ILogger<NativeSyncOrchestrator> _logger;
    private readonly EngineOptions _options;
    private readonly DownwardNativeSync _downwardSync;
    private readonly UpwardNativeSync _upwardSync;
    private readonly RemoteEngineClient _remoteEngine;
    /// <summary>
    /// MinValue makes the first interval check pass, so the first cycle that is not a full sync
    /// refreshes the BI item catalog. The value lives only in this instance's memory.
    /// </summary>
    private DateTime _lastBiItemCatalogRefreshUtc = DateTime.MinValue;

    public NativeSyncOrchestrator(
        ILogger<NativeSyncOrchestrator> logger,
        EngineOptions options,
        DownwardNativeSync downwardSync,
        UpwardNativeSync upwardSync,
        RemoteEngineClient remoteEngine)
    {
        _logger = logger;
        _options = options;
        _downwardSync = downwardSync;
        _upwardSync = upwardSync;
        _remoteEngine = remoteEngine;
    }

    public async Task<SyncCycleSummary> RunCycleAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Ciclo nativo V2 iniciado para tenant {TenantCnpj}. Modulos no contrato: {DownCount} descendentes, {UpCount} ascendentes.",
            activation.TenantCnpj,
            LegacyEngineContract.DownTables.Count,
            LegacyEngineContract.UpTables.Count);

        // A missing status, or one with Success not true, is treated as no full load for this
        // tenant.
        var cargaGeral = await _remoteEngine.GetCargaGeralStatusAsync(cancellationToken);
        var isCargaGeralForThisTenant = cargaGeral?.Success == true
            && cargaGeral.InProgress
            && IsTenantAuthorizedForActivation(cargaGeral.CurrentTenantCnpj, activation);
        // Used only when isCargaGeralForThisTenant is true, and then it holds the CNPJ exactly as
        // the status sent it, not the digits-only form.
        var cargaGeralTenantCnpj = cargaGeral?.CurrentTenantCnpj ?? string.Empty;

        IReadOnlyList<SyncModuleResult> results;
        try
        {
            // When SyncDownEnabled is off this returns false, so the else branch below still runs
            // the operational catalogs and live BI.
            var runFullDownSync = ShouldRunFullDownSync(isCargaGeralForThisTenant);
            if (_options.SyncDownEnabled && runFullDownSync)
            {
                results = await _downwardSync.RunAllBranchesAsync(activation, cancellationToken);
                // A full run also resets the catalog timer if both BI item catalog modules
                // succeeded in it.
                MarkBiItemCatalogRefreshIfSuccessful(results);
            }
            else
            {
                _logger.LogInformation(
                    "Sync descendente completo ignorado neste ciclo. Carga geral solicitada: {CargaGeral}. Rodando catalogos operacionais e dados vivos de BI.",
                    isCargaGeralForThisTenant);
                var refreshBiItemCatalog = ShouldRefreshBiItemCatalog();
                var operationalResults = await _downwardSync.RunOperationalCatalogBranchesAsync(activation, refreshBiItemCatalog, cancellationToken);
                // Marking only after a requested refresh keeps the interval measured from the last
                // refresh that actually ran.
                if (refreshBiItemCatalog)
                {
                    MarkBiItemCatalogRefreshIfSuccessful(operationalResults);
                }

                var biLiveResults = await _downwardSync.RunBiLiveBranchesAsync(activation, cancellationToken);
                results = operationalResults.Concat(biLiveResults).ToArray();
            }

            // The full load is marked complete only when the full path ran and no module failed.
            // The full path is skipped here only when down sync is disabled, and then the fixed
            // message below is sent.
            if (isCargaGeralForThisTenant)
            {
                var failedModules = results.Where(result => !result.Success).ToArray();
                if (failedModules.Length == 0 && runFullDownSync)
                {
                    await _remoteEngine.CompleteCargaGeralAsync(cargaGeralTenantCnpj, cancellationToken);
                }
                else
                {
                    // Example: "bi_visao_item: timeout; vendas: falha sem detalhe". With down sync
                    // disabled the full load never ran, so it fails as such.
                    var failedSummary = runFullDownSync
                        ? string.Join("; ", failedModules.Select(result => $"{result.Module}: {result.Error ?? "falha sem detalhe"}"))
                        : "Sync descendente desabilitado; carga geral nao executada.";
                    await _remoteEngine.FailCargaGeralAsync(cargaGeralTenantCnpj, failedSummary, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            if (isCargaGeralForThisTenant)
            {
                // CancellationToken.None lets the failure report go out even when the exception
                // came from cancelling the cycle's token. The rethrow then skips the upward sync
                // and the summary.
                await _remoteEngine.FailCargaGeralAsync(cargaGeralTenantCnpj, ex.Message, CancellationToken.None);
            }

            throw;
        }

        // The upward sync runs only after the downward part finishes without throwing. A failed
        // module result does not stop it.
        IReadOnlyList<SyncModuleResult> upResults;
        if (_options.SyncUpEnabled)
        {
            upResults = await _upwardSync.RunAllAsync(activation, cancellationToken);
        }
        else
        {
            upResults = [];
        }

        var allResults = results.Concat(upResults).ToArray();
        var okCount = allResults.Count(r => r.Success);
        var failCount = allResults.Count(r => !r.Success);
        var totalRecords = allResults.Sum(r => r.Records);

        _logger.LogInformation("Ciclo nativo V2 concluido: {Success} modulo(s) ok, {Failed} falha(s), {Records} registro(s).", okCount, failCount, totalRecords);

        var firstError = allResults.FirstOrDefault(result => !result.Success)?.Error;
        // The status is "error" if any module failed. firstError comes from the first failed
        // result, downward results before upward ones, and can be null when that result carries no
        // Error.
        return new SyncCycleSummary(okCount, failCount, totalRecords, failCount == 0 ? "success" : "error", firstError);
    }

    /// <summary>
    /// Applies the same decision as RunCycleAsync without running anything, returning "carga_geral"
    /// or "bi_live_sync". The status is fetched again, so the next real cycle can decide
    /// differently if the remote changes in between.
    /// </summary>
    public async Task<SyncCyclePreview> PreviewNextCycleAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        var isCargaGeral = await IsCargaGeralForThisTenantAsync(activation, cancellationToken);
        var runFullDownSync = ShouldRunFullDownSync(isCargaGeral);
        return new SyncCyclePreview(runFullDownSync, isCargaGeral, runFullDownSync ? "carga_geral" : "bi_live_sync");
    }

    public async Task<SyncCycleSummary> RunGestoresUsersSyncAsync(
        EngineActivationState activation,
        string targetTenantCnpj,
        CancellationToken cancellationToken)
    {
        // Only the Gestores users branch runs; full-load reporting and the upward sync are not
        // touched.
        var results = await _downwardSync.RunGestoresUsersAsync(activation, targetTenantCnpj, cancellationToken);
        var failCount = results.Count(result => !result.Success);
        return new SyncCycleSummary(
            results.Count - failCount,
            failCount,
            results.Sum(result => result.Records),
            failCount == 0 ? "success" : "error",
            results.FirstOrDefault(result => !result.Success)?.Error);
    }

    public async Task<SyncCycleSummary> RunBiPeriodReloadAsync(
        EngineActivationState activation,
        DateTime startDate,
        DateTime endDate,
        IReadOnlyList<string> targetTenantCnpjs,
        CancellationToken cancellationToken)
    {
        var results = await _downwardSync.RunBiPeriodBranchesAsync(activation, startDate, endDate, targetTenantCnpjs, cancellationToken);
        var okCount = results.Count(result => result.Success);
        var failCount = results.Count(result => !result.Success);
        var totalRecords = results.Sum(result => result.Records);
        var firstError = results.FirstOrDefault(result => !result.Success)?.Error;

        // If tenants were requested but no branch result came back, the run counts as one failure.
        // For example, two requested CNPJs with no authorized branch give ok 0, fail 1, status
        // "error". An empty request with no results stays "success".
        if (targetTenantCnpjs.Count > 0 && results.Count == 0)
        {
            failCount = 1;
            firstError = "Nenhuma filial autorizada foi encontrada para o reprocessamento do BI.";
        }

        return new SyncCycleSummary(okCount, failCount, totalRecords, failCount == 0 ? "success" : "error", firstError);
    }

    /// <summary>
    /// Keeps digits only, so "12.345-6" becomes "123456"; null becomes "".
    /// </summary>
    private static string OnlyDigits(string? value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private async Task<bool> IsCargaGeralForThisTenantAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        var cargaGeral = await _remoteEngine.GetCargaGeralStatusAsync(cancellationToken);
        return cargaGeral?.Success == true
            && cargaGeral.InProgress
            && IsTenantAuthorizedForActivation(cargaGeral.CurrentTenantCnpj, activation);
    }

    /// <summary>
    /// The status CNPJ must have exactly 14 digits after stripping. It is matched against
    /// activation.TenantCnpjs, ignoring entries that do not have 14 digits. Only when no valid
    /// entry remains is it compared with activation.TenantCnpj. For example, a list holding only
    /// "abc" falls back to the single CNPJ.
    /// </summary>
    private static bool IsTenantAuthorizedForActivation(string tenantCnpj, EngineActivationState activation)
    {
        var normalized = OnlyDigits(tenantCnpj);
        if (normalized.Length != 14)
        {
            return false;
        }

        var authorizedCnpjs = (activation.TenantCnpjs ?? [])
            .Select(OnlyDigits)
            .Where(cnpj => cnpj.Length == 14)
            .ToHashSet(StringComparer.Ordinal);
        if (authorizedCnpjs.Count == 0)
        {
            var activationCnpj = OnlyDigits(activation.TenantCnpj);
            return activationCnpj.Length == 14 && string.Equals(normalized, activationCnpj, StringComparison.Ordinal);
        }

        return authorizedCnpjs.Contains(normalized);
    }

    private bool ShouldRunFullDownSync(bool isCargaGeralForThisTenant)
    {
        if (!_options.SyncDownEnabled)
        {
            return false;
        }

        // Fora do pedido carga_geral, o ciclo roda so catalogos operacionais + dados vivos de BI,
        // sem reler historico de vendas/itens.
        return isCargaGeralForThisTenant;
    }

    private bool ShouldRefreshBiItemCatalog()
    {
        // The interval is raised to at least one minute, so a zero or negative setting allows a
        // refresh whenever a minute has passed.
        var intervalMinutes = Math.Max(1, _options.SyncDownFullIntervalMinutes);
        return DateTime.UtcNow - _lastBiItemCatalogRefreshUtc >= TimeSpan.FromMinutes(intervalMinutes);
    }

    private void MarkBiItemCatalogRefreshIfSuccessful(IReadOnlyList<SyncModuleResult> results)
    {
        var catalogModules = new[] { "bi_visao_item", "bi_item_movimentos_mensais" };
        var catalogResults = results.Where(result => catalogModules.Contains(result.Module, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Both module names must appear, compared ignoring case, and every result for them must
        // succeed. Results with only bi_visao_item, even if it succeeded, leave the timestamp
        // unchanged.
        if (catalogModules.All(module => catalogResults.Any(result => result.Module.Equals(module, StringComparison.OrdinalIgnoreCase)))
            && catalogResults.All(result => result.Success))
        {
            _lastBiItemCatalogRefreshUtc = DateTime.UtcNow;
        }
    }
}
