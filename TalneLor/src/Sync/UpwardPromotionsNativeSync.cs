using Microsoft.Extensions.Logging;
using Npgsql;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using static TalneLor.Sync.UpwardNativeSync;

namespace TalneLor.Sync;

/// <summary>
/// Upward "promocoes": a promotion with its products ("produtos") and branches ("filiais") becomes
/// est_promocao, est_promocao_produtos and est_promocao_filiais rows, read from the same keys the
/// down sync sends for app_promocao, app_promocao_produtos and app_promocao_filiais.
/// </summary>
public sealed class UpwardPromotionsNativeSync : UpwardRecordNativeSync
{
    private const string PromocoesTable = "promocoes";

    /// <summary>
    /// Header columns taken as sent, with the defaults the down sync gives a missing value.
    /// </summary>
    private static readonly (string Column, object? Default)[] HeaderColumns =
    [
        ("desc_promocao", null), ("sem_validade", "N"), ("tipo_promocao", "NR"), ("acumular_qtde", "N"),
        ("inativar_promocao", "N"), ("preco_fixo", "N"), ("clube_desconto", "N"), ("catalogo_digital", "N"),
        ("exibir_pdv", "S"), ("sit", "A"), ("qtde_maxima", 0m), ("desconto_per", 0m), ("desconto_val", 0m),
        ("qtde_minima", 0m), ("limite_vezes_cupom", null)
    ];

    public UpwardPromotionsNativeSync(EngineOptions options, RemoteEngineClient remoteEngine, ILogger<UpwardPromotionsNativeSync> logger)
        : base(options, remoteEngine, logger)
    {
    }

    /// <summary>
    /// Promotions need no tenant, so ApplyPromocaoAsync is passed as it stands.
    /// </summary>
    public Task<int> SyncPromocoesAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        DrainAsync(PromocoesTable, tenantCnpj, ApplyPromocaoAsync, cancellationToken);

