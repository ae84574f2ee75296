/*
 * Reads outgoing invoices, invoice items, promotions, promotion products, promotion branches and
 * product photos for one branch from the source database, reshaping each row into a dictionary
 * with renamed "_gestores" id keys and defaulted values. RunSmartIntegrityAsync reads one day's
 * sales and invoices, normalizes them into a hashed manifest and probes the remote engine. On a
 * mismatch it uploads the tables in chunks and then a finish message. While that check runs it
 * sets the shared _integrityCfops.Value, which switches both invoice queries into their integrity
 * mode, and clears it after every day's read.
 */
using System.Data;
using System.IO.Compression;
using System.Text.Json;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Returns the branch's sale invoices issued between startDate and endDate, both taken as whole
    /// days, or an empty list when no sale CFOP codes are known.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaSaidaByPeriodAsync(int codFilial,
        string tenantCnpj, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        // During an integrity run the CFOPs set by RunSmartIntegrityAsync are used instead of a
        // remote call, so all four tables of one day are filtered with the same list.
        var cfopCodigos = _integrityCfops.Value ?? await _remoteEngine.GetCfopVendaCodigosAsync(tenantCnpj, cancellationToken);
        // Without CFOP codes, model 55 rows could not be filtered, so nothing is returned rather
        // than every invoice.
        if (cfopCodigos.Count == 0)
            return [];
        // Both expressions fall back to the emission date and the exit time, with midnight used
        // when the time is null, and they feed source_updated_at and the sort order.
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync("mv_nota_saida", "ns",
            "mv_nota_saida", "ns", "ns.data_emissao::date", cancellationToken);
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync("mv_nota_saida", "ns",
            "mv_nota_saida", "ns", "coalesce(ns.hora_saida, time '00:00')", cancellationToken);

        // @p4 is true only in integrity mode. It then also admits situacao_xml 4 and drops CFOP
        // 5929 and 6929. Model 65 rows skip the tipo_nota, ind_oper and CFOP tests, so a model 65
        // note with CFOP 5102 and ind_oper '0' still qualifies.
        var sql = $@"select ns.id_nota_saida,
       ns.cod_filial,
       ns.numero::text as numero,
       ns.tipo_nota::text as tipo_nota,
       ns.modelo::text as modelo,
       ns.serie::text as serie,
       to_char(ns.data_emissao::date, 'YYYY-MM-DD') as data_emissao,
       to_char(ns.data_saida::date, 'YYYY-MM-DD') as data_saida,
       to_char(ns.hora_saida, 'HH24:MI:SS') as hora_saida,
       ns.cfop::text as cfop, ns.chave,
       ns.tot_total_nota,
       ns.situacao_xml::text as situacao_xml,
       ns.ind_oper::text as ind_oper,
       ns.id_forma,
       ns.id_pessoa,
       ns.id_vendedor,
       {timestampDateExpression} as data_sync,
       {timestampTimeExpression} as hora_sync
from mv_nota_saida ns
where ns.cod_filial = @p0
  and ns.modelo in ('55', '65')
  and (coalesce(ns.situacao_xml, 1) not in (4, 5) or (@p4 and ns.situacao_xml = 4))
  and (coalesce(ns.tipo_nota::text, 'N') = 'N' or ns.modelo::text = '65')
  and (coalesce(ns.ind_oper::text, '1') = '1' or ns.modelo::text = '65')
  and (ns.cfop::text = any(@p1) or ns.modelo::text = '65')
  and (not @p4 or coalesce(ns.cfop::text, '') not in ('5929', '6929'))
  and ns.data_emissao between @p2::date and @p3::date
