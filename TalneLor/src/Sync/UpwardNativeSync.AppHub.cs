/*
 * Handles two AppHub record modules, inventory adjustments and product lookup requests, each run
 * through RunRecordModuleAsync with its own per-record handler. The adjustment handler checks the
 * record, then, in one transaction, finds the branch's stock location, locks the current balance,
 * overwrites it or inserts it when absent, and writes a movement row. Any failure rolls back and
 * yields null. The lookup handler asks LookupAppHubProductInGestoresAsync for the product and
 * builds a reply whether or not it is found.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// The two module methods differ only in their module constant and handler; both return the int
    /// that RunRecordModuleAsync yields for the tenant.
    /// </summary>
    public Task<int> SyncAppHubInventoryAdjustmentsAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync(AppHubInventoryAdjustmentsModule, tenantCnpj, ApplyAppHubInventoryAdjustmentAsync!, cancellationToken);

    public Task<int> SyncAppHubProductLookupRequestsAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        RunRecordModuleAsync(AppHubProductLookupRequestsModule, tenantCnpj, AnswerAppHubProductLookupAsync!, cancellationToken);

    /// <summary>
    /// Sets the counted stock of a product in the branch's stock location (tab_configuracao) and
    /// records the difference as a movement: confirmed minus previous, type "E" when it is zero or
    /// more, otherwise "S". Returns null to leave the adjustment pending.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ApplyAppHubInventoryAdjustmentAsync(
        Dictionary<string, object?> adjustment,
        CancellationToken cancellationToken)
    {
        // Each field is read under two key names, a camelCase one and a snake_case one.
        var remoteId = ReadCustomerValue(adjustment, "id");
        var idProduto = ReadCustomerInt(adjustment, "idProdutoGestores", "id_produto_gestores");
        var codFilial = ReadCustomerInt(adjustment, "codFilial", "cod_filial");
        // A null or zero product id fails the "is not > 0" test. A null quantity becomes an empty
        // string and fails the parse. Parsing uses the invariant culture, so "12.5" reads as
        // twelve and a half.
        var confirmedValue = ReadCustomerValue(adjustment, "confirmedQuantity", "confirmed_quantity");
        // A quantity that is not a number leaves the adjustment pending rather than zeroing the stock.
        if (idProduto is not > 0 || codFilial is null ||
            !decimal.TryParse(Convert.ToString(confirmedValue, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var confirmedQuantity))
        {
            _logger.LogWarning("Ajuste de estoque {RemoteId}: produto, filial ou quantidade confirmada ausente.", remoteId);
            return null;
        }

        // The connection and transaction are disposed on every exit. Every read and write below
        // shares this transaction, so the balance and the movement land together or not at all.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // The stock location comes from the branch's configuration row, and "limit 1" takes a
            // single row if several match.
            var idLocal = await ScalarAsync(connection, transaction, "select id_local from tab_configuracao where cod_filial = @p0 limit 1", [codFilial], cancellationToken);
            var product = await ScalarAsync(connection, transaction, "select id_produto from est_produto where id_produto = @p0", [idProduto], cancellationToken);
            if (idLocal is null || product is null)
            {
                _logger.LogWarning("Ajuste de estoque {RemoteId}: produto {IdProduto} ou local de estoque da filial {CodFilial} nao encontrado.", remoteId, idProduto, codFilial);
                // Nothing has been written yet; the rollback only ends the transaction before the
                // adjustment is left pending.
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }

            // "for update" locks the balance row until commit, so a concurrent adjustment of the
            // same row waits instead of reading the same previous quantity. A missing row reads as
            // 0m through the fallback.
            var previousQuantity = ToDecimal(await ScalarAsync(connection, transaction, """
                select saldo_atual
                from est_estoque
                where cod_filial = @p0 and id_produto = @p1 and id_local = @p2
                for update
                """, [codFilial, idProduto, idLocal], cancellationToken), 0m);
            // Example: a previous 10 and a confirmed 7 give -3, type "S", stored as 3. A previous
            // 10 and a confirmed 12 give +2, type "E".
            var movementQuantity = confirmedQuantity - previousQuantity;
            var movementType = movementQuantity >= 0 ? "E" : "S";

            // An update of 0 rows means no balance exists yet for this branch, product and
            // location.
            var updated = await ExecuteAsync(connection, transaction,
                "update est_estoque set saldo_atual = @p0 where cod_filial = @p1 and id_produto = @p2 and id_local = @p3",
                [confirmedQuantity, codFilial, idProduto, idLocal], cancellationToken);
            if (updated == 0)
            {
                // The new balance row gets the next est_estoque code for this branch.
                var codEstoque = await GetNextCodeAsync(connection, transaction, "est_estoque", codFilial.Value, cancellationToken);
                await ExecuteAsync(connection, transaction,
                    "insert into est_estoque (cod_estoque, cod_filial, id_produto, id_local, saldo_atual) values (@p0, @p1, @p2, @p3, @p4)",
                    [codEstoque, codFilial, idProduto, idLocal, confirmedQuantity], cancellationToken);
            }

            // The movement keeps the size of the change; its type says the direction, as the BI
            // monthly movements read it.
            await ExecuteAsync(connection, transaction,
                "insert into est_movimentacao (cod_filial, id_produto, data, tipo, quantidade) values (@p0, @p1, current_date, @p2, @p3)",
                [codFilial, idProduto, movementType, Math.Abs(movementQuantity)], cancellationToken);
            // The commit runs only after the balance and the movement have both been written.
            await transaction.CommitAsync(cancellationToken);

            // Unlike the stored movement, the reply keeps the signed difference.
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["status"] = "synced",
                ["previousQuantity"] = previousQuantity,
                ["confirmedQuantity"] = confirmedQuantity,
                ["movementType"] = movementType,
                ["movementQuantity"] = movementQuantity
            };
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, rolls the transaction back, is logged and
            // leaves the adjustment pending.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "Erro ao aplicar ajuste de estoque {RemoteId}.", remoteId);
            return null;
        }
    }

    /// <summary>
    /// Answers a product lookup with what Gestores holds. A product that is not found is an answer
    /// too, so the request is confirmed either way; null only when the request lacks its search.
    /// </summary>
    private async Task<Dictionary<string, object?>?> AnswerAppHubProductLookupAsync(
        Dictionary<string, object?> request,
        CancellationToken cancellationToken)
    {
        // The search text is taken from either "search" or "barcode".
        var remoteId = ReadCustomerValue(request, "id");
        var search = ReadCustomerString(request, "search", "barcode");
        var codFilial = ReadCustomerInt(request, "codFilial", "cod_filial");
        if (string.IsNullOrWhiteSpace(search) || codFilial is null)
        {
            _logger.LogWarning("Consulta de produto {RemoteId}: busca ou filial ausente.", remoteId);
            return null;
        }

        // When no product is found, every product field in the reply is null and the status is
        // "not_found".
        var product = await LookupAppHubProductInGestoresAsync(search, codFilial.Value, cancellationToken);
        return new Dictionary<string, object?>
        {
            ["id"] = remoteId,
            ["status"] = product is null ? "not_found" : "found",
            ["idProdutoGestores"] = product?.IdProdutoGestores,
            ["codProduto"] = product?.CodProduto,
            ["barcode"] = product?.Barcode,
            ["description"] = product?.Description,
            ["descriptionPdv"] = product?.DescriptionPdv,
            ["unit"] = product?.Unit,
            ["inativo"] = product?.Inativo,
            ["sit"] = product?.Sit,
            ["exibirForcaVenda"] = product?.ExibirForcaVenda,
            ["currentStock"] = product?.CurrentStock
        };
    }
}
