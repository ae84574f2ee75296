/*
 * Reads sales orders, vendors, product grouping tables and automaker records for one branch from
 * the Gestores database and turns each row into a string-keyed dictionary for the downward sync.
 * Orders take two queries: headers selected by change timestamp, then all of their items in one
 * batch, joined back to the headers in memory. Two reconciliation routines send the remote engine
 * the full list of still-active order and outgoing-invoice ids, and the engine reports how many
 * records it marked cancelled. Both reconciliation routines catch every exception and only log it,
 * so a failure there never reaches the caller.
 */
using Microsoft.Extensions.Logging;
using TalneLor.Gestores;
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Returns one dictionary per non-cancelled order of the branch whose change timestamp is at or
    /// after since, each carrying its item list under "itens"; a null since returns every such
    /// order. The change timestamp is the alteration date and time, falling back to insertion date
    /// and time, with midnight when no hour is stored. Results keep the query order (oldest change
    /// first, then order id), minus the orders skipped below.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetPedidosAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        // The cast(@p1 as timestamp) is null test lets one statement serve both full and
        // incremental loads. A null sit counts as 'A', so only rows explicitly marked 'C' are
        // excluded. The left join keeps orders with no matching situation row; their situacao_*
        // columns come back null.
        var rows = await _database.QueryAsync("""
select p.id_ped_venda, p.cod_ped_venda, p.cod_filial, p.id_pessoa, p.id_vendedor, p.id_tabela,
       p.data, p.subtotal, p.desconto, p.acrescimo, p.total,
       p.desconto_p, p.acrescimo_p, p.desconto_itens, p.acrescimo_itens,
       p.frete, p.seguro, p.outras_despesas, p.observacao,
       p.id_forma, p.id_condicao, p.parcelas, p.tipo, p.bonificacao, p.xped,
       s.fechado as situacao_fechado,
       s.cancelado as situacao_cancelado,
       s.desc_sit_ped as situacao_descricao,
       coalesce(p.data_al, p.data_in) as data_sync,
       coalesce(p.hora_al, p.hora_in, time '00:00') as hora_sync
from mv_pedido_venda p
left join mv_pedido_venda_situacao s on s.id_ped_vend_sit = p.id_ped_vend_sit
                                    and s.cod_filial = p.cod_filial
where p.cod_filial = @p0
  and (cast(@p1 as timestamp) is null or (coalesce(p.data_al, p.data_in)::timestamp + coalesce(p.hora_al, p.hora_in, time '00:00')) >= cast(@p1 as timestamp))
  and coalesce(p.sit, 'A') <> 'C'
order by coalesce(p.data_al, p.data_in) nulls first, coalesce(p.hora_al, p.hora_in, time '00:00') nulls first, p.id_ped_venda
""", [codFilial, since], cancellationToken);

        // Returning early skips the item query when nothing changed.
        if (rows.Count == 0)
        {
            return [];
        }

        // Ids that are not greater than zero cannot be matched to items and are left out of the
        // batch lookup.
        var pedidoIds = rows.Select(row => ToInt(row["id_ped_venda"])).Where(id => id > 0).Distinct().ToArray();
        List<Dictionary<string, object?>> itemRows;
        // With no valid id the item query is skipped and every header is later dropped for lack of
        // items.
        if (pedidoIds.Length == 0)
        {
            itemRows = [];
        }
        else
        {
            // Items come sorted by order, then by item number with nulls last, then by internal
            // item id; GroupBy keeps that order inside each group, so each order's item list
            // follows it.
            itemRows = await _database.QueryAsync("""
select id_ped_venda, id_produto, quantidade, preco_unitario, valor_unitario,
       desconto, desconto_p, acrescimo, acrescimo_p, total, item
from mv_pedido_venda_produto
where id_ped_venda = any(@p0)
order by id_ped_venda, item nulls last, id_ped_item
""", [pedidoIds], cancellationToken);
        }

        // Items without a product id are discarded before grouping. Column names are renamed for
        // the remote side, for example id_produto becomes id_produto_gestores and valor_unitario
        // becomes preco_negociado, which is read with preco_unitario as the second argument.
        var itensPorPedido = itemRows
            .Where(row => row["id_produto"] != null)
            .GroupBy(row => ToInt(row["id_ped_venda"]))
            .ToDictionary(
                group => group.Key,
                group => group.Select(row => new Dictionary<string, object?>
                {
                    ["id_produto_gestores"] = row["id_produto"],
                    ["quantidade"] = ToDecimal(row["quantidade"]),
                    ["preco_unitario"] = ToDecimal(row["preco_unitario"]),
                    ["preco_negociado"] = ToDecimal(row["valor_unitario"], ToDecimal(row["preco_unitario"])),
                    ["desconto_percentual"] = ToDecimal(row["desconto_p"]),
                    ["desconto_valor"] = ToDecimal(row["desconto"]),
                    ["acrescimo_percentual"] = ToDecimal(row["acrescimo_p"]),
                    ["acrescimo_valor"] = ToDecimal(row["acrescimo"]),
                    ["valor_total"] = ToDecimal(row["total"]),
                    ["ordem"] = ToInt(row["item"], 1)
                }).ToList());

        var pedidos = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            var pedidoId = ToInt(row["id_ped_venda"]);
            // An order is emitted only if it has at least one item with a product; a header whose
            // items all lack a product never reaches the output.
            if (pedidoId <= 0 || !itensPorPedido.TryGetValue(pedidoId, out var itens) || itens.Count == 0)
            {
                continue;
            }

            var xped = NormalizeText(row["xped"]?.ToString());
            // The app-side key is the normalized xped when it is not blank, otherwise a synthetic
            // key; for branch 3 and order 120 that is "GESTORES-3-120".
            var idPedidoApp = string.IsNullOrWhiteSpace(xped)
                ? $"GESTORES-{row["cod_filial"]}-{pedidoId}"
                : xped;
            // A trimmed, case-insensitive 'S' in bonificacao or 'B' in tipo makes the order a
            // bonus; null columns compare as not equal because of the == true test, giving
            // "VENDA".
            var tipo = row["bonificacao"]?.ToString()?.Trim().Equals("S", StringComparison.OrdinalIgnoreCase) == true ||
                       row["tipo"]?.ToString()?.Trim().Equals("B", StringComparison.OrdinalIgnoreCase) == true
                ? "BONIFICACAO"
                : "VENDA";
            var updatedAt = BuildTimestamp(row["data_sync"], row["hora_sync"]);
            var statusFechado = BranchRules.IsYes(row["situacao_fechado"]);
            var statusCancelado = BranchRules.IsYes(row["situacao_cancelado"]);
            // Cancelled takes precedence over closed: with both flags set the status is
            // "cancelado"; with neither it is "synced".
            var status = statusCancelado ? "cancelado" : statusFechado ? "fechado" : "synced";

            // id_forma is written under two keys, updated_at and source_updated_at carry the same
            // value, and sync_status is always "synced" for rows produced here.
            pedidos.Add(new Dictionary<string, object?>
            {
                ["id_pedido_app"] = idPedidoApp,
                ["id_ped_venda_gestores"] = pedidoId,
                ["cod_ped_venda_gestores"] = row["cod_ped_venda"]?.ToString(),
                ["cod_filial"] = row["cod_filial"],
                ["id_pessoa_gestores"] = row["id_pessoa"],
                ["id_vendedor"] = row["id_vendedor"],
                ["id_tabela_preco"] = row["id_tabela"],
                ["id_forma_pagamento"] = row["id_forma"],
                ["id_forma_gestores"] = row["id_forma"],
                ["id_condicao_pagamento"] = row["id_condicao"],
                ["data_pedido"] = row["data"],
                ["tipo"] = tipo,
                ["subtotal"] = ToDecimal(row["subtotal"]),
                ["desconto"] = ToDecimal(row["desconto"]),
                ["desconto_percentual"] = ToDecimal(row["desconto_p"]),
                ["acrescimo"] = ToDecimal(row["acrescimo"]),
                ["acrescimo_percentual"] = ToDecimal(row["acrescimo_p"]),
                ["frete"] = ToDecimal(row["frete"]),
                ["seguro"] = ToDecimal(row["seguro"]),
                ["outras_despesas"] = ToDecimal(row["outras_despesas"]),
                ["valor_total"] = ToDecimal(row["total"]),
                ["observacoes"] = row["observacao"]?.ToString(),
                ["status"] = status,
                ["situacao_gestores"] = row["situacao_descricao"]?.ToString(),
                ["sync_status"] = "synced",
                ["updated_at"] = updatedAt,
                ["source_updated_at"] = updatedAt,
                ["itens"] = itens
            });
        }

        return pedidos;
    }

    /// <summary>
    /// Sends every active order id of the branch, not only changed ones, so the remote engine can
    /// mark as cancelled the orders it holds that no longer appear in Gestores. The count it
    /// reports is read with ExtractProcessed and logged only when positive.
    /// </summary>
    private async Task ReconcilePedidosMissingFromGestoresAsync(
        int codFilial,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        // Any failure in the local query or the remote call is logged as a warning and swallowed.
        try
        {
            var gestoresPedidoIds = await GetActivePedidoGestoresIdsAsync(codFilial, cancellationToken);
            var reconcile = await _remoteEngine.ReconcilePedidosMissingFromGestoresAsync(
                codFilial,
                gestoresPedidoIds,
                tenantCnpj,
                cancellationToken);
            var updated = ExtractProcessed(reconcile, 0, "sync", "unknown");

            if (updated > 0)
            {
                _logger.LogInformation(
                    "pedidos: {Updated} pedido(s) ausentes no Gestores marcados como cancelados no RemoteEngine.",
                    updated);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "pedidos: falha ao reconciliar pedidos ausentes no Gestores para filial {CodFilial}.",
                codFilial);
        }
    }

    /// <summary>
    /// Uses the same cancellation filter as GetPedidosAsync but no time window, so it covers the
    /// whole branch; ids not greater than zero are dropped and duplicates removed.
    /// </summary>
    private async Task<IReadOnlyList<int>> GetActivePedidoGestoresIdsAsync(
        int codFilial,
        CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select id_ped_venda
from mv_pedido_venda
where cod_filial = @p0
  and coalesce(sit, 'A') <> 'C'
  and id_ped_venda is not null
""", [codFilial], cancellationToken);

        return rows
            .Select(row => ToInt(row["id_ped_venda"]))
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Same flow as the order reconciliation, applied to outgoing invoices; a failure is only
    /// logged.
    /// </summary>
    private async Task ReconcileNotasSaidaMissingFromGestoresAsync(
        int codFilial,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        try
        {
            var gestoresNotaIds = await GetActiveNotaSaidaGestoresIdsAsync(codFilial, tenantCnpj, cancellationToken);
            var reconcile = await _remoteEngine.ReconcileNotasSaidaMissingFromGestoresAsync(
                codFilial,
                gestoresNotaIds,
                tenantCnpj,
                cancellationToken);
            var updated = ExtractProcessed(reconcile, 0, "sync", "unknown");

            if (updated > 0)
            {
                _logger.LogInformation(
                    "nota_saida: {Updated} nota(s) ausentes no Gestores marcadas como canceladas no RemoteEngine.",
                    updated);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "nota_saida: falha ao reconciliar notas ausentes no Gestores para filial {CodFilial}.",
                codFilial);
        }
    }

    /// <summary>
    /// Collects the active outgoing-invoice ids of the branch whose CFOP is in the sales CFOP list
    /// held by the remote engine.
    /// </summary>
    private async Task<IReadOnlyList<int>> GetActiveNotaSaidaGestoresIdsAsync(
        int codFilial,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        var cfopVenda = await _remoteEngine.GetCfopVendaCodigosAsync(tenantCnpj, cancellationToken);
        // With an empty CFOP list the local query is skipped and an empty id list is returned.
        if (cfopVenda.Count == 0)
        {
            return Array.Empty<int>();
        }

        // Keeps invoices of model 55 or 65, tipo_nota 'N', ind_oper '1', a situacao_xml other than
        // 4 or 5 (null treated as 1), a CFOP matching the list as text, and an emission date
        // within the last 365 days.
        var rows = await _database.QueryAsync("""
select id_nota_saida
from mv_nota_saida
where cod_filial = @p0
  and modelo in ('55', '65')
  and tipo_nota = 'N'
  and coalesce(situacao_xml, 1) not in (4, 5)
  and ind_oper = '1'
  and cfop::text = any(@p1)
  and data_emissao >= (current_date - interval '365 days')
  and id_nota_saida is not null
""", [codFilial, cfopVenda.ToArray()], cancellationToken);

        return rows
            .Select(row => ToInt(row["id_nota_saida"]))
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Vendors are not filtered by branch; each keeps the cod_filial stored on its own row. Rows
    /// whose name is blank are removed after mapping, and the rest keep the name-then-id order of
    /// the query.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetVendedoresAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select id_pessoa, cod_pessoa, cod_filial, razao_social
from pes_pessoa
where fun_vendedor = 'S'
  and (sit = 'A' or sit is null)
  and id_pessoa is not null
  and id_pessoa > 0
order by razao_social, id_pessoa
""", null, cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_pessoa_gestores"] = row["id_pessoa"],
                ["cod_pessoa"] = row["cod_pessoa"],
                ["cod_filial"] = row["cod_filial"],
                ["nome"] = row["razao_social"]?.ToString() ?? string.Empty
            })
            .Where(row => !string.IsNullOrWhiteSpace(row["nome"]?.ToString()))
            .ToList();
    }

    /// <summary>
    /// Groups are read for all branches, and each row is stamped with the requested codFilial
    /// instead of a stored one. ativo is always true, and a null description becomes an empty
    /// string.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetGruposAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select id_grupo, desc_grupo
