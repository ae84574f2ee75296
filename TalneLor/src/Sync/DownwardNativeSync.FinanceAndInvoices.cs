/*
 * Reads payables, receivables, purchase invoices and sales invoices with their items for one
 * branch from the local PostgreSQL database through _database.QueryAsync, and turns each row into
 * a dictionary keyed by the output field names. The source primary keys are renamed with a
 * _gestores suffix, date and text columns go through NormalizeText or ToDateString, and numbers go
 * through ToDecimal or ToInt with fixed defaults. Payables and receivables are selected by a
 * due-date window. The invoice readers take either a since timestamp or a launch-date period, and
 * they first build SQL date and time expressions that are interpolated into their queries. Those
 * expressions also produce source_updated_at through BuildTimestamp.
 */
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using Npgsql;
using System.Net.Http.Json;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Returns the active payables of a branch whose due date lies in the inclusive range from
    /// dataInicio.Date to dataFim.Date, newest due date first, with id_pagar descending to break
    /// ties. The filters sit = 'A' and situacao != 3 also drop rows where either column is null,
    /// because SQL comparisons with null are not true. In the mapping, parcela defaults to 1,
    /// situacao to 1, sit_doc to 0, the ch_* flags to "N", sistema to "F" and money fields to 0m.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetContasPagarByPeriodAsync(int codFilial, DateTime dataInicio, DateTime dataFim, CancellationToken cancellationToken)
        => (await _database.QueryAsync(
                """
               select ctp.id_pagar,
                      ctp.cod_filial,
                      ctp.cod_pagar,
                      ctp.id_pessoa,
                      ctp.id_portador,
                      ctp.id_documento,
                      ctp.id_pl_conta,
                      ctp.id_nota_ent,
                      ctp.data_emissao,
                      ctp.data_vencimento,
                      ctp.data_prorrogacao,
                      ctp.parcela,
                      ctp.nr_documento,
                      ctp.nota_fiscal,
                      ctp.valor_original,
                      ctp.valor_pago,
                      ctp.valor_pagar,
                      ctp.ch_desconto,
                      ctp.tipo_desconto,
                      ctp.desconto,
                      ctp.ch_multa,
                      ctp.tipo_multa,
                      ctp.multa,
                      ctp.ch_juros,
                      ctp.tipo_juros,
                      ctp.juros,
                      ctp.historico,
                      ctp.sit_doc,
                      ctp.situacao,
                      ctp.data_competencia,
                      ctp.data_pagamento,
                      ctp.sistema,
                      ctp.sit
               from ctp_documento ctp
               where ctp.cod_filial = @p0
                 and ctp.data_vencimento between @p1 and @p2
                 and ctp.sit = 'A'
                 and ctp.situacao != 3
               order by ctp.data_vencimento desc, ctp.id_pagar desc
               """, [codFilial, dataInicio.Date, dataFim.Date], cancellationToken))
            .Select(row => new Dictionary<string, object?>
            {
                ["id_pagar_gestores"] = row["id_pagar"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_pagar"] = row["cod_pagar"],
                ["id_pessoa"] = row["id_pessoa"],
                ["id_portador"] = row["id_portador"],
                ["id_documento"] = row["id_documento"],
                ["id_pl_conta"] = row["id_pl_conta"],
                ["id_nota_ent"] = row["id_nota_ent"],
                ["data_emissao"] = ToDateString(row["data_emissao"]),
                ["data_vencimento"] = ToDateString(row["data_vencimento"]),
                ["data_prorrogacao"] = ToDateString(row["data_prorrogacao"]),
                ["parcela"] = ToInt(row["parcela"], 1),
                ["nr_documento"] = NormalizeText(row["nr_documento"]),
                ["nota_fiscal"] = NormalizeText(row["nota_fiscal"]),
                ["valor_original"] = ToDecimal(row["valor_original"], 0m),
                ["valor_pago"] = ToDecimal(row["valor_pago"], 0m),
                ["valor_pagar"] = ToDecimal(row["valor_pagar"], 0m),
                ["ch_desconto"] = FirstNonBlank(row["ch_desconto"]?.ToString(), "N"),
                ["tipo_desconto"] = NormalizeText(row["tipo_desconto"]),
                ["desconto"] = ToDecimal(row["desconto"], 0m),
                ["ch_multa"] = FirstNonBlank(row["ch_multa"]?.ToString(), "N"),
                ["tipo_multa"] = NormalizeText(row["tipo_multa"]),
                ["multa"] = ToDecimal(row["multa"], 0m),
                ["ch_juros"] = FirstNonBlank(row["ch_juros"]?.ToString(), "N"),
                ["tipo_juros"] = NormalizeText(row["tipo_juros"]),
                ["juros"] = ToDecimal(row["juros"], 0m),
                ["historico"] = NormalizeText(row["historico"]),
                ["sit_doc"] = ToInt(row["sit_doc"], 0),
                ["situacao"] = ToInt(row["situacao"], 1),
                ["data_competencia"] = ToDateString(row["data_competencia"]),
                ["data_pagamento"] = ToDateString(row["data_pagamento"]),
                ["sistema"] = FirstNonBlank(row["sistema"]?.ToString(), "F"),
                ["sit"] = FirstNonBlank(row["sit"]?.ToString(), "A")
            })
            .ToList();

    /// <summary>
    /// Wraps the period query with a window fixed around the local machine's clock, so results
    /// shift as the day changes.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetContasReceberAsync(int codFilial, CancellationToken cancellationToken)
    {
        // Both bounds keep the time-of-day of DateTime.Today, which is midnight, and the period
        // query truncates them with .Date again in any case.
        var inicio = DateTime.Today.AddYears(-1);
        var fim = DateTime.Today.AddYears(1);
        // The window spans from one year before today to one year after it, so it also covers
        // receivables that fall due in the future.
        return await GetContasReceberByPeriodAsync(codFilial, inicio, fim, cancellationToken);
    }

    /// <summary>
    /// Mirrors the payables query for crb_documento. It uses the same inclusive due-date range on
    /// .Date values, the same sit = 'A' and situacao != 3 filters, and the same descending order.
    /// The audit columns (data_in/hora_in/use_in and the _al and _ex sets) are passed through, with
    /// dates cut by ToDateString and times and users kept as normalized text. In the mapping, ok
    /// defaults to "N", sistema to "F", sit to "A", parcela and situacao to 1, and every valor_*
    /// field to 0m.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetContasReceberByPeriodAsync(int codFilial, DateTime dataInicio, DateTime dataFim, CancellationToken cancellationToken)
        => (await _database.QueryAsync(
                """
               select crb.id_receber,
                      crb.cod_filial,
                      crb.cod_receber,
                      crb.id_pessoa,
                      crb.id_portador,
                      crb.id_documento,
                      crb.id_pl_conta,
                      crb.id_venda,
                      crb.data_emissao,
                      crb.data_vencimento,
                      crb.data_prorrogacao,
                      crb.parcela,
                      crb.documento,
                      crb.valor_original,
                      crb.valor_pago,
                      crb.valor_juros,
                      crb.valor_desconto,
                      crb.valor_multa,
                      crb.nosso_numero,
                      crb.situacao,
                      crb.ok,
                      crb.sistema,
                      crb.sit,
                      crb.data_in,
                      crb.hora_in,
                      crb.use_in,
                      crb.data_al,
                      crb.hora_al,
                      crb.use_al,
                      crb.data_ex,
                      crb.hora_ex,
                      crb.use_ex,
                      crb.data_pagamento,
                      crb.id_vendedor,
                      crb.tipo,
                      crb.valor_pagar,
                      crb.id_conta_corrente,
                      crb.obs
               from crb_documento crb
               where crb.cod_filial = @p0
                 and crb.data_vencimento between @p1 and @p2
                 and crb.sit = 'A'
                 and crb.situacao != 3
               order by crb.data_vencimento desc, crb.id_receber desc
               """, [codFilial, dataInicio.Date, dataFim.Date], cancellationToken))
            .Select(row => new Dictionary<string, object?>
            {
                ["id_receber_gestores"] = row["id_receber"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_receber"] = row["cod_receber"],
                ["id_pessoa"] = row["id_pessoa"],
                ["id_portador"] = row["id_portador"],
                ["id_documento"] = row["id_documento"],
                ["id_pl_conta"] = row["id_pl_conta"],
                ["id_venda"] = row["id_venda"],
                ["data_emissao"] = ToDateString(row["data_emissao"]),
                ["data_vencimento"] = ToDateString(row["data_vencimento"]),
                ["data_prorrogacao"] = ToDateString(row["data_prorrogacao"]),
                ["parcela"] = ToInt(row["parcela"], 1),
                ["documento"] = NormalizeText(row["documento"]),
                ["valor_original"] = ToDecimal(row["valor_original"], 0m),
                ["valor_pago"] = ToDecimal(row["valor_pago"], 0m),
                ["valor_juros"] = ToDecimal(row["valor_juros"], 0m),
                ["valor_desconto"] = ToDecimal(row["valor_desconto"], 0m),
                ["valor_multa"] = ToDecimal(row["valor_multa"], 0m),
                ["nosso_numero"] = NormalizeText(row["nosso_numero"]),
                ["situacao"] = ToInt(row["situacao"], 1),
                ["ok"] = FirstNonBlank(row["ok"]?.ToString(), "N"),
                ["sistema"] = FirstNonBlank(row["sistema"]?.ToString(), "F"),
                ["sit"] = FirstNonBlank(row["sit"]?.ToString(), "A"),
                ["data_in"] = ToDateString(row["data_in"]),
                ["hora_in"] = NormalizeText(row["hora_in"]),
                ["use_in"] = NormalizeText(row["use_in"]),
                ["data_al"] = ToDateString(row["data_al"]),
                ["hora_al"] = NormalizeText(row["hora_al"]),
                ["use_al"] = NormalizeText(row["use_al"]),
                ["data_ex"] = ToDateString(row["data_ex"]),
                ["hora_ex"] = NormalizeText(row["hora_ex"]),
                ["use_ex"] = NormalizeText(row["use_ex"]),
                ["data_pagamento"] = ToDateString(row["data_pagamento"]),
                ["id_vendedor"] = row["id_vendedor"],
                ["tipo"] = NormalizeText(row["tipo"]),
                ["valor_pagar"] = ToDecimal(row["valor_pagar"], 0m),
                ["id_conta_corrente"] = row["id_conta_corrente"],
                ["obs"] = NormalizeText(row["obs"])
            })
            .ToList();

    /// <summary>
    /// Cuts a date-like value down to its first ten characters, so a text such as "YYYY-MM-DD
    /// hh:mm:ss" becomes "YYYY-MM-DD". The result depends on the text that NormalizeText returns
    /// for the value.
    /// </summary>
    private static string? ToDateString(object? value)
    {
        // A null from NormalizeText passes straight through as null. No substring is attempted on
        // it.
        var text = NormalizeText(value);
        if (text is null) return null;
        // Text shorter than ten characters is returned unchanged rather than padded or rejected,
        // so a 7-character value stays 7 characters long.
        return text.Length >= 10 ? text[..10] : text;
    }

    /// <summary>
    /// Incremental read of purchase invoices for the sync. It covers only notes launched in the
    /// last 365 days by the database server's current_date. When since is given, it keeps only
    /// notes whose sync date plus sync time is at or after since. Because the comparison is
    /// inclusive, a note stamped exactly at since is read again on the next run. The order follows
    /// the sync timestamp, with nulls first, and then id_nota_ent, so equal timestamps still come
    /// back in a stable order.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaEntradaAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        // Gets the SQL text used as the sync date for alias ne. The last argument, data_lancamento
        // as a date, is an expression built from columns that always exist. The returned string is
        // pasted into the select, where and order by clauses, so it must be valid SQL for alias
        // ne.
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync(
            "mv_nota_entrada",
            "ne",
            "mv_nota_entrada",
            "ne",
            "ne.data_lancamento::date",
            cancellationToken);
        // Builds the matching time expression, whose last argument is midnight. The where clause
        // adds it to the date cast to timestamp, so it must produce a time or interval value.
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync(
            "mv_nota_entrada",
            "ne",
            "mv_nota_entrada",
            "ne",
            "time '00:00'",
            cancellationToken);

        // The same as in the period variant, tipo_compra is 'BONIFICACAO' when the joined
        // operation has bonificacao = 'S' or the CFOP is one of the two listed codes, and 'COMPRA'
        // otherwise. Because of the left join, a note whose operation is not found still appears,
        // with desc_operacao '' and bonificacao 'N'. When since is null, cast(@p1 as timestamp) is
        // null turns the timestamp filter off.
        var rows = await _database.QueryAsync(
            $"""
            select ne.id_nota_ent,
                   ne.cod_filial,
                   ne.cod_nota_ent,
                   ne.numero::text as numero,
                   ne.modelo::text as modelo,
                   ne.serie::text as serie,
                   to_char(ne.data_emissao::date, 'YYYY-MM-DD') as data_emissao,
                   to_char(ne.data_lancamento::date, 'YYYY-MM-DD') as data_lancamento,
                   ne.cfop::text as cfop,
                   ne.id_operacao,
                   coalesce(op.desc_operacao, '')::text as desc_operacao,
                   coalesce(op.bonificacao, 'N')::text as bonificacao,
                   case
                       when coalesce(op.bonificacao, 'N') = 'S' or ne.cfop::text in ('1910', '2910')
                           then 'BONIFICACAO'
                       else 'COMPRA'
                   end as tipo_compra,
                   ne.total_prod,
                   ne.total_nota,
                   ne.desconto,
                   ne.frete,
                   ne.seguro,
                   ne.outras_despesas,
                   ne.ipi,
                   ne.sit::text as sit,
                   to_char(ne.data_ex::date, 'YYYY-MM-DD') as data_ex,
                   {timestampDateExpression} as data_sync,
                   {timestampTimeExpression} as hora_sync
            from mv_nota_entrada ne
            left join fis_tipo_operacao op on op.id_operacao = ne.id_operacao
            where ne.cod_filial = @p0
              and ne.data_lancamento >= (current_date - interval '365 days')
              and (cast(@p1 as timestamp) is null or ({timestampDateExpression}::timestamp + {timestampTimeExpression}) >= cast(@p1 as timestamp))
            order by {timestampDateExpression} nulls first, {timestampTimeExpression} nulls first, ne.id_nota_ent
            """, [codFilial, since], cancellationToken);

        // Both purchase-invoice readers share this mapping, so their dictionaries have identical
        // keys.
        return MapNotaEntradaRows(rows);
    }

    /// <summary>
    /// Reads purchase invoices by launch date between startDate.Date and endDate.Date inclusive, in
    /// place of the since filter and the 365-day limit. It still builds the sync expressions only
    /// so that data_sync and hora_sync can feed source_updated_at. The rows are ordered by
    /// data_lancamento, with nulls first, and then id_nota_ent.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaEntradaByPeriodAsync(int codFilial, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync(
            "mv_nota_entrada",
            "ne",
            "mv_nota_entrada",
            "ne",
            "ne.data_lancamento::date",
            cancellationToken);
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync(
            "mv_nota_entrada",
            "ne",
            "mv_nota_entrada",
            "ne",
            "time '00:00'",
            cancellationToken);

        // The select list matches GetNotaEntradaAsync column for column, which MapNotaEntradaRows
        // relies on. Any column added here must be added to the incremental query as well.
        var rows = await _database.QueryAsync(
            $"""
            select ne.id_nota_ent,
                   ne.cod_filial,
                   ne.cod_nota_ent,
                   ne.numero::text as numero,
                   ne.modelo::text as modelo,
                   ne.serie::text as serie,
                   to_char(ne.data_emissao::date, 'YYYY-MM-DD') as data_emissao,
                   to_char(ne.data_lancamento::date, 'YYYY-MM-DD') as data_lancamento,
                   ne.cfop::text as cfop,
                   ne.id_operacao,
                   coalesce(op.desc_operacao, '')::text as desc_operacao,
                   coalesce(op.bonificacao, 'N')::text as bonificacao,
                   case
                       when coalesce(op.bonificacao, 'N') = 'S' or ne.cfop::text in ('1910', '2910')
                           then 'BONIFICACAO'
                       else 'COMPRA'
                   end as tipo_compra,
                   ne.total_prod,
                   ne.total_nota,
                   ne.desconto,
                   ne.frete,
                   ne.seguro,
                   ne.outras_despesas,
                   ne.ipi,
                   ne.sit::text as sit,
                   to_char(ne.data_ex::date, 'YYYY-MM-DD') as data_ex,
                   {timestampDateExpression} as data_sync,
                   {timestampTimeExpression} as hora_sync
            from mv_nota_entrada ne
            left join fis_tipo_operacao op on op.id_operacao = ne.id_operacao
            where ne.cod_filial = @p0
              and ne.data_lancamento between @p1::date and @p2::date
            order by ne.data_lancamento nulls first, ne.id_nota_ent
            """, [codFilial, startDate.Date, endDate.Date], cancellationToken);

        return MapNotaEntradaRows(rows);
    }

    /// <summary>
    /// Maps purchase-invoice rows to output dictionaries. The date columns arrive already formatted
    /// as 'YYYY-MM-DD' by to_char, so they only go through NormalizeText. bonificacao falls back to
    /// "N" and sit to "A", and every amount defaults to 0m. source_updated_at combines the
    /// data_sync and hora_sync values computed in SQL.
    /// </summary>
    private static List<Dictionary<string, object?>> MapNotaEntradaRows(IReadOnlyList<Dictionary<string, object?>> rows)
        => rows.Select(row => new Dictionary<string, object?>
            {
                ["id_nota_ent_gestores"] = row["id_nota_ent"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_nota_ent"] = row["cod_nota_ent"],
                ["numero"] = NormalizeText(row["numero"]),
                ["modelo"] = NormalizeText(row["modelo"]),
                ["serie"] = NormalizeText(row["serie"]),
                ["data_emissao"] = NormalizeText(row["data_emissao"]),
                ["data_lancamento"] = NormalizeText(row["data_lancamento"]),
                ["cfop"] = NormalizeText(row["cfop"]),
                ["id_operacao"] = row["id_operacao"],
                ["desc_operacao"] = NormalizeText(row["desc_operacao"]),
                ["bonificacao"] = FirstNonBlank(row["bonificacao"]?.ToString(), "N"),
                ["tipo_compra"] = NormalizeText(row["tipo_compra"]),
                ["total_prod"] = ToDecimal(row["total_prod"], 0m),
                ["total_nota"] = ToDecimal(row["total_nota"], 0m),
                ["desconto"] = ToDecimal(row["desconto"], 0m),
                ["frete"] = ToDecimal(row["frete"], 0m),
                ["seguro"] = ToDecimal(row["seguro"], 0m),
                ["outras_despesas"] = ToDecimal(row["outras_despesas"], 0m),
                ["ipi"] = ToDecimal(row["ipi"], 0m),
                ["sit"] = FirstNonBlank(row["sit"]?.ToString(), "A"),
                ["data_ex"] = NormalizeText(row["data_ex"]),
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
            })
            .ToList();

    /// <summary>
    /// Incremental read of sales invoices of model 55 or 65 emitted in the last 365 days, with the
    /// same inclusive since filter and timestamp ordering as the purchase reader. Notes whose
    /// situacao_xml is 4 or 5 are excluded, and a null situacao_xml counts as 1. For model 55,
    /// tipo_nota must be 'N', ind_oper must be '1' and the CFOP must be in the sales list, with
    /// null tipo_nota and ind_oper passing as 'N' and '1'. Model 65 skips those three checks. For
    /// example, a model 55 note whose CFOP is not listed is left out, while a model 65 note with
    /// the same CFOP is kept.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaSaidaAsync(int codFilial, string tenantCnpj, DateTime? since, CancellationToken cancellationToken)
    {
        // The CFOP list comes from _integrityCfops.Value when that is non-null. Otherwise it is
        // requested from the remote engine for the tenant's CNPJ on every call.
        var cfopCodigos = _integrityCfops.Value
                          ?? await _remoteEngine.GetCfopVendaCodigosAsync(tenantCnpj, cancellationToken);
        // An empty list ends the read before any query runs, so no notes are returned at all, not
        // even model 65 notes, which the SQL would accept without a CFOP match.
        if (cfopCodigos.Count == 0)
        {
            return [];
        }

        // For sales notes the final date argument is data_emissao, so notes are placed on the
        // timeline by emission date.
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync(
            "mv_nota_saida",
            "ns",
            "mv_nota_saida",
            "ns",
            "ns.data_emissao::date",
            cancellationToken);
        // The time side uses hora_saida and falls back to midnight when it is null, so a note
        // without an exit time still gets a full timestamp for the since comparison.
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync(
            "mv_nota_saida",
            "ns",
            "mv_nota_saida",
            "ns",
            "coalesce(ns.hora_saida, time '00:00')",
            cancellationToken);

        // cfopCodigos.ToArray() is sent as an array parameter so that = any(@p1) can test
        // membership. The three parameters are bound by position as @p0, @p1 and @p2, so their
        // order in the list must match the SQL.
        var rows = await _database.QueryAsync(
            $"""
             select ns.id_nota_saida,
                    ns.cod_filial,
                    ns.numero::text as numero,
                    ns.tipo_nota::text as tipo_nota,
                    ns.modelo::text as modelo,
                    ns.serie::text as serie,
                    to_char(ns.data_emissao::date, 'YYYY-MM-DD') as data_emissao,
                    to_char(ns.data_saida::date, 'YYYY-MM-DD') as data_saida,
                    to_char(ns.hora_saida, 'HH24:MI:SS') as hora_saida,
                    ns.cfop::text as cfop,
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
               and coalesce(ns.situacao_xml, 1) not in (4, 5)
               and (coalesce(ns.tipo_nota::text, 'N') = 'N' or ns.modelo::text = '65')
               and (coalesce(ns.ind_oper::text, '1') = '1' or ns.modelo::text = '65')
               and (ns.cfop::text = any(@p1) or ns.modelo::text = '65')
               and ns.data_emissao >= (current_date - interval '365 days')
               and (cast(@p2 as timestamp) is null or ({timestampDateExpression}::timestamp + {timestampTimeExpression}) >= cast(@p2 as timestamp))
             order by {timestampDateExpression} nulls first, {timestampTimeExpression} nulls first, ns.id_nota_saida
             """, [codFilial, cfopCodigos.ToArray(), since], cancellationToken);

        // hora_saida is formatted as HH24:MI:SS in SQL and kept as text. tot_total_nota defaults
        // to 0m, and the id_* columns are copied without conversion.
        return rows.Select(row => new Dictionary<string, object?>
            {
                ["id_nota_saida_gestores"] = row["id_nota_saida"],
                ["cod_filial"] = row["cod_filial"],
                ["numero"] = NormalizeText(row["numero"]),
                ["tipo_nota"] = NormalizeText(row["tipo_nota"]),
                ["modelo"] = NormalizeText(row["modelo"]),
                ["serie"] = NormalizeText(row["serie"]),
                ["data_emissao"] = NormalizeText(row["data_emissao"]),
                ["data_saida"] = NormalizeText(row["data_saida"]),
                ["hora_saida"] = NormalizeText(row["hora_saida"]),
                ["cfop"] = NormalizeText(row["cfop"]),
                ["tot_total_nota"] = ToDecimal(row["tot_total_nota"], 0m),
                ["situacao_xml"] = NormalizeText(row["situacao_xml"]),
                ["ind_oper"] = NormalizeText(row["ind_oper"]),
                ["id_forma"] = row["id_forma"],
                ["id_pessoa"] = row["id_pessoa"],
                ["id_vendedor"] = row["id_vendedor"],
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
            })
            .ToList();
    }

    /// <summary>
    /// Reads the line items of the same sales notes that GetNotaSaidaAsync selects. It joins each
    /// item to its header on both id_nota_saida and cod_filial and repeats the header filters. The
    /// CFOP check, the early empty return and the timestamp expressions all work on the header
    /// alias ns, so an item's sync time is its note's time. Rows are ordered by that timestamp,
    /// then note id, then item.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetNotaSaidaItensAsync(int codFilial, string tenantCnpj, DateTime? since, CancellationToken cancellationToken)
    {
        // This uses the same CFOP source and the same rule as the note reader. An empty list
        // returns no items without querying.
        var cfopCodigos = _integrityCfops.Value
                          ?? await _remoteEngine.GetCfopVendaCodigosAsync(tenantCnpj, cancellationToken);
        if (cfopCodigos.Count == 0)
        {
            return [];
        }

        // The alias ns points at the header table, not the items table, so the item rows carry
        // their note's timestamp in data_sync and hora_sync.
        var timestampDateExpression = await BuildTimestampDateExpressionWithFallbackAsync(
            "mv_nota_saida",
            "ns",
            "mv_nota_saida",
            "ns",
            "ns.data_emissao::date",
            cancellationToken);
        var timestampTimeExpression = await BuildTimestampTimeExpressionWithFallbackAsync(
            "mv_nota_saida",
            "ns",
            "mv_nota_saida",
            "ns",
            "coalesce(ns.hora_saida, time '00:00')",
            cancellationToken);

        // The three cost columns fill gaps from the product price table only for notes emitted
        // within the last month. p_custo keeps the item's own value when it is non-zero.
        // Otherwise, for a recent note, it takes the first non-zero of preco_custo,
        // preco_custo_medio, custo_contabil and preco_compra, and else falls back to 0. For
        // example, an item with p_custo 0 on a ten-day-old note, where the price row has
        // preco_custo 0 and preco_custo_medio 12.5, gets 12.5. On a two-month-old note the same
        // item gets 0. preco_custo and preco_custo_medio follow the same pattern, each with its
        // own price column.
        var rows = await _database.QueryAsync(
            $"""
             select nsi.id_ns_itens,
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
                                           and pc.cod_filial = nsi.cod_filial
             where nsi.cod_filial = @p0
               and ns.modelo in ('55', '65')
               and (coalesce(ns.tipo_nota::text, 'N') = 'N' or ns.modelo::text = '65')
               and coalesce(ns.situacao_xml, 1) not in (4, 5)
               and (coalesce(ns.ind_oper::text, '1') = '1' or ns.modelo::text = '65')
               and (ns.cfop::text = any(@p1) or ns.modelo::text = '65')
               and ns.data_emissao >= (current_date - interval '365 days')
               and (cast(@p2 as timestamp) is null or ({timestampDateExpression}::timestamp + {timestampTimeExpression}) >= cast(@p2 as timestamp))
             order by {timestampDateExpression} nulls first, {timestampTimeExpression} nulls first, nsi.id_nota_saida, nsi.item
             """, [codFilial, cfopCodigos.ToArray(), since], cancellationToken);

        // The item, note and product ids get the _gestores suffix. quantity, value and cost fields
        // become decimals that default to 0m, and source_updated_at is built from the header-based
        // sync date and time.
        return rows.Select(row => new Dictionary<string, object?>
            {
                ["id_ns_itens_gestores"] = row["id_ns_itens"],
                ["id_nota_saida_gestores"] = row["id_nota_saida"],
                ["cod_filial"] = row["cod_filial"],
                ["id_produto_gestores"] = row["id_produto"],
                ["item"] = NormalizeText(row["item"]),
                ["quantidade"] = ToDecimal(row["quantidade"], 0m),
                ["valor_unitario"] = ToDecimal(row["valor_unitario"], 0m),
                ["subtotal"] = ToDecimal(row["subtotal"], 0m),
                ["desconto"] = ToDecimal(row["desconto"], 0m),
                ["valor_total"] = ToDecimal(row["valor_total"], 0m),
                ["p_custo"] = ToDecimal(row["p_custo"], 0m),
                ["preco_custo"] = ToDecimal(row["preco_custo"], 0m),
                ["preco_custo_medio"] = ToDecimal(row["preco_custo_medio"], 0m),
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
            })
            .ToList();
    }
}
