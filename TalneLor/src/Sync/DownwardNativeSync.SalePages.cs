/*
 * Reads sale item lines and sale payments for one branch from the local database in pages ordered
 * by sale date and then row id, and turns each row into a dictionary with renamed keys. Each
 * extractor picks its start point from an explicit SalePageCursor, otherwise from the last row the
 * remote engine already holds unless a full refresh is forced, otherwise from the first row. The
 * caller is expected to build the next cursor from the date and id of the last row of each page.
 * Two small helpers trim date text and turn hex photo text into Base64.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Keeps the leading 10 characters of the normalized text, so a 19-character timestamp is cut
    /// to its date part. Shorter text is returned whole, and null stays null.
    /// </summary>
    private static string? ToDateOnlyText(object? value)
    {
        var text = NormalizeText(value);
        if (text is null)
        {
            return null;
        }

        return text.Length >= 10 ? text[..10] : text;
    }

    /// <summary>
    /// Text with a case-insensitive "\x" prefix is read as hex after the prefix and re-encoded as
    /// Base64, so "\x4142" becomes the bytes 0x41 0x42 and then "QUI=". Any other text is returned
    /// unchanged.
    /// </summary>
    private static string? NormalizePhoto(object? value)
    {
        var text = NormalizeText(value);
        if (text is null)
        {
            return null;
        }

        if (!text.StartsWith("\\x", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        try
        {
            return Convert.ToBase64String(Convert.FromHexString(text[2..]));
        }
        catch (FormatException)
        {
            // Odd-length or non-hex digits make FromHexString throw, and the photo is then dropped
            // as null instead of failing the whole page.
            return null;
        }
    }

    /// <summary>
    /// Position just after the last row already read. The date is needed as well as the id because
    /// the queries order by date first, and ids are compared only within one date.
    /// </summary>
    private sealed record SalePageCursor(string Data, int Id);
    private sealed record BiFullLoadMonth(DateTime Month, int SalesCount, decimal SalesTotal);

    private sealed class PersonDocuments
    {
        public string? Cnpj { get; set; }
        public string? Cpf { get; set; }
        public string? Rg { get; set; }
        public string? InscricaoEstadual { get; set; }
    }

    private async Task<List<Dictionary<string, object?>>> ExtractProdutoVendasAsync(
        int codFilial,
        string tenantCnpj,
        int limit,
        bool forceFullRefresh,
        SalePageCursor? cursor,
        CancellationToken cancellationToken)
    {
        // The remote lookup runs only on the first page of an incremental run. A forced refresh
        // with no cursor passes null here, so the unfiltered query starts from the first row.
        var lastProd = (!forceFullRefresh && cursor is null)
            ? await _remoteEngine.GetLastVendaItemAsync(codFilial, tenantCnpj, cancellationToken)
            : null;
        var cursorData = cursor?.Data ?? NormalizeText(lastProd?.GetValueOrDefault("data"));
        var cursorId = cursor?.Id ?? ToInt(lastProd?.GetValueOrDefault("id_vd_prod_gestores"), 0);
        // The cursor applies only with a non-blank date and an id above zero. A missing or
        // unparsable remote id becomes 0 through ToInt, which falls back to the query without a
        // cursor.
        var useIdCursor = !string.IsNullOrWhiteSpace(cursorData) && cursorId > 0;

        // The cursor condition matches the ORDER BY, so pages neither repeat nor skip rows. For a
        // cursor of date D and id 500, id 501 on D is read, id 500 is not, and every row on a
        // later date is read whatever its id. Only items with situacao 1 whose sale also has
        // situacao 1 are read, and the left join keeps items with no product row, with the product
        // fields set to null.
        var sql = useIdCursor
            ? """
                select vp.id_vd_prod, v.id_venda, v.data, vp.cod_filial, vp.id_produto,
                       p.cod_produto, p.desc_produto, vp.item, vp.situacao,
                       vp.quantidade, vp.valor_unitario, vp.desconto, vp.acrescimo,
                       vp.total, vp.p_custo, vp.p_venda, vp.hora, vp.id_vendedor,
                       p.id_grupo, p.id_subgrupo, p.id_departamento, p.id_familia,
                       p.id_secao, p.id_colecao, p.id_segmento, p.id_montadora
                from mv_venda_produto vp
                inner join mv_venda v on vp.id_venda = v.id_venda and vp.cod_filial = v.cod_filial
                left join est_produto p on vp.id_produto = p.id_produto
                where vp.cod_filial = @p0
                  and v.situacao = 1
                  and vp.situacao = 1
                  and (
                    v.data > @p1::date
                    or (v.data = @p1::date and vp.id_vd_prod > @p2)
                  )
                order by v.data asc, vp.id_vd_prod asc
                limit @p3
                """
            : """
                select vp.id_vd_prod, v.id_venda, v.data, vp.cod_filial, vp.id_produto,
                       p.cod_produto, p.desc_produto, vp.item, vp.situacao,
                       vp.quantidade, vp.valor_unitario, vp.desconto, vp.acrescimo,
                       vp.total, vp.p_custo, vp.p_venda, vp.hora, vp.id_vendedor,
                       p.id_grupo, p.id_subgrupo, p.id_departamento, p.id_familia,
                       p.id_secao, p.id_colecao, p.id_segmento, p.id_montadora
                from mv_venda_produto vp
                inner join mv_venda v on vp.id_venda = v.id_venda and vp.cod_filial = v.cod_filial
                left join est_produto p on vp.id_produto = p.id_produto
                where vp.cod_filial = @p0
                  and v.situacao = 1
                  and vp.situacao = 1
                order by v.data asc, vp.id_vd_prod asc
                limit @p1
                """;

        // The array order must follow the placeholder numbers. The unfiltered query uses @p1 for
        // the limit, so its array has only two entries.
        object[] parameters = useIdCursor
            ? [codFilial, cursorData!, cursorId, limit]
            : [codFilial, limit];

        var rows = await _database.QueryAsync(sql, parameters, cancellationToken);

        // Ids gain the _gestores suffix, cod_produto becomes a string, a null situacao defaults to
        // 1, money and quantity columns go through ToDecimal, and hora through NormalizeText.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_vd_prod_gestores"] = row["id_vd_prod"],
            ["id_venda_gestores"] = row["id_venda"],
            ["data"] = row["data"],
            ["cod_filial"] = row["cod_filial"],
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_produto"] = row["cod_produto"]?.ToString(),
            ["desc_produto"] = row["desc_produto"],
            ["item"] = row["item"],
            ["situacao"] = row["situacao"] ?? 1,
            ["quantidade"] = ToDecimal(row["quantidade"]),
            ["valor_unitario"] = ToDecimal(row["valor_unitario"]),
            ["desconto"] = ToDecimal(row["desconto"]),
            ["acrescimo"] = ToDecimal(row["acrescimo"]),
            ["total"] = ToDecimal(row["total"]),
            ["p_custo"] = ToDecimal(row["p_custo"]),
            ["p_venda"] = ToDecimal(row["p_venda"]),
            ["hora"] = NormalizeText(row["hora"]),
            ["id_vendedor"] = row["id_vendedor"],
            ["id_grupo"] = row["id_grupo"],
            ["id_subgrupo"] = row["id_subgrupo"],
            ["id_departamento"] = row["id_departamento"],
            ["id_familia"] = row["id_familia"],
            ["id_secao"] = row["id_secao"],
            ["id_colecao"] = row["id_colecao"],
            ["id_segmento"] = row["id_segmento"],
            ["id_montadora"] = row["id_montadora"]
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> ExtractVendaPagamentosAsync(
        int codFilial,
        string tenantCnpj,
        int limit,
        bool forceFullRefresh,
        SalePageCursor? cursor,
        CancellationToken cancellationToken)
    {
        // Same cursor selection as for items, but the remote id is read from id_vd_pgto_gestores.
        var lastPgto = (!forceFullRefresh && cursor is null)
            ? await _remoteEngine.GetLastVendaPagamentoAsync(codFilial, tenantCnpj, cancellationToken)
            : null;
        var cursorData = cursor?.Data ?? NormalizeText(lastPgto?.GetValueOrDefault("data"));
        var cursorId = cursor?.Id ?? ToInt(lastPgto?.GetValueOrDefault("id_vd_pgto_gestores"), 0);
        var useIdCursor = !string.IsNullOrWhiteSpace(cursorData) && cursorId > 0;

        // Only payment rows with situacao 1 are read. The payment form description comes from
        // glo_prazo, matched on both form id and branch, and stays null when there is no match.
        var sql = useIdCursor
            ? """
                select vpf.id_vd_pgto, v.id_venda, v.data, vpf.cod_filial, vpf.id_forma,
                       p.desc_prazo as desc_forma, vpf.valor
                from mv_venda_pgto vpf
                inner join mv_venda v on vpf.id_venda = v.id_venda and vpf.cod_filial = v.cod_filial
                left join glo_prazo p on vpf.id_forma = p.id_prazo and vpf.cod_filial = p.cod_filial
                where vpf.cod_filial = @p0 and vpf.situacao = 1
                  and (
                    v.data > @p1::date
                    or (v.data = @p1::date and vpf.id_vd_pgto > @p2)
                  )
                order by v.data asc, vpf.id_vd_pgto asc
                limit @p3
                """
            : """
                select vpf.id_vd_pgto, v.id_venda, v.data, vpf.cod_filial, vpf.id_forma,
                       p.desc_prazo as desc_forma, vpf.valor
                from mv_venda_pgto vpf
                inner join mv_venda v on vpf.id_venda = v.id_venda and vpf.cod_filial = v.cod_filial
                left join glo_prazo p on vpf.id_forma = p.id_prazo and vpf.cod_filial = p.cod_filial
                where vpf.cod_filial = @p0 and vpf.situacao = 1
                order by v.data asc, vpf.id_vd_pgto asc
                limit @p1
                """;

        // Same placeholder order as the item query, with the limit last.
        object[] parameters = useIdCursor
            ? [codFilial, cursorData!, cursorId, limit]
            : [codFilial, limit];

        var rows = await _database.QueryAsync(sql, parameters, cancellationToken);

        // Keeps the sale date and sale id on each payment, so the same date and id pair can serve
        // as the next page's cursor.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_vd_pgto_gestores"] = row["id_vd_pgto"],
            ["id_venda_gestores"] = row["id_venda"],
            ["data"] = row["data"],
            ["cod_filial"] = row["cod_filial"],
            ["id_forma_gestores"] = row["id_forma"],
            ["desc_forma"] = row["desc_forma"],
            ["valor"] = ToDecimal(row["valor"])
        }).ToList();
    }
}
