/*
 * Pushes BI and operational data for one or more branches from the local database to the remote
 * engine, one named module at a time. RunBiPeriodBranchesAsync picks the active branches allowed
 * by the tenant filters and, for each one, clears the remote period and then resends it. The live
 * path either runs incremental and paged modules or, on a forced refresh, resends every month that
 * has data. Three module runners wrap a loader, split its records into batches of
 * BatchSizeFor(module) and send them through SyncDownWithRetryAsync. Each runner turns any
 * exception into a failed SyncModuleResult, so the next module still runs. All callers append to
 * one shared results list, and completion messages summarise only the slice appended after a saved
 * start index.
 */
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System.Globalization;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Returns one result per module run, in order, for all selected branches together; an empty
    /// list means no branch matched. Branches are processed one after another, and each branch's
    /// modules finish before the next branch begins.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunBiPeriodBranchesAsync(
        EngineActivationState activation,
        DateTime startDate,
        DateTime endDate,
        IReadOnlyList<string> targetTenantCnpjs,
        CancellationToken cancellationToken
    )
    {
        var results = new List<SyncModuleResult>();
        // With no active branches at all, the method stops before any tenant filtering or remote
        // call.
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        if (branches.Count == 0)
        {
            _logger.LogWarning("Nenhuma filial ativa encontrada no Gestores.");
            return results;
        }

        // Requested CNPJs are reduced to digits, and only 14-digit values are kept, so a formatted
        // value such as "12.345.678/0001-90" matches "12345678000190". Malformed entries are
        // dropped silently. A request made only of malformed values therefore behaves like no
        // request and falls back to the activation list.
        var requestedTenants = targetTenantCnpjs
            .Select(BranchRules.OnlyDigits)
            .Where(cnpj => cnpj.Length == 14)
            .ToHashSet(StringComparer.Ordinal);
        var activationTenants = ResolveTenantFilters(activation);
        // Tenant filter rules: with no requested tenants the activation list applies; with no
        // activation list the requested set applies; with both, only their intersection. An empty
        // result selects every active branch only when no tenant was requested.
        var tenantFilters = requestedTenants.Count == 0
            ? activationTenants
            : activationTenants.Count == 0
                ? requestedTenants
                : requestedTenants.Where(activationTenants.Contains).ToHashSet(StringComparer.Ordinal);
        // The && binds tighter than ||. With requested {A} and activation {B}, the intersection is
        // empty and requestedTenants is non-empty, so no branch passes. That case reaches the
        // warning below instead of syncing every branch.
        var selectedBranches = branches
            .Where(branch => tenantFilters.Count == 0 && requestedTenants.Count == 0 || tenantFilters.Contains(branch.Cnpj))
            .ToArray();
        if (selectedBranches.Length == 0)
        {
            // When the filter set is empty, the log shows the activation tenant's digits instead
            // of an empty list.
            _logger.LogWarning(
                "Nenhuma filial ativa encontrada no Gestores para os tenants {TenantCnpjs}.",
                FormatTenantFilters(tenantFilters, activation.TenantCnpj)
            );
            return results;
        }

        foreach (var branch in selectedBranches)
        {
            // Each branch's modules and its clear call use the same tenant, so the clear and the
            // resend land under one remote tenant.
            var tenantCnpj = ResolveRemoteTenantCnpj(activation, branch);
            _logger.LogInformation(
                "Reprocessamento BI: filial {CodFilial}, tenant operacional {TenantCnpj}, CNPJ filial {BranchCnpj}, periodo {StartDate:yyyy-MM-dd} a {EndDate:yyyy-MM-dd}.",
                branch.CodFilial,
                tenantCnpj,
                branch.Cnpj,
                startDate,
                endDate
            );
            // The remote period is cleared before the modules resend it. If a module later fails,
            // that branch's period stays cleared on the remote side until another run succeeds.
            await _remoteEngine.ClearBiPeriodAsync(branch.CodFilial, startDate, endDate, tenantCnpj, cancellationToken);
            await RunBiPeriodModulesAsync(results, branch.CodFilial, tenantCnpj, startDate, endDate, cancellationToken);
        }

        return results;
    }

    /// <summary>
    /// A null TenantCnpjs list is treated as empty and normalised the same way as requested
    /// tenants: digits only, and 14 digits long.
    /// </summary>
    private static HashSet<string> ResolveTenantFilters(EngineActivationState activation)
    {
        return (activation.TenantCnpjs ?? [])
            .Select(BranchRules.OnlyDigits)
            .Where(cnpj => cnpj.Length == 14)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The filters are sorted ordinally before joining, so the same set always logs the same text,
    /// for example "111...,222...".
    /// </summary>
    private static string FormatTenantFilters(HashSet<string> tenantFilters, string activationTenant)
    {
        return tenantFilters.Count == 0
            ? BranchRules.OnlyDigits(activationTenant)
            : string.Join(",", tenantFilters.OrderBy(cnpj => cnpj));
    }

    /// <summary>
    /// A valid 14-digit activation tenant takes priority for every branch. The branch's own CNPJ is
    /// used only when the activation tenant is missing or malformed.
    /// </summary>
    private static string ResolveRemoteTenantCnpj(EngineActivationState activation, BranchInfo branch)
    {
        var activationTenant = BranchRules.OnlyDigits(activation.TenantCnpj);
        return activationTenant.Length == 14
            ? activationTenant
            : branch.Cnpj;
    }

    /// <summary>
    /// A forced refresh goes through the monthly full load and returns early. Past that point
    /// forceFullRefresh is false, so every loader below receives false. Module order is sales,
    /// payments, items, outgoing notes, the reconcile step, outgoing note items, incoming notes,
    /// stock, then payables and receivables.
    /// </summary>
    private async Task RunBiLiveModulesAsync(
        List<SyncModuleResult> results,
        int codFilial,
        string tenantCnpj,
        bool forceFullRefresh,
        CancellationToken cancellationToken
    )
    {
        if (forceFullRefresh)
        {
            await RunBiFullModulesByMonthAsync(results, codFilial, tenantCnpj, cancellationToken);
            return;
        }

        results.Add(await RunModuleAsync(
            "bi_vendas",
            "app_vendas",
            () => GetVendasAsync(codFilial, tenantCnpj, forceFullRefresh, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        // Payments and items are paged by a cursor over their id field, so a large result is never
        // loaded into memory at once.
        results.Add(await RunPagedModuleAsync(
            "bi_vendas_pagamentos",
            "app_vendas_pagamentos",
            "id_vd_pgto_gestores",
            (batchSize, cursor) => QueryVendaPagamentoPageAsync(codFilial, tenantCnpj, cursor, forceFullRefresh, batchSize, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunPagedModuleAsync(
            "bi_vendas_itens",
            "app_vendas_itens",
            "id_vd_prod_gestores",
            (batchSize, cursor) => ExtractProdutoVendasAsync(codFilial, tenantCnpj, batchSize, forceFullRefresh, cursor, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        // Outgoing notes load only rows newer than the remote watermark for app_nota_saida, less
        // the two-minute overlap in RunIncrementalModuleAsync.
        results.Add(await RunIncrementalModuleAsync(
            "nota_saida",
            "app_nota_saida",
            since => GetNotaSaidaAsync(codFilial, tenantCnpj, since, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        // Runs after outgoing notes are sent and before their items. This call is not wrapped like
        // the module runners, so an exception here ends the live run and skips every module after
        // it.
        await ReconcileNotasSaidaMissingFromGestoresAsync(codFilial, tenantCnpj, cancellationToken);

        results.Add(await RunIncrementalModuleAsync(
            "nota_saida_itens",
            "app_nota_saida_itens",
            since => GetNotaSaidaItensAsync(codFilial, tenantCnpj, since, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunIncrementalModuleAsync(
            "nota_entrada",
            "app_nota_entrada",
            since => GetNotaEntradaAsync(codFilial, since, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "estoque",
            "app_produtos_estoque",
            () => GetEstoqueAsync(codFilial, null, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_pagar",
            "app_contas_pagar",
            () => GetContasPagarAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_receber",
            "app_contas_receber",
            () => GetContasReceberAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));
    }

    /// <summary>
    /// These loaders take no branch code, so identity data is sent whole, under the given tenant,
    /// each time this runs.
    /// </summary>
    private async Task RunIdentityModulesAsync(
        List<SyncModuleResult> results,
        string tenantCnpj,
        CancellationToken cancellationToken
    )
    {
        results.Add(await RunModuleAsync(
            "vendedores",
            "app_vendedores",
            () => GetVendedoresAsync(cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "seg_usuarios",
            "app_usuarios",
            () => GetSegUsuariosAsync(cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "seg_usuario_filial",
            "app_usuario_filial",
            () => GetSegUsuarioFilialAsync(cancellationToken),
            tenantCnpj,
            cancellationToken
        ));
    }

    /// <summary>
    /// A month row starts on day 1, and its end is the next month's first day minus one day: a
    /// February start in a leap year ends on day 29, an April start on day 30. Payables and
    /// receivables are sent once, after all months, not once per month.
    /// </summary>
    private async Task RunBiFullModulesByMonthAsync(
        List<SyncModuleResult> results,
        int codFilial,
        string tenantCnpj,
        CancellationToken cancellationToken
    )
    {
        var months = await GetBiFullLoadMonthsAsync(codFilial, cancellationToken);
        // With no months found, the method returns before the payables and receivables modules, so
        // those are not sent either.
        if (months.Count == 0)
        {
            _consoleTelemetry.PrintProgress($"Carga geral BI: nenhuma venda/nota encontrada para filial {codFilial}.");
            _logger.LogInformation(
                "Carga geral BI: nenhuma venda/nota encontrada para filial {CodFilial}, tenant {TenantCnpj}.",
                codFilial,
                tenantCnpj
            );
            return;
        }

        foreach (var month in months)
        {
            var startDate = month.Month;
            var endDate = startDate.AddMonths(1).AddDays(-1);
            // The pt-BR "N2" format uses a dot for thousands and a comma for decimals, so 1234.5
            // prints as "1.234,50".
            _consoleTelemetry.PrintProgress($"Enviando carga geral de {startDate:MM/yyyy} para o BI - filial {codFilial}, vendas {month.SalesCount}, total {month.SalesTotal.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}.");
            _logger.LogInformation(
                "Enviando carga geral de {Month:MM/yyyy} para o BI: filial {CodFilial}, tenant {TenantCnpj}, vendas {SalesCount}, total {SalesTotal}.",
                startDate,
                codFilial,
                tenantCnpj,
                month.SalesCount,
                month.SalesTotal
            );

            // Each month's completion message covers only the results appended from this index on.
            var resultStart = results.Count;
            await RunBiSalesAndFiscalPeriodModulesAsync(results, codFilial, tenantCnpj, startDate, endDate, cancellationToken);
            PrintBiPeriodCompletion(results, resultStart, codFilial, startDate, endDate, isFullLoad: true);
        }

        results.Add(await RunModuleAsync(
            "contas_pagar",
            "app_contas_pagar",
            () => GetContasPagarAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_receber",
            "app_contas_receber",
            () => GetContasReceberAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));
    }

    /// <summary>
    /// Builds the month list from three sources, so a month with only notes still appears, with
    /// zero sales. Only sales with situacao = 1 count toward vendas and total. The outer query sums
    /// per month: a month with rows (3 sales, 100) from sales and (0, 0) from notes becomes one row
    /// (3, 100). Null months are dropped, and rows come back in ascending month order.
    /// </summary>
    private async Task<IReadOnlyList<BiFullLoadMonth>> GetBiFullLoadMonthsAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(
            """
            select mes,
                   sum(vendas)::integer as vendas,
                   coalesce(sum(total), 0) as total
            from (
                select date_trunc('month', v.data)::date as mes,
                       count(*)::integer as vendas,
                       coalesce(sum(v.total), 0) as total
                from mv_venda v
                where v.cod_filial = @p0
                  and v.situacao = 1
                group by 1

                union all

                select date_trunc('month', ns.data_emissao)::date as mes,
                       0::integer as vendas,
                       0::numeric as total
                from mv_nota_saida ns
                where ns.cod_filial = @p0
                  and ns.modelo in ('55', '65')
                  and ns.data_emissao is not null
                group by 1

                union all

                select date_trunc('month', ne.data_lancamento)::date as mes,
                       0::integer as vendas,
                       0::numeric as total
                from mv_nota_entrada ne
                where ne.cod_filial = @p0
                  and ne.data_lancamento is not null
                group by 1
            ) base
            where mes is not null
            group by mes
            order by mes
            """,
            [codFilial],
            cancellationToken
        );

        return rows
            .Select(row => new BiFullLoadMonth(
                ToDate(row["mes"]),
                ToInt(row["vendas"]),
                ToDecimal(row["total"])
            ))
            .ToArray();
    }

    /// <summary>
    /// The period modules run first, and the completion message is printed before payables and
    /// receivables. The unfiltered payables and receivables modules that follow are therefore left
    /// out of that message.
    /// </summary>
    private async Task RunBiPeriodModulesAsync(
        List<SyncModuleResult> results,
        int codFilial,
        string tenantCnpj,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken
    )
    {
        _consoleTelemetry.PrintProgress($"Reprocessando BI de {startDate:MM/yyyy} - periodo {startDate:dd/MM/yyyy} a {endDate:dd/MM/yyyy}.");
        var resultStart = results.Count;
        await RunBiSalesAndFiscalPeriodModulesAsync(results, codFilial, tenantCnpj, startDate, endDate, cancellationToken);

        PrintBiPeriodCompletion(results, resultStart, codFilial, startDate, endDate, isFullLoad: false);
        results.Add(await RunModuleAsync(
            "contas_pagar",
            "app_contas_pagar",
            () => GetContasPagarAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_receber",
            "app_contas_receber",
            () => GetContasReceberAsync(codFilial, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));
    }

    /// <summary>
    /// Sums Records over the slice starting at resultStart. Failed modules report 0 records from
    /// the runners, so the total counts only successful sends. If any module failed, the failed
    /// module names are listed instead of a record count.
    /// </summary>
    private void PrintBiPeriodCompletion(
        IReadOnlyList<SyncModuleResult> results,
        int resultStart,
        int codFilial,
        DateTime startDate,
        DateTime endDate,
        bool isFullLoad
    )
    {
        var moduleResults = results.Skip(resultStart).ToArray();
        var recordCount = moduleResults.Sum(result => result.Records);
        var failedResults = moduleResults.Where(result => !result.Success).ToArray();
        var subject = isFullLoad
            ? $"Carga geral de {startDate:MM/yyyy}"
            : $"Reprocessamento de {startDate:dd/MM/yyyy} a {endDate:dd/MM/yyyy}";

        if (failedResults.Length == 0)
        {
            _consoleTelemetry.PrintProgress($"{subject} concluida para o BI - filial {codFilial}, registros enviados {recordCount}.");
            return;
        }

        var failedModules = failedResults
            .Select(result => result.Module)
            .ToArray();
        _consoleTelemetry.PrintProgress($"{subject} NAO concluida para o BI - filial {codFilial}, falha em: {string.Join(", ", failedModules)}.");
    }

    /// <summary>
    /// Sends eight period-filtered modules in a fixed order. A failure in one is recorded, and the
    /// rest still run.
    /// </summary>
    private async Task RunBiSalesAndFiscalPeriodModulesAsync(
        List<SyncModuleResult> results,
        int codFilial,
        string tenantCnpj,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken
    )
    {
        results.Add(await RunModuleAsync(
            "bi_vendas_periodo",
            "app_vendas",
            () => GetVendasByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "bi_vendas_pagamentos_periodo",
            "app_vendas_pagamentos",
            () => GetVendasPagamentosByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "bi_vendas_itens_periodo",
            "app_vendas_itens",
            () => GetVendasItensByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "nota_saida_periodo",
            "app_nota_saida",
            () => GetNotaSaidaByPeriodAsync(codFilial, tenantCnpj, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "nota_saida_itens_periodo",
            "app_nota_saida_itens",
            () => GetNotaSaidaItensByPeriodAsync(codFilial, tenantCnpj, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "nota_entrada_periodo",
            "app_nota_entrada",
            () => GetNotaEntradaByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_pagar_periodo",
            "app_contas_pagar",
            () => GetContasPagarByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));

        results.Add(await RunModuleAsync(
            "contas_receber_periodo",
            "app_contas_receber",
            () => GetContasReceberByPeriodAsync(codFilial, startDate, endDate, cancellationToken),
            tenantCnpj,
            cancellationToken
        ));
    }

    /// <summary>
    /// Loads every record into memory, then sends it in chunks. For 1250 records and a batch size
    /// of 500, the chunks are 500, 500 and 250. The sent count is the sum of what
    /// SyncDownWithRetryAsync returns, not records.Count. Any exception, including cancellation,
    /// yields a failed result with 0 records, even when earlier chunks were already sent.
    /// </summary>
    private async Task<SyncModuleResult> RunModuleAsync(
        string module,
        string table,
        Func<Task<List<Dictionary<string, object?>>>> load,
        string tenantCnpj,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var records = await load();
            // An empty load still counts as success, with 0 records and no remote call.
            if (records.Count == 0)
            {
                return new SyncModuleResult(module, table, 0, true);
            }

            var sent = 0;
            var batchSize = BatchSizeFor(module);
            foreach (var batch in records.Chunk(batchSize))
            {
                sent += await SyncDownWithRetryAsync(module, table, batch.ToList(), tenantCnpj, null, cancellationToken);
            }

            _logger.LogInformation(
                "{Module}: {Records} registro(s) enviados para {Table}.",
                module,
                sent,
                table
            );
            return new SyncModuleResult(module, table, sent, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Module}: falha na sincronizacao descendente.", module);
            return new SyncModuleResult(module, table, 0, false, ex.Message);
        }
    }

    /// <summary>
    /// The start point comes from the source_watermark that the remote engine stores for this table
    /// and tenant, minus two minutes, so rows stamped just before the last run are read again. A
    /// stored 10:00 gives since = 09:58. A missing state or watermark gives null, and the loader
    /// reads from the beginning.
    /// </summary>
    private async Task<SyncModuleResult> RunIncrementalModuleAsync(
        string module,
        string table,
        Func<DateTime?, Task<List<Dictionary<string, object?>>>> load,
        string tenantCnpj,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var state = await _remoteEngine.GetSyncDownStateAsync(table, tenantCnpj, cancellationToken);
            var since = ParseSourceWatermark(state?.GetValueOrDefault("source_watermark"))?.AddMinutes(-2);
            var records = await load(since);
            if (records.Count == 0)
            {
                return new SyncModuleResult(module, table, 0, true);
            }

            var sent = 0;
            var batchSize = BatchSizeFor(module);
            foreach (var batch in records.Chunk(batchSize))
            {
                var batchRecords = batch.ToList();
                // Each batch is sent with the highest watermark found among its own records, not
                // the maximum over all records.
                var sourceWatermark = MaxSourceWatermark(batchRecords);
                sent += await SyncDownWithRetryAsync(module, table, batchRecords, tenantCnpj, sourceWatermark, cancellationToken);
            }

            _logger.LogInformation(
                "{Module}: {Records} registro(s) incrementais enviados para {Table} desde {Since}.",
                module,
                sent,
                table,
                since?.ToString("O") ?? "inicio"
            );
            return new SyncModuleResult(module, table, sent, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Module}: falha na sincronizacao descendente incremental.", module);
            return new SyncModuleResult(module, table, 0, false, ex.Message);
        }
    }

    /// <summary>
    /// Keyset paging: each page is requested after the cursor built from the previous page's last
    /// record. The loop stops on an empty page or a short page. With a batch size of 500, pages of
    /// 500, 500 and 120 give 3 rounds. Exactly 1000 rows give 2 rounds, and a third query returns
    /// empty.
    /// </summary>
    private async Task<SyncModuleResult> RunPagedModuleAsync(
        string module,
        string table,
        string cursorIdField,
        Func<int, SalePageCursor?, Task<List<Dictionary<string, object?>>>> loadPage,
        string tenantCnpj,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var sent = 0;
            var batchSize = BatchSizeFor(module);
            var rounds = 0;
            SalePageCursor? cursor = null;

            while (true)
            {
                var records = await loadPage(batchSize, cursor);
                if (records.Count == 0)
                {
                    break;
                }

                sent += await SyncDownWithRetryAsync(module, table, records, tenantCnpj, null, cancellationToken);
                rounds++;
                // The cursor is built from records[^1], so the loader's ordering must match the
                // cursor's fields, or rows could be skipped or repeated.
                cursor = BuildSalePageCursor(records[^1], cursorIdField);

                // A page shorter than batchSize is taken to be the last one, which saves one empty
                // query.
                if (records.Count < batchSize)
                {
                    break;
                }
            }

            _logger.LogInformation(
                "{Module}: {Records} registro(s) enviados para {Table} em {Rounds} lote(s).",
                module,
                sent,
                table,
                rounds
            );
            return new SyncModuleResult(module, table, sent, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Module}: falha na sincronizacao descendente paginada.", module);
            return new SyncModuleResult(module, table, 0, false, ex.Message);
        }
    }
}