order by ns.data_emissao nulls first, {timestampTimeExpression} nulls first, ns.id_nota_saida";

        // The last parameter gives @p4 its value, so its position must match the SQL placeholder
        // order.
        var rows = await _database.QueryAsync(sql, [codFilial, cfopCodigos.ToArray(), startDate.Date,
            endDate.Date, _integrityCfops.Value is not null], cancellationToken);

        // Text columns go through NormalizeText and the total defaults to 0. source_updated_at
        // joins the data_sync and hora_sync values from the query.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_nota_saida_gestores"] = row["id_nota_saida"], ["cod_filial"] = row["cod_filial"],
            ["numero"] = NormalizeText(row["numero"]), ["tipo_nota"] = NormalizeText(row["tipo_nota"]),
            ["modelo"] = NormalizeText(row["modelo"]), ["serie"] = NormalizeText(row["serie"]),
            ["data_emissao"] = NormalizeText(row["data_emissao"]), ["data_saida"] = NormalizeText(row["data_saida"]),
            ["hora_saida"] = NormalizeText(row["hora_saida"]), ["cfop"] = NormalizeText(row["cfop"]),
            ["chave"] = NormalizeText(row["chave"]), ["tot_total_nota"] = ToDecimal(row["tot_total_nota"], 0m),
            ["situacao_xml"] = NormalizeText(row["situacao_xml"]), ["ind_oper"] = NormalizeText(row["ind_oper"]),
            ["id_forma"] = row["id_forma"], ["id_pessoa"] = row["id_pessoa"], ["id_vendedor"] = row["id_vendedor"],
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// Returns the items of the invoices that GetNotaSaidaByPeriodAsync would select for the same
    /// branch, period and mode, ordered to match its note order and then by item number.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaSaidaItensByPeriodAsync(int codFilial,
        string tenantCnpj, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        // The same CFOP source and empty-list rule as the header query keep items and headers
        // consistent.
        var cfopCodigos = _integrityCfops.Value ?? await _remoteEngine.GetCfopVendaCodigosAsync(tenantCnpj, cancellationToken);
        if (cfopCodigos.Count == 0)
            return [];
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync("mv_nota_saida", "ns",
            "mv_nota_saida", "ns", "ns.data_emissao::date", cancellationToken);
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync("mv_nota_saida", "ns",
            "mv_nota_saida", "ns", "coalesce(ns.hora_saida, time '00:00')", cancellationToken);

        // Each cost first takes the item's own non-zero value. For notes issued within the last
        // month it falls back to the current price table, and only then to the stored value or 0.
        // For example, p_custo 0 on a note ten days old, with preco_custo 0 and preco_custo_medio
        // 4.5, gives 4.5. In integrity mode the price join is disabled by "not @p4", so only
        // stored item values are used.
        var sql = $@"select nsi.id_ns_itens,
       nsi.id_nota_saida,
       nsi.cod_filial,
       nsi.id_produto,
       nsi.item::text as item,
       nsi.quantidade,
       nsi.valor_unitario,
       nsi.subtotal,
       nsi.desconto,
       nsi.valor_total,
       coalesce(
           nullif(nsi.p_custo, 0),
           case
               when ns.data_emissao >= (current_date - interval '1 month') then
                   coalesce(nullif(pc.preco_custo, 0), nullif(pc.preco_custo_medio, 0), nullif(pc.custo_contabil, 0), nullif(pc.preco_compra, 0))
               else null
           end,
           nsi.p_custo,
           0
       ) as p_custo,
       coalesce(
           nullif(nsi.preco_custo, 0),
           case when ns.data_emissao >= (current_date - interval '1 month') then nullif(pc.preco_custo, 0) else null end,
           nsi.preco_custo,
           0
       ) as preco_custo,
       coalesce(
           nullif(nsi.preco_custo_medio, 0),
           case when ns.data_emissao >= (current_date - interval '1 month') then nullif(pc.preco_custo_medio, 0) else null end,
           nsi.preco_custo_medio,
           0
       ) as preco_custo_medio,
       {timestampDateExpression} as data_sync,
       {timestampTimeExpression} as hora_sync
from mv_nota_saida_itens nsi
inner join mv_nota_saida ns on nsi.id_nota_saida = ns.id_nota_saida
                          and nsi.cod_filial = ns.cod_filial
left join est_produto_preco pc on pc.id_produto = nsi.id_produto
                              and pc.cod_filial = nsi.cod_filial and not @p4
where nsi.cod_filial = @p0
  and ns.modelo in ('55', '65')
  and (coalesce(ns.tipo_nota::text, 'N') = 'N' or ns.modelo::text = '65')
  and (coalesce(ns.situacao_xml, 1) not in (4, 5) or (@p4 and ns.situacao_xml = 4))
  and (coalesce(ns.ind_oper::text, '1') = '1' or ns.modelo::text = '65')
  and (ns.cfop::text = any(@p1) or ns.modelo::text = '65')
  and (not @p4 or coalesce(ns.cfop::text, '') not in ('5929', '6929'))
  and ns.data_emissao between @p2::date and @p3::date