    private async Task<Dictionary<string, object?>?> ApplyPromocaoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        Dictionary<string, object?> promocao,
        CancellationToken cancellationToken)
    {
        var remoteId = ReadCustomerValue(promocao, "id");
        var codFilial = ReadCustomerInt(promocao, "cod_filial");
        // A description of only whitespace counts as missing.
        if (codFilial is null || string.IsNullOrWhiteSpace(ReadCustomerString(promocao, "desc_promocao")))
        {
            _logger.LogWarning("Promocao {RemoteId}: filial ou descricao ausente.", remoteId);
            return null;
        }

        // The values follow HeaderColumns order, which the parameter numbers below depend on. Only
        // a null value takes the default.
        var header = HeaderColumns.Select(column => ReadCustomerValue(promocao, column.Column) ?? column.Default).ToList();
        // Dates go as text and are cast with ::date in SQL. A missing date stays null, and text
        // that is not a date fails the statement.
        var dates = new object?[] { ReadCustomerString(promocao, "data_inicial"), ReadCustomerString(promocao, "data_final") };
        var idPro = ReadCustomerLong(promocao, "id_pro_gestores");
        // An id_pro_gestores that Gestores does not hold falls to the insert branch. There the
        // promotion gets a new id, and the sent one is ignored.
        var storedCode = idPro is null
            ? null
            : await ScalarAsync(connection, transaction, "select cod_pro from est_promocao where id_pro = @p0", [idPro], cancellationToken);
        int codPro;
        if (storedCode is not null)
        {
            // A promotion Gestores already holds is updated in place; its products and branches are
            // replaced by the ones sent.
            codPro = ToCustomerInt(storedCode);
            // @p0 is id_pro, @p1 and @p2 are the dates, and the header starts at @p3. With 15
            // header columns that is @p3 to @p17.
            var assignments = string.Join(", ", HeaderColumns.Select((column, index) => $"{column.Column} = @p{index + 3}"));
            await ExecuteAsync(connection, transaction,
                $"update est_promocao set data_inicial = @p1::date, data_final = @p2::date, {assignments}, data_al = current_date, hora_al = localtime(0), use_al = 'GARROBEXENGINE' where id_pro = @p0",
                [idPro, .. dates, .. header], cancellationToken);
            // Products and branches are deleted before the loops below insert the ones sent. A
            // promotion sent without products or branches ends up with none.
            await ExecuteAsync(connection, transaction, "delete from est_promocao_produtos where id_pro = @p0", [idPro], cancellationToken);
            await ExecuteAsync(connection, transaction, "delete from est_promocao_filiais where id_pro = @p0", [idPro], cancellationToken);
        }
        else
        {
            codPro = await GetNextCodeAsync(connection, transaction, "est_promocao", codFilial.Value, cancellationToken);
            idPro = ComposeGestoresId(codFilial.Value, codPro);
            var columns = string.Join(", ", HeaderColumns.Select(column => column.Column));
            // @p0 to @p4 are id, code, branch and the two dates, so the header starts at @p5. With
            // 15 columns that is @p5 to @p19.
            var values = string.Join(", ", HeaderColumns.Select((_, index) => $"@p{index + 5}"));
            await ExecuteAsync(connection, transaction,
                $"insert into est_promocao (id_pro, cod_pro, cod_filial, data_inicial, data_final, {columns}, sistema, data_in, hora_in, use_in) values (@p0, @p1, @p2, @p3::date, @p4::date, {values}, 'F', current_date, localtime(0), 'GARROBEXENGINE')",
                [idPro, codPro, codFilial, .. dates, .. header], cancellationToken);
        }

        // Each product row draws a new code from the promotion's branch sequence, even when it
        // replaces a deleted row.
        foreach (var produto in ReadChildren(promocao, "produtos"))
        {
            var code = await GetNextCodeAsync(connection, transaction, "est_promocao_produtos", codFilial.Value, cancellationToken);
            await ExecuteAsync(connection, transaction, """
                insert into est_promocao_produtos (
                    id_prom_prod, cod_prom_prod, id_pro, cod_filial, id_produto, preco_promocao,
                    quantidade_minima, quantidade_venda, id_mult
                ) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)
                """,
            [
                ComposeGestoresId(codFilial.Value, code), code, idPro, codFilial,
                ReadCustomerInt(produto, "id_produto_gestores"),
                ToDecimal(ReadCustomerValue(produto, "preco_promocao"), 0m), ToDecimal(ReadCustomerValue(produto, "quantidade_minima"), 0m),
                ToDecimal(ReadCustomerValue(produto, "quantidade_venda"), 0m), ReadCustomerInt(produto, "id_mult")
            ], cancellationToken);
        }

        foreach (var filial in ReadChildren(promocao, "filiais"))
        {
            // A branch entry without cod_filial_pro stands for the promotion's own branch, and one
            // without ativo is active.
            var code = await GetNextCodeAsync(connection, transaction, "est_promocao_filiais", codFilial.Value, cancellationToken);
            await ExecuteAsync(connection, transaction, """
                insert into est_promocao_filiais (id_fl_pro, cod_fl_pro, id_pro, cod_filial, cod_filial_pro, ativo)
                values (@p0, @p1, @p2, @p3, @p4, @p5)
                """,
            [
                ComposeGestoresId(codFilial.Value, code), code, idPro, codFilial,
                ReadCustomerInt(filial, "cod_filial_pro") ?? codFilial,
                ReadCustomerString(filial, "ativo") ?? "S"
            ], cancellationToken);
        }

        // "updated" is sent only when an existing promotion was found by its id. A new one, or one
        // whose id was not found, is "synced".
        return new Dictionary<string, object?>
        {
            ["id"] = remoteId,
            ["idProGestores"] = idPro,
            ["codPro"] = codPro,
            ["codFilial"] = codFilial,
            ["status"] = storedCode is null ? "synced" : "updated"
        };
    }
}