from est_grupo
where desc_grupo is not null
order by id_grupo
""", null, cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_grupo_gestores"] = row["id_grupo"],
                ["cod_filial"] = codFilial,
                ["desc_grupo"] = row["desc_grupo"] ?? string.Empty,
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Subgroups are filtered by branch and deduplicated with distinct; each keeps its parent group
    /// id under id_grupo_gestores so the remote side can link it to a group.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetSubgruposAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_subgrupo, cod_filial, desc_subgrupo, id_grupo
from est_subgrupo
where desc_subgrupo is not null
  and cod_filial = @p0
order by id_subgrupo
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_subgrupo_gestores"] = row["id_subgrupo"],
                ["cod_filial"] = row["cod_filial"],
                ["desc_subgrupo"] = row["desc_subgrupo"] ?? string.Empty,
                ["id_grupo_gestores"] = row["id_grupo"],
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Same pattern as subgroups, one level down: each department carries the subgroup it belongs
    /// to under id_subgrupo_gestores.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetDepartamentosAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_departamento, cod_filial, desc_departamento, id_subgrupo
from est_departamento
where desc_departamento is not null
  and cod_filial = @p0
order by id_departamento
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_departamento_gestores"] = row["id_departamento"],
                ["cod_filial"] = row["cod_filial"],
                ["desc_departamento"] = row["desc_departamento"] ?? string.Empty,
                ["id_subgrupo_gestores"] = row["id_subgrupo"],
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Families are read per branch with their code, deduplicated, and sent with ativo set to true.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetFamiliasAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_familia, cod_filial, cod_familia, desc_familia
from est_familia
where desc_familia is not null
  and cod_filial = @p0
order by id_familia
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_familia_gestores"] = row["id_familia"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_familia"] = row["cod_familia"],
                ["desc_familia"] = row["desc_familia"] ?? string.Empty,
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Sections follow the same per-branch, distinct, code-plus-description shape as families.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetSecoesAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_secao, cod_filial, cod_secao, desc_secao
from est_secao
where desc_secao is not null
  and cod_filial = @p0
order by id_secao
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_secao_gestores"] = row["id_secao"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_secao"] = row["cod_secao"],
                ["desc_secao"] = row["desc_secao"] ?? string.Empty,
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Collections follow the same per-branch, distinct, code-plus-description shape as families.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetColecoesAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_colecao, cod_filial, cod_colecao, desc_colecao
from est_colecao
where desc_colecao is not null
  and cod_filial = @p0
order by id_colecao
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_colecao_gestores"] = row["id_colecao"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_colecao"] = row["cod_colecao"],
                ["desc_colecao"] = row["desc_colecao"] ?? string.Empty,
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Segments follow the same per-branch, distinct, code-plus-description shape as families.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetSegmentosAsync(int codFilial, CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
select distinct id_segmento, cod_filial, cod_segmento, desc_segmento
from est_segmento
where desc_segmento is not null
  and cod_filial = @p0
order by id_segmento
""", [codFilial], cancellationToken);

        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_segmento_gestores"] = row["id_segmento"],
                ["cod_filial"] = row["cod_filial"],
                ["cod_segmento"] = row["cod_segmento"],
                ["desc_segmento"] = row["desc_segmento"] ?? string.Empty,
                ["ativo"] = true
            })
            .ToList();
    }

    /// <summary>
    /// Reads automakers from a table whose presence and column names vary between databases, so the
    /// schema is probed first. A missing table or an unrecognized description column yields an
    /// empty list and a warning instead of an error.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetMontadorasAsync(int codFilial, CancellationToken cancellationToken)
    {
        if (!await _database.TableExistsAsync("cad_montadora", cancellationToken))
        {
            _logger.LogWarning("Tabela cad_montadora nao existe no Gestores; modulo bi_montadoras sera enviado vazio.");
            return new List<Dictionary<string, object?>>();
        }

        // The description column is the first of these candidate names found on the table.
        var descriptionColumn = await _database.FirstExistingColumnAsync(
            "cad_montadora",
            ["desc_montadora", "descricao", "nome", "desc_mont", "montadora"],
            cancellationToken);
        if (descriptionColumn == null)
        {
            _logger.LogWarning("Tabela cad_montadora existe, mas nao possui coluna de descricao reconhecida; modulo bi_montadoras sera enviado vazio.");
            return new List<Dictionary<string, object?>>();
        }

        // The code column is optional; when none of the candidates exists, id_montadora is
        // selected in its place as cod_montadora.
        var codeColumn = await _database.FirstExistingColumnAsync(
            "cad_montadora",
            ["cod_montadora", "codigo", "cod_mont"],
            cancellationToken);

        // Column names are interpolated into the SQL because identifiers cannot be passed as
        // parameters; both aliases keep the row keys the same whichever physical columns were
        // found.
        var rows = await _database.QueryAsync($"""
select id_montadora,
       {(codeColumn is null ? "id_montadora" : codeColumn)} as cod_montadora,
       {descriptionColumn} as desc_montadora
from cad_montadora
where {descriptionColumn} is not null
order by id_montadora
""", null, cancellationToken);
        // The table is read without a branch filter, so every row is stamped with the requested
        // codFilial.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_montadora_gestores"] = row["id_montadora"],
            ["cod_filial"] = codFilial,
            ["cod_montadora"] = row["cod_montadora"],
            ["desc_montadora"] = row["desc_montadora"] ?? string.Empty,
            ["ativo"] = true
        }).ToList();
    }
}
