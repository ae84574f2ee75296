/*
 * These loaders read customer, product, supplier, price, user-action and stock data from the
 * source database through _database and turn each row into a dictionary. Source ids are placed
 * under keys ending in _gestores. Product, package and price loaders take a since value: when it
 * is null the query returns every qualifying row, and otherwise it returns only rows whose
 * combined date and time is at or after it. Those loaders sort rows with unknown timestamps first
 * and then by time, so the output is in change order. Product and package queries filter on the
 * data branch from _branchRules rather than on the requested branch.
 */
using TalneLor.Gestores;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Only customers (tipo 'C') with at least a name, CPF or RG for the first responsible person
    /// are returned. Each resp1_ column is copied under its name without the prefix, and the row's
    /// id_pessoa becomes the id_pessoa_gestores link.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesResponsaveisAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select id_pessoa, resp1_nome, resp1_estado_civil, resp1_rg, resp1_cpf,
       resp1_endereco, resp1_bairro, resp1_cidade, resp1_uf, resp1_cep,
       resp1_numero, resp1_ibge, resp1_cod_pais
from pes_pessoa
where tipo = 'C'
  and (resp1_nome is not null or resp1_cpf is not null or resp1_rg is not null)
order by id_pessoa", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["nome"] = row["resp1_nome"],
            ["estado_civil"] = row["resp1_estado_civil"],
            ["rg"] = row["resp1_rg"],
            ["cpf"] = row["resp1_cpf"],
            ["endereco"] = row["resp1_endereco"],
            ["bairro"] = row["resp1_bairro"],
            ["cidade"] = row["resp1_cidade"],
            ["uf"] = row["resp1_uf"],
            ["cep"] = row["resp1_cep"],
            ["numero"] = row["resp1_numero"],
            ["ibge"] = row["resp1_ibge"],
            ["cod_pais"] = row["resp1_cod_pais"]
        }).ToList();
    }

    /// <summary>
    /// The inner join drops any customer link whose id_forma has no row in cad_forma_pagamento. The
    /// code is turned into a string and a null description becomes an empty string, so consumers
    /// never receive a null description.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesFormasPagamentoAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select pf.id_pessoa, pf.id_forma, cf.cod_forma, cf.desc_forma
from pes_forma_pagamento pf
inner join cad_forma_pagamento cf on pf.id_forma = cf.id_forma
order by pf.id_pessoa, pf.id_forma", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_forma_gestores"] = row["id_forma"],
            ["cod_forma"] = row["cod_forma"]?.ToString(),
            ["desc_forma"] = row["desc_forma"] ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// This works the same way as the payment-form links. Links to conditions missing from
    /// cad_condicao_pagamento are dropped by the inner join, cod_condicao becomes a string and a
    /// null description becomes empty.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesCondicoesPagamentoAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select pc.id_pessoa, pc.id_condicao, cc.cod_condicao, cc.desc_condicao
from pes_condicao_pagamento pc
inner join cad_condicao_pagamento cc on pc.id_condicao = cc.id_condicao
order by pc.id_pessoa, pc.id_condicao", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_condicao_gestores"] = row["id_condicao"],
            ["cod_condicao"] = row["cod_condicao"]?.ToString(),
            ["desc_condicao"] = row["desc_condicao"] ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// This follows the same pattern as the payment-form and condition links, this time for price
    /// tables. The inner join with cad_tabela_preco keeps only links whose table exists.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesTabelasPrecoAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select ptp.id_pessoa, ptp.id_tabela, ct.cod_tabela, ct.desc_tabela
