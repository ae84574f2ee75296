/*
 * Reads one page of a branch's active sales payments (situacao = 1) from the local database,
 * ordered by sale date and then payment id. It uses keyset paging: it resumes from the caller's
 * cursor or, when there is none, from the last payment the remote engine reports. With a forced
 * refresh and no cursor it starts from the earliest row. Each row is renamed to the remote's field
 * names before it is returned.
 */
namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    // Pagina do feed de pagamentos: continua do cursor em que o caller parou ou, sem ele,
    // da ultima marca (data + id) ja recebida pelo remoto.
    private async Task<List<Dictionary<string, object?>>> QueryVendaPagamentoPageAsync(
        int codFilial,
        string tenantCnpj,
        SalePageCursor? cursor,
        bool forceFullRefresh,
        int limit,
        CancellationToken cancellationToken)
    {
        // The remote lookup runs only when there is neither a cursor nor a forced refresh. A
        // cursor still applies during a forced refresh, because lastSent is null and the cursor
        // values are read first.
        var lastSent = forceFullRefresh || cursor is not null
            ? null
            : await _remoteEngine.GetLastVendaPagamentoAsync(codFilial, tenantCnpj, cancellationToken);

        var lastDate = cursor?.Data ?? NormalizeText(lastSent?.GetValueOrDefault("data"));
        var lastId = cursor?.Id ?? ToInt(lastSent?.GetValueOrDefault("id_vd_pgto_gestores"), 0);
        // Both parts are needed. A date with id 0, or an id with no date, falls back to the
        // unfiltered query, so the page restarts from the earliest sale.
        var hasWatermark = !string.IsNullOrWhiteSpace(lastDate) && lastId > 0;

        // The keyset filter and the ordering are both on data then id, so a page cut within one
        // day resumes at the next id whatever the hour.
        var sql = hasWatermark
            ? """
              select vp.id_vd_pgto, v.id_venda, v.data, v.cod_filial, vp.id_forma,
                     fp.desc_forma, vp.valor
              from mv_venda_pagamento vp
              inner join mv_venda v on vp.id_venda = v.id_venda and vp.cod_filial = v.cod_filial
              left join cad_forma_pagamento fp on vp.id_forma = fp.id_forma
              where v.cod_filial = @p0
                and v.situacao = 1
                and (
                  v.data > @p1::date
                  or (v.data = @p1::date and vp.id_vd_pgto > @p2)
                )
              order by v.data asc, vp.id_vd_pgto asc
              limit @p3
              """
            : """
              select vp.id_vd_pgto, v.id_venda, v.data, v.cod_filial, vp.id_forma,
                     fp.desc_forma, vp.valor
              from mv_venda_pagamento vp
              inner join mv_venda v on vp.id_venda = v.id_venda and vp.cod_filial = v.cod_filial
              left join cad_forma_pagamento fp on vp.id_forma = fp.id_forma
              where v.cod_filial = @p0
                and v.situacao = 1
              order by v.data asc, vp.id_vd_pgto asc
              limit @p1
              """;

        // The order must match the placeholders: with a watermark, @p1 is the date, @p2 the id and
        // @p3 the limit; without one, the limit moves to @p1.
        object?[] parameters = hasWatermark
            ? [codFilial, lastDate, lastId, limit]
            : [codFilial, limit];

        var rows = await _database.QueryAsync(sql, parameters, cancellationToken);
        // Source columns get the remote's _gestores names, and valor goes through ToDecimal with
        // 0m as its second argument. All other values pass through unchanged.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_vd_pgto_gestores"] = row["id_vd_pgto"],
            ["id_venda_gestores"] = row["id_venda"],
            ["data"] = row["data"],
            ["cod_filial"] = row["cod_filial"],
            ["id_forma_gestores"] = row["id_forma"],
            ["desc_forma"] = row["desc_forma"],
            ["valor"] = ToDecimal(row["valor"], 0m)
        }).ToList();
    }
}
