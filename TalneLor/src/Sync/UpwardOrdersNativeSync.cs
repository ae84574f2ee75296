/*
 * Turns app orders from the remote "pedidos" table into Gestores sales order headers and item
 * rows. SyncPedidosAsync gives DrainAsync the table name and a handler that works on the
 * connection and transaction DrainAsync supplies. The handler checks the order and its customer,
 * then looks for a copy Gestores already holds. If a copy exists, it reconciles that copy with the
 * remote engine. Otherwise it inserts a header under a new per-branch code, then one item row per
 * child, and returns a confirmation. It returns null whenever it declines an order.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using static TalneLor.Sync.UpwardNativeSync;

namespace TalneLor.Sync;

/// <summary>
/// Upward "pedidos": orders placed in the app become mv_pedido_venda and mv_pedido_venda_produto
/// rows, read from the same keys the down sync sends for app_pedidos.
/// </summary>
public sealed class UpwardOrdersNativeSync : UpwardRecordNativeSync
{
    /// <summary>
    /// The remote table name that DrainAsync drains.
    /// </summary>
    private const string PedidosTable = "pedidos";

    public UpwardOrdersNativeSync(EngineOptions options, RemoteEngineClient remoteEngine, ILogger<UpwardOrdersNativeSync> logger)
        : base(options, remoteEngine, logger)
    {
    }

    /// <summary>
    /// The lambda captures tenantCnpj so the handler can pass it on to reconciliation.
    /// </summary>
    public Task<int> SyncPedidosAsync(string tenantCnpj, CancellationToken cancellationToken) =>
        DrainAsync(PedidosTable, tenantCnpj, (connection, transaction, pedido, token) => ApplyPedidoAsync(connection, transaction, pedido, tenantCnpj, token), cancellationToken);

    private async Task<Dictionary<string, object?>?> ApplyPedidoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        Dictionary<string, object?> pedido,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        var remoteId = ReadCustomerValue(pedido, "id");
        // Without "id_pedido_app", the remote id as text serves as the app id. That value is
        // stored in xped and used to find duplicates.
        var idPedidoApp = ReadCustomerString(pedido, "id_pedido_app") ?? remoteId?.ToString();
        var codFilial = ReadCustomerInt(pedido, "cod_filial");
        var idPessoa = ReadCustomerLong(pedido, "id_pessoa_gestores");
        // An order with no items is declined like one without a branch or customer.
        var itens = ReadChildren(pedido, "itens");
        if (string.IsNullOrWhiteSpace(idPedidoApp) || codFilial is null || idPessoa is null || itens.Count == 0)
        {
            _logger.LogWarning("Pedido {RemoteId}: filial, cliente ou itens ausentes.", remoteId);
            return null;
        }

        // The customer must already exist in pes_pessoa; otherwise the order is declined.
        if (await ScalarAsync(connection, transaction, "select 1 from pes_pessoa where id_pessoa = @p0", [idPessoa], cancellationToken) is null)
        {
            _logger.LogWarning("Pedido {RemoteId}: cliente Gestores {IdPessoa} nao encontrado.", remoteId, idPessoa);
            return null;
        }

        // An order Gestores already holds (its app id in xped, or the Gestores id it was confirmed
        // with) is not written again: the remote gets the Gestores copy to reconcile with.
        var existing = await QueryAsync(connection, transaction, """
            select id_ped_venda as id_ped_venda_gestores, cod_ped_venda as cod_ped_venda_gestores, cod_filial,
                   id_pessoa as id_pessoa_gestores, total as valor_total, sit
            from mv_pedido_venda
            where xped = @p0 or id_ped_venda = @p1
            order by id_ped_venda
            limit 1
            """, [idPedidoApp, ReadCustomerLong(pedido, "id_ped_venda_gestores") ?? 0L], cancellationToken);
        // The query passes 0L when the order carries no Gestores id, so normally only xped
        // matches. At most one row comes back, the one with the lowest id_ped_venda.
        if (existing.Count > 0)
        {
            // The snapshot row's columns are aliased to the names the remote expects.
            var reconciled = await _remoteEngine.ReconcilePedidoGestoresSnapshotAsync(ToCustomerInt(remoteId), existing[0], tenantCnpj, cancellationToken);
            // Confirmed only once the remote holds the Gestores copy.
            if (!IsSuccess(reconciled)) return null;
            // The confirmation carries Gestores' own id, code and branch, not the app's values.
            return Confirmation(remoteId, existing[0]["id_ped_venda_gestores"], existing[0]["cod_ped_venda_gestores"], existing[0]["cod_filial"]);
        }

        // The header code is the next mv_pedido_venda code within the branch.
        var codPedVenda = await GetNextCodeAsync(connection, transaction, "mv_pedido_venda", codFilial.Value, cancellationToken);
        // ComposeGestoresId builds the header id from the branch and the code. Items build theirs
        // the same way.
        var idPedVenda = ComposeGestoresId(codFilial.Value, codPedVenda);
        // Only a "tipo" of "BONIFICACAO", in any letter case, stores bonificacao as "S".
        var bonificacao = string.Equals(ReadCustomerString(pedido, "tipo"), "BONIFICACAO", StringComparison.OrdinalIgnoreCase);
        // A new header starts with sit "A". Its date is data_pedido or, failing that, the current
        // date. Any missing money field is stored as 0.
        await ExecuteAsync(connection, transaction, """
            insert into mv_pedido_venda (
                id_ped_venda, cod_ped_venda, cod_filial, id_pessoa, id_vendedor, id_tabela, id_forma, id_condicao,
                data, subtotal, desconto, desconto_p, acrescimo, acrescimo_p, frete, seguro, outras_despesas, total,
                observacao, bonificacao, xped, sit, data_in, hora_in
            ) values (
                @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7,
                coalesce(@p8::date, current_date), @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17,
                @p18, @p19, @p20, 'A', current_date, localtime(0)
            )
            """,
        [
            idPedVenda, codPedVenda, codFilial, idPessoa,
            ReadCustomerInt(pedido, "id_vendedor"),
            ReadCustomerInt(pedido, "id_tabela_preco"),
            ReadCustomerInt(pedido, "id_forma_gestores", "id_forma_pagamento"),
            ReadCustomerInt(pedido, "id_condicao_pagamento"),
            ReadCustomerString(pedido, "data_pedido"),
            ToDecimal(ReadCustomerValue(pedido, "subtotal"), 0m), ToDecimal(ReadCustomerValue(pedido, "desconto"), 0m), ToDecimal(ReadCustomerValue(pedido, "desconto_percentual"), 0m),
            ToDecimal(ReadCustomerValue(pedido, "acrescimo"), 0m), ToDecimal(ReadCustomerValue(pedido, "acrescimo_percentual"), 0m), ToDecimal(ReadCustomerValue(pedido, "frete"), 0m),
            ToDecimal(ReadCustomerValue(pedido, "seguro"), 0m), ToDecimal(ReadCustomerValue(pedido, "outras_despesas"), 0m), ToDecimal(ReadCustomerValue(pedido, "valor_total"), 0m),
            ReadCustomerString(pedido, "observacoes"),
            bonificacao ? "S" : "N",
            idPedidoApp
        ], cancellationToken);

        // The running counter gives items 1, 2, 3 and so on, used only where an item lacks
        // "ordem".
        var ordem = 0;
        foreach (var item in itens)
        {
            // Each item takes its own next code within the branch, and its id is composed from
            // that code.
            var codItem = await GetNextCodeAsync(connection, transaction, "mv_pedido_venda_produto", codFilial.Value, cancellationToken);
            ordem++;
            // The negotiated price "preco_negociado" goes into valor_unitario, while
            // "preco_unitario" keeps the list price.
            await ExecuteAsync(connection, transaction, """
                insert into mv_pedido_venda_produto (
                    id_ped_item, id_ped_venda, id_produto, quantidade, preco_unitario, valor_unitario,
                    desconto, desconto_p, acrescimo, acrescimo_p, total, item
                ) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)
                """,
            [
                ComposeGestoresId(codFilial.Value, codItem), idPedVenda,
                ReadCustomerInt(item, "id_produto_gestores"),
                ToDecimal(ReadCustomerValue(item, "quantidade"), 0m), ToDecimal(ReadCustomerValue(item, "preco_unitario"), 0m), ToDecimal(ReadCustomerValue(item, "preco_negociado"), 0m),
                ToDecimal(ReadCustomerValue(item, "desconto_valor"), 0m), ToDecimal(ReadCustomerValue(item, "desconto_percentual"), 0m),
                ToDecimal(ReadCustomerValue(item, "acrescimo_valor"), 0m), ToDecimal(ReadCustomerValue(item, "acrescimo_percentual"), 0m),
                ToDecimal(ReadCustomerValue(item, "valor_total"), 0m),
                ReadCustomerInt(item, "ordem") ?? ordem
            ], cancellationToken);
        }

        // The handler neither commits nor rolls back; the transaction belongs to the caller that
        // passed it in.
        return Confirmation(remoteId, idPedVenda, codPedVenda, codFilial);
    }

    /// <summary>
    /// The same reply shape serves both new orders and orders Gestores already held.
    /// </summary>
    private static Dictionary<string, object?> Confirmation(object? remoteId, object? idPedVenda, object? codPedVenda, object? codFilial) => new()
    {
        ["id"] = remoteId,
        ["idPedVendaGestores"] = idPedVenda,
        ["codPedVenda"] = codPedVenda,
        ["codFilial"] = codFilial,
        ["status"] = "synced"
    };
}