order by ns.data_emissao nulls first, {timestampTimeExpression} nulls first, nsi.id_nota_saida, nsi.item";

        // The parameter order must match @p0 through @p4. The last parameter again enables
        // integrity mode.
        var rows = await _database.QueryAsync(sql, [codFilial, cfopCodigos.ToArray(), startDate.Date,
            endDate.Date, _integrityCfops.Value is not null], cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_ns_itens_gestores"] = row["id_ns_itens"], ["id_nota_saida_gestores"] = row["id_nota_saida"],
            ["cod_filial"] = row["cod_filial"], ["id_produto_gestores"] = row["id_produto"],
            ["item"] = NormalizeText(row["item"]), ["quantidade"] = ToDecimal(row["quantidade"], 0m),
            ["valor_unitario"] = ToDecimal(row["valor_unitario"], 0m), ["subtotal"] = ToDecimal(row["subtotal"], 0m),
            ["desconto"] = ToDecimal(row["desconto"], 0m), ["valor_total"] = ToDecimal(row["valor_total"], 0m),
            ["p_custo"] = ToDecimal(row["p_custo"], 0m), ["preco_custo"] = ToDecimal(row["preco_custo"], 0m),
            ["preco_custo_medio"] = ToDecimal(row["preco_custo_medio"], 0m),
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// Checks each day the remote engine assigns for this branch. It adds one result per verified
    /// day, or a single failed result when a step throws, which ends the loop at that day.
    /// </summary>
    private async Task RunSmartIntegrityAsync(List<SyncModuleResult> results, int branch, string tenant, CancellationToken ct)
    {
        // Holds the day in progress so the failure handler can report its lease. It is reset to
        // null after each day succeeds.
        Garrobex.Integrity.IntegrityWork? active = null;
        try
        {
            // The work list is requested for the local current date, and an empty list returns
            // without adding any result.
            var work = await _remoteEngine.GetIntegrityWorkAsync(tenant, branch, DateOnly.FromDateTime(DateTime.Now), ct);
            if (work.Length == 0)
                return;
            // An empty CFOP list is treated as an error rather than as zero invoices, because that
            // would publish days as empty.
            var cfops = await _remoteEngine.GetCfopVendaCodigosAsync(tenant, ct);
            if (cfops.Count == 0)
                throw new InvalidDataException("CFOP de venda indisponivel; nao e seguro publicar notas como vazias.");

            // A single three-minute budget covers every day in the loop. When it runs out the
            // resulting exception goes to the general catch, because the caller's token is not
            // cancelled.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(TimeSpan.FromMinutes(3));
            foreach (var item in work)
            {
                // The item is recorded before any work, so a failure in the read, probe or upload
                // reports this day.
                active = item;
                // The read time is captured before the snapshot and sent in the manifest.
                var readAt = DateTime.UtcNow;
                var day = item.Day.ToDateTime(TimeOnly.MinValue);
                // Setting the shared CFOP list turns on integrity mode in both invoice queries for
                // this day's read only.
                _integrityCfops.Value = cfops;
                JsonElement payload;
                try
                {
                    // All four tables for the single day are read inside the callback given to
                    // ReadSnapshotAsync, and the normalized JSON it returns becomes the payload.
                    payload = await _database.ReadSnapshotAsync(async () =>
                    {
                        var byTable = new Dictionary<string, JsonElement>
                        {
                            ["app_vendas"] = JsonSerializer.SerializeToElement(await GetVendasByPeriodAsync(branch, day, day, budget.Token)),
                            ["app_vendas_itens"] = JsonSerializer.SerializeToElement(await GetVendasItensByPeriodAsync(branch, day, day, budget.Token)),
                            ["app_nota_saida"] = JsonSerializer.SerializeToElement(await GetNotaSaidaByPeriodAsync(branch, tenant, day, day, budget.Token)),
                            ["app_nota_saida_itens"] = JsonSerializer.SerializeToElement(await GetNotaSaidaItensByPeriodAsync(branch, tenant, day, day, budget.Token))
                        };
                        // The payload is produced by IntegrityContract.Normalize, and its
                        // properties are later read as one array per table.
                        return Garrobex.Integrity.IntegrityContract.Normalize(byTable, branch, item.Day);
                    }, budget.Token);
                }
                finally
                {
                    // Clearing in finally keeps a failed read from leaving the next queries in
                    // integrity mode.
                    _integrityCfops.Value = null;
                }
                // The row count per table is the length of each property's array. This requires
                // every payload property to be an array.
                var counts = payload.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetArrayLength());
                var manifest = new Garrobex.Integrity.IntegrityManifest(tenant, branch, item.Day, item.Lease,
                    Garrobex.Integrity.IntegrityContract.Version, Garrobex.Integrity.IntegrityContract.Hash(payload), counts, readAt);
                // The probe sends only the manifest with its hash and counts. Rows are uploaded
                // only when the remote reports that they do not match.
                var response = await _remoteEngine.SendIntegrityAsync("probe", tenant, manifest, budget.Token);
                // On a mismatch every table is uploaded in full. If ChunkSize were 100, a table of
                // 250 rows would go as chunks 0, 1 and 2 holding 100, 100 and 50 rows.
                if (!response.GetProperty("matches").GetBoolean())
                {
                    foreach (var table in payload.EnumerateObject())
                    {
                        // Chunk numbers restart at 0 for each table, so a chunk is identified by
                        // table name plus number.
                        var number = 0;
                        foreach (var chunk in table.Value.EnumerateArray().Chunk(Garrobex.Integrity.IntegrityContract.ChunkSize))
                            await _remoteEngine.SendIntegrityAsync("chunk", tenant, new Garrobex.Integrity.IntegrityChunk(
                                tenant, branch, item.Day, item.Lease, table.Name, number++,
                                JsonSerializer.SerializeToElement(chunk)), budget.Token);
                    }
                    // Finish is sent only after every chunk of every table has been sent.
                    await _remoteEngine.SendIntegrityAsync("finish", tenant, manifest, budget.Token);
                }
                _logger.LogInformation("SMART: filial {Branch}, dia {Day} conferido com Gestores; {Rows} registros, versao {Hash}.",
                    branch, item.Day, counts.Values.Sum(), manifest.Hash);
                // Each verified day adds its own successful result with that day's total row
                // count.
                results.Add(new SyncModuleResult("smart_reconciliation", "smart_integrity_days",
                    counts.Values.Sum(), true, null));
                active = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation is rethrown. Any other failure, including the budget
            // timeout, is recorded as a failed result.
            throw;
        }
        catch (Exception ex)
        {
            // A day is reported as failed only if one was in progress, so the missing-CFOP error
            // sends no report.
            if (active is not null)
            {
                try
                {
                    // The failure report has its own ten-second budget, linked to the caller's
                    // token, because the main budget may already be spent.
                    using var reportBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    reportBudget.CancelAfter(TimeSpan.FromSeconds(10));
                    await _remoteEngine.SendIntegrityAsync("fail", tenant,
                        new Garrobex.Integrity.IntegrityFailure(tenant, branch, active.Day, active.Lease), reportBudget.Token);
                }
                catch (Exception reportEx)
                {
                    // A report that cannot be sent is logged at debug level and swallowed, so the
                    // failed result below is still added.
                    _logger.LogDebug(reportEx, "Nao foi possivel sinalizar falha; o prazo de validade permanece inalterado.");
                }
            }
            _logger.LogWarning(ex, "SMART: reconciliacao incompleta para filial {Branch}. A versao anterior nao sera apresentada como atualizada.", branch);
            // Results already added for earlier days stay, and this entry marks the rest of the
            // run as failed.
            results.Add(new SyncModuleResult("smart_reconciliation", "smart_integrity_days", 0, false,
                "Reconciliacao SMART pendente; nova tentativa com espera limitada."));
        }
    }

    /// <summary>
    /// Returns the branch's promotions with sit 'A', newest start date first, that are either
    /// open-ended or fall in the date window, plus those flagged for inactivation and changed since
    /// yesterday.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetPromocoesAsync(
        int codFilial,
        CancellationToken cancellationToken)
    {
        // The window runs from 90 days back to 30 days ahead of the local date. For example, if
        // today is day 0, a promotion from day -100 to day -95 ends before day -90 and is left
        // out.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var pastLimit = today.AddDays(-90);
        var futureLimit = today.AddDays(30);
        var cutoff = today.AddDays(-1);

        // @p1 is the future limit and @p2 the past limit, so the first date test keeps any
        // promotion that overlaps the window. The last branch keeps promotions flagged
        // inactivar_promocao = 'S' whose data_al is on or after yesterday.
        var sql = @"select p.id_pro,
       p.cod_pro,
       p.cod_filial,
       p.sem_validade,
       p.data_inicial,
       p.data_final,
       p.qtde_maxima,
       p.desc_promocao,
       p.tipo_promocao,
       p.desconto_per,
       p.desconto_val,
       p.acumular_qtde,
       p.inativar_promocao,
       p.qtde_minima,
       p.limite_vezes_cupom,
       p.autor,
       p.id_prom_scanntech,
       p.preco_fixo,
       p.clube_desconto,
       p.catalogo_digital,
       p.exibir_pdv,
       p.sit,
       p.sistema,
       p.data_in,
       p.hora_in,
       p.use_in,
       p.data_al,
       p.hora_al,
       p.use_al,
       p.data_ex,
       p.hora_ex,
       p.use_ex,
       p.log
from est_promocao p
where p.cod_filial = @p0
  and p.sit = 'A'
  and (
      p.sem_validade = 'S'
      or (p.sem_validade = 'N' and (
          (p.data_inicial <= @p1 and p.data_final >= @p2)
          or (p.data_inicial <= @p2 and p.data_final >= @p1)
      ))
      or (p.inativar_promocao = 'S' and p.data_al >= @p3)
  )
order by p.data_inicial desc, p.id_pro desc";

        // The order of futureLimit, pastLimit and cutoff fills @p1, @p2 and @p3 as the SQL uses
        // them.
        var rows = await _database.QueryAsync(sql,
        [
            codFilial,
            futureLimit,
            pastLimit,
            cutoff
        ], cancellationToken);

        // Null flags get fixed defaults such as "N", "S", "A", "F" or "NR", and dates are turned
        // into date-only text. Amounts default to 0.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pro_gestores"] = row["id_pro"],
            ["cod_pro"] = row["cod_pro"],
            ["cod_filial"] = row["cod_filial"],
            ["sem_validade"] = NormalizeText(row["sem_validade"]) ?? "N",
            ["data_inicial"] = ToDateOnlyText(row["data_inicial"]),
            ["data_final"] = ToDateOnlyText(row["data_final"]),
            ["qtde_maxima"] = ToDecimal(row["qtde_maxima"], 0m),
            ["desc_promocao"] = NormalizeText(row["desc_promocao"]) ?? string.Empty,
            ["tipo_promocao"] = NormalizeText(row["tipo_promocao"]) ?? "NR",
            ["desconto_per"] = ToDecimal(row["desconto_per"], 0m),
            ["desconto_val"] = ToDecimal(row["desconto_val"], 0m),
            ["acumular_qtde"] = NormalizeText(row["acumular_qtde"]) ?? "N",
            ["inativar_promocao"] = NormalizeText(row["inativar_promocao"]) ?? "N",
            ["qtde_minima"] = ToDecimal(row["qtde_minima"], 0m),
            ["limite_vezes_cupom"] = row["limite_vezes_cupom"],
            ["autor"] = NormalizeText(row["autor"]),
            ["id_prom_scanntech"] = row["id_prom_scanntech"],
            ["preco_fixo"] = NormalizeText(row["preco_fixo"]) ?? "N",
            ["clube_desconto"] = NormalizeText(row["clube_desconto"]) ?? "N",
            ["catalogo_digital"] = NormalizeText(row["catalogo_digital"]) ?? "N",
            ["exibir_pdv"] = NormalizeText(row["exibir_pdv"]) ?? "S",
            ["sit"] = NormalizeText(row["sit"]) ?? "A",
            ["sistema"] = NormalizeText(row["sistema"]) ?? "F",
            ["data_in"] = ToDateOnlyText(row["data_in"]),
            ["hora_in"] = NormalizeText(row["hora_in"]),
            ["use_in"] = NormalizeText(row["use_in"]),
            ["data_al"] = ToDateOnlyText(row["data_al"]),
            ["hora_al"] = NormalizeText(row["hora_al"]),
            ["use_al"] = NormalizeText(row["use_al"]),
            ["data_ex"] = ToDateOnlyText(row["data_ex"]),
            ["hora_ex"] = NormalizeText(row["hora_ex"]),
            ["use_ex"] = NormalizeText(row["use_ex"]),
            ["log"] = row["log"]
        }).ToList();
    }

    /// <summary>
    /// Returns every product line of the branch's active promotions, ordered by promotion and line.
    /// It is not limited by the date window used in GetPromocoesAsync.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetPromocaoProdutosAsync(
        int codFilial,
        CancellationToken cancellationToken)
    {
        // The join keeps only lines whose promotion has sit 'A'. The branch filter applies to the
        // product line's own cod_filial.
        var sql = @"select pp.id_prom_prod,
       pp.cod_prom_prod,
       pp.id_pro,
       pp.cod_filial,
       pp.id_produto,
       pp.preco_promocao,
       pp.quantidade_minima,
       pp.quantidade_venda,
       pp.id_mult
from est_promocao_produtos pp
inner join est_promocao p on p.id_pro = pp.id_pro
where pp.cod_filial = @p0
  and p.sit = 'A'
order by pp.id_pro, pp.id_prom_prod";

        var rows = await _database.QueryAsync(sql, [codFilial], cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_prom_prod_gestores"] = row["id_prom_prod"],
            ["cod_prom_prod"] = row["cod_prom_prod"],
            ["id_pro_gestores"] = row["id_pro"],
            ["cod_filial"] = row["cod_filial"],
            ["id_produto_gestores"] = row["id_produto"],
            ["preco_promocao"] = ToDecimal(row["preco_promocao"], 0m),
            ["quantidade_minima"] = ToDecimal(row["quantidade_minima"], 0m),
            ["quantidade_venda"] = ToDecimal(row["quantidade_venda"], 0m),
            ["id_mult"] = row["id_mult"]
        }).ToList();
    }

    /// <summary>
    /// Returns active promotion-branch links that name the given branch on either side, as the
    /// owner cod_filial or as the target cod_filial_pro.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetPromocaoFiliaisAsync(
        int codFilial,
        CancellationToken cancellationToken)
    {
        // The same branch fills both sides of the OR through the single @p0, and only links marked
        // ativo = 'S' on active promotions are kept.
        var sql = @"select pf.id_fl_pro,
       pf.cod_fl_pro,
       pf.id_pro,
       pf.cod_filial,
       pf.cod_filial_pro,
       pf.ativo
from est_promocao_filiais pf
inner join est_promocao p on p.id_pro = pf.id_pro
where (pf.cod_filial = @p0 or pf.cod_filial_pro = @p0)
  and p.sit = 'A'
  and pf.ativo = 'S'
order by pf.id_pro, pf.cod_filial";

        var rows = await _database.QueryAsync(sql, [codFilial], cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_fl_pro_gestores"] = row["id_fl_pro"],
            ["cod_fl_pro"] = row["cod_fl_pro"],
            ["id_pro_gestores"] = row["id_pro"],
            ["cod_filial"] = row["cod_filial"],
            ["cod_filial_pro"] = row["cod_filial_pro"],
            ["ativo"] = NormalizeText(row["ativo"]) ?? "S"
        }).ToList();
    }

    /// <summary>
    /// Returns photos of active products shown in the sales force app, for the branch that holds
    /// product data. When since is given, only photos whose change moment is at or after it are
    /// returned.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutosFotosAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        // Photos are read for the branch returned by _branchRules for "produtos", which may differ
        // from codFilial.
        var codFilialDados = await _branchRules.GetDataBranchAsync(codFilial, "produtos", cancellationToken);
        var dateExpression = await BuildTimestampDateExpressionAsync("est_produto_foto", "epf", "est_produto", "ep", cancellationToken);
        var timeExpression = await BuildTimestampTimeExpressionAsync("est_produto_foto", "epf", "est_produto", "ep", cancellationToken);
        // The change moment is the date expression as a timestamp plus the time expression. A null
        // since disables that filter through the cast-is-null test.
        var changeMoment = $"({dateExpression})::timestamp + ({timeExpression})";

        // Rows sort by change moment with nulls first, then by product, with the default photo
        // (padrao desc) first within each product.
        var sql = $@"select epf.id_produto,
       epf.foto,
       epf.padrao,
       ep.cod_produto,
       {dateExpression} as data_sync,
       {timeExpression} as hora_sync
from est_produto_foto epf
inner join est_produto ep on epf.id_produto = ep.id_produto
where ep.inativo = 'N'
  and ep.exibir_forca_venda = 'S'
  and epf.foto is not null
  and ep.cod_filial = @p0
  and (cast(@p1 as timestamp) is null or {changeMoment} >= cast(@p1 as timestamp))
order by {dateExpression} nulls first, {timeExpression} nulls first, epf.id_produto, epf.padrao desc";

        var rows = await _database.QueryAsync(sql, [codFilialDados, since], cancellationToken);

        // padrao is true for a value IsYes accepts or a boolean true. Rows whose photo normalizes
        // to null or blank are dropped after mapping, so they never reach the result.
        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_produto_gestores"] = row["id_produto"],
                ["cod_produto"] = row["cod_produto"]?.ToString(),
                ["foto"] = NormalizePhoto(row["foto"]) ?? string.Empty,
                ["padrao"] = BranchRules.IsYes(row["padrao"]) || (row["padrao"] is bool b && b),
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
            })
            .Where(row => !string.IsNullOrWhiteSpace(row["foto"]?.ToString()))
            .ToList();
    }
}