from pes_tabela_preco ptp
inner join cad_tabela_preco ct on ptp.id_tabela = ct.id_tabela
order by ptp.id_pessoa, ptp.id_tabela", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_tabela_gestores"] = row["id_tabela"],
            ["cod_tabela"] = row["cod_tabela"]?.ToString(),
            ["desc_tabela"] = row["desc_tabela"] ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// Products are read from the data branch, which _branchRules resolves for the "produtos" data
    /// set, while the per-branch price join uses the requested codFilial. Rows must be active, not
    /// deleted and flagged for the sales force. The change time is data_al plus hora_al, falling
    /// back to data_in and hora_in, with midnight when both times are null. A row with neither date
    /// has a null timestamp, so it fails the since comparison and only appears on a full load,
    /// where it sorts first.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutosAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        var queryBranch = await _branchRules.GetDataBranchAsync(codFilial, "produtos", cancellationToken);
        // The array values are passed in @p order: @p0 is the data branch used for ep.cod_filial,
        // @p1 is the requested branch used for the est_produto_preco join, and @p2 is since.
        var rows = await _database.QueryAsync(@"select ep.id_produto, ep.cod_produto, ep.desc_produto, ep.desc_pdv, ep.cod_barra,
       ep.id_unidade, ep.preco_venda, epp.preco_venda as preco_venda_filial,
       ep.fracao_qtde, ep.inativo, ep.sit, ep.exibir_forca_venda,
       ep.id_tipo_produto, tp.cod_tipo_produto, tp.desc_tipo_produto,
       ep.id_grupo, ep.id_subgrupo, ep.id_departamento, ep.id_familia, ep.id_secao,
       ep.id_colecao, ep.id_segmento, ep.id_montadora,
       u.desc_un as unidade_descricao, u.sigla_un as unidade_sigla,
       coalesce(ep.data_al, ep.data_in) as data_sync,
       coalesce(ep.hora_al, ep.hora_in, time '00:00') as hora_sync
from est_produto ep
left join cad_unidade u on ep.id_unidade = u.id_unidade
left join est_tipo_produto tp on tp.id_tipo_produto = ep.id_tipo_produto
left join est_produto_preco epp on epp.id_produto = ep.id_produto and epp.cod_filial = @p1
where (ep.sit = 'A' or ep.sit is null)
  and coalesce(ep.sit, 'A') != 'E'
  and ep.inativo = 'N'
  and ep.exibir_forca_venda = 'S'
  and ep.cod_filial = @p0
  and (cast(@p2 as timestamp) is null or (coalesce(ep.data_al, ep.data_in)::timestamp + coalesce(ep.hora_al, ep.hora_in, time '00:00')) >= cast(@p2 as timestamp))
order by coalesce(ep.data_al, ep.data_in) nulls first, coalesce(ep.hora_al, ep.hora_in, time '00:00') nulls first, ep.id_produto", new object?[] { queryBranch, codFilial, since }, cancellationToken);

        // The description falls back to desc_pdv when desc_produto is blank, and then to an empty
        // string.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_produto"] = row["cod_produto"],
            ["descricao"] = FirstNonBlank(row["desc_produto"]?.ToString(), row["desc_pdv"]?.ToString(), string.Empty),
            ["descricao_pdv"] = row["desc_pdv"],
            ["codigo_barras"] = row["cod_barra"],
            ["id_unidade"] = row["id_unidade"],
            ["unidade_descricao"] = row["unidade_descricao"],
            ["unidade_sigla"] = row["unidade_sigla"],
            ["preco_venda"] = ToDecimalOrNull(row["preco_venda"]) ?? ToDecimalOrNull(row["preco_venda_filial"]),
            ["fracao_qtde"] = ToDecimal(row["fracao_qtde"], 1M),
            ["inativo"] = row["inativo"],
            ["sit"] = row["sit"] ?? "A",
            ["exibir_forca_venda"] = row["exibir_forca_venda"] ?? "N",
            ["id_tipo_produto_gestores"] = row["id_tipo_produto"],
            ["cod_tipo_produto"] = NormalizeText(row["cod_tipo_produto"]) ?? string.Empty,
            ["desc_tipo_produto"] = NormalizeText(row["desc_tipo_produto"]) ?? string.Empty,
            ["id_grupo"] = row["id_grupo"],
            ["id_subgrupo"] = row["id_subgrupo"],
            ["id_departamento"] = row["id_departamento"],
            ["id_familia"] = row["id_familia"],
            ["id_secao"] = row["id_secao"],
            ["id_colecao"] = row["id_colecao"],
            ["id_segmento"] = row["id_segmento"],
            ["id_montadora"] = row["id_montadora"],
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// Unlike the visible-product query, this one has no since filter, so each call returns every
    /// hidden product of the data branch.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutosNaoExibirAsync(int codFilial, CancellationToken cancellationToken)
    {
        var queryBranch = await _branchRules.GetDataBranchAsync(codFilial, "produtos", cancellationToken);
        // The condition is the opposite of the visible-product filter in GetProdutosAsync, except
        // for null flags, which match neither query.
        var rows = await _database.QueryAsync(@"select id_produto
from est_produto
where cod_filial = @p0
  and (sit = 'E' or inativo = 'S' or exibir_forca_venda = 'N')
order by id_produto", new object?[] { queryBranch }, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_produto_gestores"] = row["id_produto"]
        }).ToList();
    }

    /// <summary>
    /// Package rows are read from the same data branch as products. The change-time expression is
    /// built only from the date and time columns that actually exist in est_produto_mult_unid.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutoEmbalagensAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        var codFilialDados = await _branchRules.GetDataBranchAsync(codFilial, "produtos", cancellationToken);
        // Each call runs four column checks before the main query.
        var hasDataAl = await _database.ColumnExistsAsync("est_produto_mult_unid", "data_al", cancellationToken);
        var hasHoraAl = await _database.ColumnExistsAsync("est_produto_mult_unid", "hora_al", cancellationToken);
        var hasDataIn = await _database.ColumnExistsAsync("est_produto_mult_unid", "data_in", cancellationToken);
        var hasHoraIn = await _database.ColumnExistsAsync("est_produto_mult_unid", "hora_in", cancellationToken);

        // A column that does not exist is passed as null. The helper therefore sees only the
        // existing column names plus the date or time literal to use when none apply.
        var dateExpression = BuildExistingColumnCoalesce(new[] { hasDataAl ? "data_al" : null, hasDataIn ? "data_in" : null }, "date '1970-01-01'");
        var timeExpression = BuildExistingColumnCoalesce(new[] { hasHoraAl ? "hora_al" : null, hasHoraIn ? "hora_in" : null }, "time '00:00'");
        // The same expression is repeated in the select list, in the since filter and in the
        // ordering, so the filter and the sort use the value reported as source_updated_at.
        var timestampExpression = $"({dateExpression})::timestamp + ({timeExpression})";

        // The query skips packages flagged inactive with 'S' and packages with a null, zero or
        // negative embalagem. Within the same timestamp, rows are ordered by product and then by
        // package size.
        var rows = await _database.QueryAsync(
            $@"select id_mult, id_produto, cod_barra, embalagem, preco_venda, preco_pacote, descricao_etiqueta, inativo,
       {dateExpression} as data_sync,
       {timeExpression} as hora_sync
from est_produto_mult_unid
where (inativo is null or inativo != 'S')
  and embalagem is not null
  and embalagem > 0
  and cod_filial = @p0
  and (cast(@p1 as timestamp) is null or {timestampExpression} >= cast(@p1 as timestamp))
order by {dateExpression} nulls first, {timeExpression} nulls first, id_produto, embalagem",
            new object?[] { codFilialDados, since },
            cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_mult_gestores"] = row["id_mult"],
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_barra"] = NormalizeText(row["cod_barra"]),
            ["embalagem"] = ToDecimal(row["embalagem"], 0M),
            ["preco_venda"] = ToDecimalOrNull(row["preco_venda"]),
            ["preco_pacote"] = ToDecimalOrNull(row["preco_pacote"]),
            ["descricao_etiqueta"] = NormalizeText(row["descricao_etiqueta"]),
            ["inativo"] = BranchRules.IsYes(row["inativo"]) ? "S" : "N",
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// Suppliers are pes_pessoa rows with tipo 'F' that are active or have no situation and a
    /// positive id. Their documents are fetched in one batch for all returned ids before the rows
    /// are shaped.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetFornecedoresAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select id_pessoa, razao_social, fantasia, email
from pes_pessoa
where tipo = 'F'
  and (sit = 'A' or sit is null)
  and id_pessoa is not null
  and id_pessoa > 0
order by razao_social, id_pessoa", null, cancellationToken);

        // The rows are enumerated here and again in the loop below. The query excludes null and
        // non-positive ids, so Convert.ToInt32 is not given a null.
        var documentos = await GetPersonDocumentsAsync(rows.Select(r => Convert.ToInt32(r["id_pessoa"])), cancellationToken);
        var result = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            var idPessoa = Convert.ToInt32(row["id_pessoa"]);
            documentos.TryGetValue(idPessoa, out var docs);
            // Only a CNPJ that has exactly 14 digits after removing non-digits is kept. For
            // example, a CNPJ typed with dots, a slash and a dash still passes, and its
            // digits-only form is stored. Suppliers failing this check are left out of the result
            // entirely.
            var cnpj = BranchRules.OnlyDigits(docs?.Cnpj);
            if (cnpj.Length != 14)
                continue;

            result.Add(new Dictionary<string, object?>
            {
                ["id_pessoa_gestores"] = idPessoa,
                ["cnpj"] = cnpj,
                ["razao_social"] = NormalizeText(row["razao_social"]),
                ["nome_fantasia"] = NormalizeText(row["fantasia"]),
                ["email"] = NormalizeText(row["email"])
            });
        }

        return result;
    }

    /// <summary>
    /// Supplier-product links come from import_produto and have no since filter. Rows with a null
    /// or non-positive person or product id are skipped, as are rows whose situation is anything
    /// other than 'A' or null.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutoFornecedorAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("select id_pessoa, id_produto, codfornecedor, fracao\r\nfrom import_produto\r\nwhere (sit is null or sit = 'A')\r\n  and id_pessoa is not null and id_pessoa > 0\r\n  and id_produto is not null and id_produto > 0\r\norder by id_pessoa, id_produto", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_produto_gestores"] = row["id_produto"],
            ["codfornecedor"] = NormalizeText(row["codfornecedor"]) ?? string.Empty,
            ["fracao"] = ToDecimal(row["fracao"], 1M)
        }).ToList();
    }

    /// <summary>
    /// This query filters on the requested codFilial directly, not on the data branch used by
    /// GetProdutosAsync. Its change-time expressions are built by the helpers from
    /// est_produto_preco (pp) and est_produto (ep). Only branch prices that are not null and belong
    /// to visible products are returned.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutosPrecosFilialAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        var priceDateExpression = await BuildTimestampDateExpressionAsync("est_produto_preco", "pp", "est_produto", "ep", cancellationToken);
        var priceTimeExpression = await BuildTimestampTimeExpressionAsync("est_produto_preco", "pp", "est_produto", "ep", cancellationToken);
        var priceTimestampExpression = $"({priceDateExpression})::timestamp + ({priceTimeExpression})";
        var rows = await _database.QueryAsync(
            $@"select pp.id_produto, pp.cod_filial, pp.preco_venda, ep.cod_produto,
       {priceDateExpression} as data_sync,
       {priceTimeExpression} as hora_sync
from est_produto_preco pp
inner join est_produto ep on ep.id_produto = pp.id_produto
where ep.inativo = 'N'
  and (ep.sit = 'A' or ep.sit is null)
  and coalesce(ep.sit, 'A') != 'E'
  and ep.exibir_forca_venda = 'S'
  and pp.preco_venda is not null
  and pp.cod_filial = @p0
  and (cast(@p1 as timestamp) is null or {priceTimestampExpression} >= cast(@p1 as timestamp))
order by {priceDateExpression} nulls first, {priceTimeExpression} nulls first, pp.cod_filial, ep.cod_produto, pp.id_produto",
            new object?[] { codFilial, since },
            cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_filial"] = row["cod_filial"],
            ["cod_produto"] = row["cod_produto"]?.ToString(),
            ["preco_venda"] = ToDecimal(row["preco_venda"], 0M),
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// Only tables that are active or have no situation are selected, which is why every returned
    /// row carries ativo = true. Tables whose description is null or blank after NormalizeText are
    /// then dropped, since the null case is mapped to an empty string first.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetTabelasPrecoAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select id_tabela, cod_tabela, desc_tabela, sit, tipo, percentual
from cad_tabela_preco
where sit = 'A' or sit is null
order by desc_tabela, id_tabela", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_tabela_gestores"] = row["id_tabela"],
            ["cod_tabela"] = row["cod_tabela"]?.ToString(),
            ["desc_tabela"] = NormalizeText(row["desc_tabela"]) ?? string.Empty,
            ["tipo"] = NormalizeText(row["tipo"]),
            ["percentual"] = ToDecimalOrNull(row["percentual"]),
            ["ativo"] = true
        })
        .Where(row => !string.IsNullOrWhiteSpace(row["desc_tabela"]?.ToString()))
        .ToList();
    }

    /// <summary>
    /// Prices come from every active or situation-less table, with no branch filter. Products must
    /// be inactive = 'N' and flagged for the sales force, and the price must be non-null and
    /// greater than zero. The timestamp helpers also receive est_produto (ep) as an extra table,
    /// matching the join in the query.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetProdutosTabelasPrecoAsync(DateTime? since, CancellationToken cancellationToken)
    {
        var tablePriceDateExpression = await BuildTimestampDateExpressionAsync("cad_tabela_preco_produto", "ctp", "cad_tabela_preco", "ct", cancellationToken, ("est_produto", "ep"));
        var tablePriceTimeExpression = await BuildTimestampTimeExpressionAsync("cad_tabela_preco_produto", "ctp", "cad_tabela_preco", "ct", cancellationToken, ("est_produto", "ep"));
        var tablePriceTimestampExpression = $"({tablePriceDateExpression})::timestamp + ({tablePriceTimeExpression})";
        var rows = await _database.QueryAsync(
            $@"select ctp.id_tabela, ctp.id_produto, ctp.preco_tabela, ct.cod_tabela, ep.cod_produto,
       {tablePriceDateExpression} as data_sync,
       {tablePriceTimeExpression} as hora_sync
from cad_tabela_preco_produto ctp
inner join cad_tabela_preco ct on ctp.id_tabela = ct.id_tabela
inner join est_produto ep on ctp.id_produto = ep.id_produto
where (ct.sit = 'A' or ct.sit is null)
  and ep.inativo = 'N'
  and ep.exibir_forca_venda = 'S'
  and ctp.preco_tabela is not null
  and ctp.preco_tabela > 0
  and (cast(@p0 as timestamp) is null or {tablePriceTimestampExpression} >= cast(@p0 as timestamp))
order by {tablePriceDateExpression} nulls first, {tablePriceTimeExpression} nulls first, ctp.id_tabela, ctp.id_produto",
            new object?[] { since },
            cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_tabela_gestores"] = row["id_tabela"],
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_tabela"] = row["cod_tabela"]?.ToString(),
            ["cod_produto"] = row["cod_produto"]?.ToString(),
            ["preco"] = ToDecimal(row["preco_tabela"], 0M),
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    /// <summary>
    /// The user list is produced entirely by _userLoadReader.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> GetSegUsuariosAsync(CancellationToken cancellationToken)
        => _userLoadReader.GetUsersAsync(cancellationToken);

    /// <summary>
    /// Security actions that are active or have no situation are returned, ordered by branch and
    /// action code. A null desc_acao becomes an empty string and a null sit becomes "A".
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetSegAcoesAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select id_acao, cod_filial, cod_acao, desc_acao, desc_resumida, sit
from seg_acao
where sit = 'A' or sit is null
order by cod_filial, cod_acao, id_acao", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_acao_gestores"] = row["id_acao"],
            ["cod_filial"] = row["cod_filial"],
            ["cod_acao"] = row["cod_acao"],
            ["desc_acao"] = row["desc_acao"] ?? string.Empty,
            ["desc_resumida"] = row["desc_resumida"],
            ["sit"] = row["sit"] ?? "A"
        }).ToList();
    }

    /// <summary>
    /// The user-to-branch permissions are produced entirely by _userLoadReader.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> GetSegUsuarioFilialAsync(CancellationToken cancellationToken)
        => _userLoadReader.GetUserBranchPermissionsAsync(cancellationToken);

    /// <summary>
    /// Stock is summed per product for the requested branch, but only over stock locations that
    /// have a matching row in tab_configuracao for that branch, because that table is inner-joined.
    /// For example, balances of 10 and 5.5 in two configured locations give saldo_atual 15.5. The
    /// timestamp for the group is the latest change among those rows.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetEstoqueAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        var stockDateExpression = await BuildTimestampDateExpressionAsync("est_estoque", "e", "est_produto", "p", cancellationToken, ("est_local_estoque", "le"));
        var stockTimeExpression = await BuildTimestampTimeExpressionAsync("est_estoque", "e", "est_produto", "p", cancellationToken, ("est_local_estoque", "le"));
        var stockTimestampExpression = $"({stockDateExpression})::timestamp + ({stockTimeExpression})";
        // The since test sits in HAVING on the maximum timestamp. If any one location of a product
        // changed, the whole summed balance is sent again. est_local_estoque is left-joined so the
        // timestamp expressions, built with alias le, can reference it without dropping stock
        // rows.
        var rows = await _database.QueryAsync(
            $@"select e.cod_filial,
       e.id_produto,
       sum(coalesce(e.saldo_atual, 0)) as saldo_atual_total,
       p.cod_produto,
       max({stockTimestampExpression}) as source_updated_at
from est_estoque e
inner join est_produto p on e.id_produto = p.id_produto
inner join tab_configuracao tc
  on tc.cod_filial = e.cod_filial
 and tc.id_local = e.id_local
left join est_local_estoque le on e.id_local = le.id_local
where e.saldo_atual is not null
  and p.inativo = 'N'
  and p.exibir_forca_venda = 'S'
  and e.cod_filial = @p0
group by e.cod_filial, e.id_produto, p.cod_produto
having cast(@p1 as timestamp) is null or max({stockTimestampExpression}) >= cast(@p1 as timestamp)
order by source_updated_at nulls first, e.cod_filial, p.cod_produto, e.id_produto",
            new object?[] { codFilial, since },
            cancellationToken);

        // source_updated_at is already a combined timestamp computed in SQL, so it is passed
        // through without BuildTimestamp.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_produto"] = row["cod_produto"]?.ToString(),
            ["cod_filial"] = row["cod_filial"],
            ["saldo_atual"] = ToDecimal(row["saldo_atual_total"], 0M),
            ["source_updated_at"] = row["source_updated_at"]
        }).ToList();
    }
}
