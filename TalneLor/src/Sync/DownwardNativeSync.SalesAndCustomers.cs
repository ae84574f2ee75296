/*
 * Reads sales, sale items, sale payments and customer data from the local database through
 * _database.QueryAsync, and turns each row into a dictionary whose keys match the names sent
 * downstream. Source ids are renamed with a "_gestores" suffix. The sales header reader can resume
 * from a cursor of date, time and id returned by _remoteEngine.GetLastVendaAsync, while the item,
 * payment and header period readers take an explicit date range. Customer rows are joined in
 * memory with documents fetched in one batch by GetPersonDocumentsAsync. The address, phone,
 * email, photo and exclusion readers are separate queries keyed by the same customer id.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using NpgsqlTypes;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Chooses between an incremental and a full read of confirmed sales (situacao 1) for one
    /// branch. When forceFullRefresh is true, the remote lookup is skipped, last stays null and the
    /// full query runs. Otherwise the last synced sale becomes a keyset cursor.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetVendasAsync(int codFilial, string tenantCnpj, bool forceFullRefresh, CancellationToken cancellationToken)
    {
        var last = forceFullRefresh
            ? null
            : await _remoteEngine.GetLastVendaAsync(codFilial, tenantCnpj, cancellationToken);

        // The date stays text and is cast with @p1::date inside the SQL. A null here forces the
        // full query.
        var lastData = NormalizeText(last?.GetValueOrDefault("data"));
        // An absent hora becomes midnight, as the query reads a null hora, so the cursor always
        // carries three values alongside the date.
        var lastHora = NormalizeText(last?.GetValueOrDefault("hora")) ?? "00:00:00";
        // A missing id or one that cannot be converted becomes 0, which disables the cursor in the
        // next line even when a date is present.
        var lastIdVenda = ToInt(last?.GetValueOrDefault("id_venda_gestores"), 0);
        // The cursor needs both a date and a positive id. If either is missing, every confirmed
        // sale of the branch is read again instead of risking skipped rows.
        var hasIdVenda = !string.IsNullOrWhiteSpace(lastData) && lastIdVenda > 0;

        // The three OR branches form a strict lexicographic "greater than" on (data, hora with
        // null as midnight, id_venda), in the same order as the ORDER BY. For a cursor at date D,
        // 10:15:00 and id 500, a sale on D at 10:15:00 with id 501 is returned. Id 500 itself and
        // a sale on D at 10:14:00 are not. Any sale on a later date is returned.
        const string incrementalSql = """
            select v.id_venda, v.cod_filial, v.id_caixa, c.desc_caixa,
                   v.id_vendedor, coalesce(pp.razao_social, pp.fantasia) as nome_vendedor,
                   v.id_pessoa, v.id_operacao, o.desc_operacao,
                   v.data, v.hora, v.subtotal, v.desconto, v.acrescimo, v.total,
                   v.situacao, v.numero, v.modelo, v.serie, v.cfop
            from mv_venda v
            left join pes_pessoa pp on v.id_vendedor = pp.id_pessoa
            left join cx_caixa c on v.id_caixa = c.id_caixa and v.cod_filial = c.cod_filial
            left join fis_tipo_operacao o on v.id_operacao = o.id_operacao and v.cod_filial = o.cod_filial
            where v.cod_filial = @p0
              and v.situacao = 1
              and (
                v.data > @p1::date
                or (v.data = @p1::date and coalesce(v.hora, time '00:00:00') > @p2::time)
                or (v.data = @p1::date and coalesce(v.hora, time '00:00:00') = @p2::time and v.id_venda > @p3)
              )
            order by v.data asc, v.hora asc nulls first, v.id_venda asc
            """;

        // Same columns, joins and ordering as the incremental query, with only the branch and
        // status filters, so both paths yield rows of identical shape.
        const string fullSql = """
            select v.id_venda, v.cod_filial, v.id_caixa, c.desc_caixa,
                   v.id_vendedor, coalesce(pp.razao_social, pp.fantasia) as nome_vendedor,
                   v.id_pessoa, v.id_operacao, o.desc_operacao,
                   v.data, v.hora, v.subtotal, v.desconto, v.acrescimo, v.total,
                   v.situacao, v.numero, v.modelo, v.serie, v.cfop
            from mv_venda v
            left join pes_pessoa pp on v.id_vendedor = pp.id_pessoa
            left join cx_caixa c on v.id_caixa = c.id_caixa and v.cod_filial = c.cod_filial
            left join fis_tipo_operacao o on v.id_operacao = o.id_operacao and v.cod_filial = o.cod_filial
            where v.cod_filial = @p0
              and v.situacao = 1
            order by v.data asc, v.hora asc nulls first, v.id_venda asc
            """;

        var sql = hasIdVenda ? incrementalSql : fullSql;
        // Array positions bind to @p0..@p3 in order, so the incremental array must keep exactly
        // this order: branch, date, time, id.
        object?[] parameters = hasIdVenda
            ? [codFilial, lastData, lastHora, lastIdVenda]
            : [codFilial];

        var rows = await _database.QueryAsync(sql, parameters, cancellationToken);
        // id_venda is stored as id_venda_gestores, the same key the cursor is read from, so the
        // next incremental run resumes after the last row sent. Money fields pass 0m as the
        // ToDecimal fallback, a null situacao becomes 1, and fiscal number fields are sent as
        // strings.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_venda_gestores"] = row["id_venda"],
            ["cod_filial"] = row["cod_filial"],
            ["id_caixa"] = row["id_caixa"],
            ["desc_caixa"] = row["desc_caixa"],
            ["id_vendedor"] = row["id_vendedor"],
            ["nome_vendedor"] = row["nome_vendedor"],
            ["id_pessoa"] = row["id_pessoa"],
            ["id_operacao"] = row["id_operacao"],
            ["desc_operacao"] = row["desc_operacao"],
            ["data"] = row["data"],
            ["hora"] = NormalizeText(row["hora"]),
            ["subtotal"] = ToDecimal(row["subtotal"], 0m),
            ["desconto"] = ToDecimal(row["desconto"], 0m),
            ["acrescimo"] = ToDecimal(row["acrescimo"], 0m),
            ["total"] = ToDecimal(row["total"], 0m),
            ["situacao"] = row["situacao"] ?? 1,
            ["numero"] = row["numero"]?.ToString(),
            ["modelo"] = row["modelo"]?.ToString(),
            ["serie"] = row["serie"]?.ToString(),
            ["cfop"] = row["cfop"]?.ToString()
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetVendasByPeriodAsync(int codFilial, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        var sql = """
            select v.id_venda, v.cod_filial, v.id_caixa, c.desc_caixa,
                   v.id_vendedor, coalesce(pp.razao_social, pp.fantasia) as nome_vendedor,
                   v.id_pessoa, v.id_operacao, o.desc_operacao,
                   v.data, v.hora, v.subtotal, v.desconto, v.acrescimo, v.total,
                   v.situacao, v.numero, v.modelo, v.serie, v.cfop, v.chave_cfe as chave
            from mv_venda v
            left join pes_pessoa pp on v.id_vendedor = pp.id_pessoa
            left join cx_caixa c on v.id_caixa = c.id_caixa and v.cod_filial = c.cod_filial
            left join fis_tipo_operacao o on v.id_operacao = o.id_operacao and v.cod_filial = o.cod_filial
            where v.cod_filial = @p0
              and (v.situacao = 1 or (@p3 and v.situacao = 2))
              and v.data between @p1::date and @p2::date
            order by v.data asc, v.hora asc nulls first, v.id_venda asc
            """;

        // .Date drops the time part, so an endDate with a time still covers that whole day. The
        // fourth value is true only when _integrityCfops.Value is not null, and it turns on the
        // situacao 2 branch.
        var rows = await _database.QueryAsync(sql, [codFilial, startDate.Date, endDate.Date, _integrityCfops.Value is not null], cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_venda_gestores"] = row["id_venda"],
            ["cod_filial"] = row["cod_filial"],
            ["id_caixa"] = row["id_caixa"],
            ["desc_caixa"] = row["desc_caixa"],
            ["id_vendedor"] = row["id_vendedor"],
            ["nome_vendedor"] = row["nome_vendedor"],
            ["id_pessoa"] = row["id_pessoa"],
            ["id_operacao"] = row["id_operacao"],
            ["desc_operacao"] = row["desc_operacao"],
            ["data"] = row["data"],
            ["hora"] = NormalizeText(row["hora"]),
            ["subtotal"] = ToDecimal(row["subtotal"], 0m),
            ["desconto"] = ToDecimal(row["desconto"], 0m),
            ["acrescimo"] = ToDecimal(row["acrescimo"], 0m),
            ["total"] = ToDecimal(row["total"], 0m),
            ["situacao"] = row["situacao"] ?? 1,
            ["numero"] = row["numero"]?.ToString(),
            ["modelo"] = row["modelo"]?.ToString(),
            ["serie"] = row["serie"]?.ToString(),
            ["cfop"] = row["cfop"]?.ToString(),
            ["chave"] = row["chave"]?.ToString()
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetVendasItensByPeriodAsync(int codFilial, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        // Product classification ids come through a left join, so a line whose product is missing
        // from est_produto is still returned with those columns null.
        const string sql = """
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
              and (v.situacao = 1 or (@p3 and v.situacao = 2))
              and (vp.situacao = 1 or (@p3 and vp.situacao = 2))
              and v.data between @p1::date and @p2::date
            order by v.data asc, v.hora asc nulls first, vp.id_vd_prod asc
            """;

        var rows = await _database.QueryAsync(sql, [codFilial, startDate.Date, endDate.Date, _integrityCfops.Value is not null], cancellationToken);
        // Line, sale and product ids are renamed with the _gestores suffix so they can be matched
        // against the rows from the header readers. Numeric amounts and prices pass 0m as the
        // ToDecimal fallback.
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
            ["quantidade"] = ToDecimal(row["quantidade"], 0m),
            ["valor_unitario"] = ToDecimal(row["valor_unitario"], 0m),
            ["desconto"] = ToDecimal(row["desconto"], 0m),
            ["acrescimo"] = ToDecimal(row["acrescimo"], 0m),
            ["total"] = ToDecimal(row["total"], 0m),
            ["p_custo"] = ToDecimal(row["p_custo"], 0m),
            ["p_venda"] = ToDecimal(row["p_venda"], 0m),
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

    private async Task<List<Dictionary<string, object?>>> GetVendasPagamentosByPeriodAsync(int codFilial, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        const string sql = """
            select vp.id_vd_pgto, v.id_venda, v.data, v.cod_filial, vp.id_forma,
                   fp.desc_forma, vp.valor
            from mv_venda_pagamento vp
            inner join mv_venda v on vp.id_venda = v.id_venda and vp.cod_filial = v.cod_filial
            left join cad_forma_pagamento fp on vp.id_forma = fp.id_forma
            where v.cod_filial = @p0
              and v.situacao = 1
              and v.data between @p1::date and @p2::date
            order by v.data asc, v.hora asc nulls first, vp.id_vd_pgto asc
            """;

        var rows = await _database.QueryAsync(sql, [codFilial, startDate.Date, endDate.Date], cancellationToken);
        // Each payment keeps its own id and its parent sale id, both suffixed, plus the payment
        // method id and description from a left join, which may be null.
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

    /// <summary>
    /// Reads active customers (tipo 'C', sit 'A' or null). A null since returns all of them.
    /// Otherwise it returns those whose last change is at or after since, with the change time
    /// taken as data_al or data_in plus hora_al, hora_in or midnight. The comparison uses &gt;=, so
    /// a row exactly at the boundary is read again on the next run.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesAsync(DateTime? since, CancellationToken cancellationToken)
    {
        const string sql = """
            select pp.id_pessoa, pp.cod_pessoa, pp.cod_filial, pp.razao_social, pp.fantasia,
                   pp.simples_nacional, pp.orgao_publico, cast(pp.observacao as text) as observacao,
                   pp.id_situacao, cs.desc_situacao, cs.bloquear,
                   coalesce(pp.data_al, pp.data_in) as data_sync,
                   coalesce(pp.hora_al, pp.hora_in, time '00:00') as hora_sync
            from pes_pessoa pp
            left join cad_situacao cs on pp.id_situacao = cs.id_situacao
            where pp.tipo = 'C'
              and (pp.sit = 'A' or pp.sit is null)
              and (cast(@p0 as timestamp) is null or (coalesce(pp.data_al, pp.data_in)::timestamp + coalesce(pp.hora_al, pp.hora_in, time '00:00')) >= cast(@p0 as timestamp))
            order by coalesce(pp.data_al, pp.data_in) nulls first, coalesce(pp.hora_al, pp.hora_in, time '00:00') nulls first, pp.id_pessoa
            """;

        // The cast of @p0 to timestamp in the SQL lets a null since be typed, so the "is null"
        // test works.
        var rows = await _database.QueryAsync(sql, [since], cancellationToken);

        // All customer ids go to GetPersonDocumentsAsync in one call, avoiding a query per
        // customer. The result is looked up by id below.
        var documents = await GetPersonDocumentsAsync(rows.Select(r => Convert.ToInt32(r["id_pessoa"])), cancellationToken);

        return rows.Select(row =>
        {
            var idPessoa = Convert.ToInt32(row["id_pessoa"]);
            // A customer with no document entry leaves documentos null, so cnpj, cpf, rg and
            // inscricao_estadual are all sent as null.
            documents.TryGetValue(idPessoa, out var documentos);

            // razao_social becomes an empty string when null. nome_fantasia uses the first
            // non-blank of fantasia and razao_social. Yes/no columns become booleans or the two
            // fixed regime labels through BranchRules.IsYes. Both timestamp keys get the same
            // value built from the sync date and time.
            return new Dictionary<string, object?>
            {
                ["id_pessoa_gestores"] = idPessoa,
                ["cod_pessoa"] = row["cod_pessoa"],
                ["cod_filial"] = row["cod_filial"],
                ["razao_social"] = row["razao_social"]?.ToString() ?? string.Empty,
                ["nome_fantasia"] = FirstNonBlank(row["fantasia"]?.ToString(), row["razao_social"]?.ToString()),
                ["cnpj"] = documentos?.Cnpj,
                ["cpf"] = documentos?.Cpf,
                ["rg"] = documentos?.Rg,
                ["inscricao_estadual"] = documentos?.InscricaoEstadual,
                ["observacoes"] = NormalizeText(row["observacao"]),
                ["regime_tributario"] = BranchRules.IsYes(row["simples_nacional"]) ? "Simples Nacional" : "Regime Normal",
                ["orgao_publico"] = BranchRules.IsYes(row["orgao_publico"]),
                ["id_situacao"] = row["id_situacao"],
                ["descricao_situacao"] = row["desc_situacao"],
                ["bloqueado"] = BranchRules.IsYes(row["bloquear"]),
                ["timestamp_gestores"] = BuildTimestamp(row["data_sync"], row["hora_sync"]),
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
            };
        }).ToList();
    }

    /// <summary>
    /// Selects exactly the customers the active filter in GetClientesAsync excludes: tipo 'C' with
    /// a non-null sit other than 'A'. Only their ids are returned.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesExcluidosAsync(CancellationToken cancellationToken)
    {
        const string sql = """
            select id_pessoa
            from pes_pessoa
            where tipo = 'C'
              and sit is not null
              and sit != 'A'
            order by id_pessoa
            """;

        var rows = await _database.QueryAsync(sql, null, cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"]
        }).ToList();
    }

    /// <summary>
    /// Reads stored photos for every customer with one, regardless of sit. The photo id reuses the
    /// customer id, and cod_foto is fixed at 1 with padrao true, so each customer maps to at most
    /// one default photo.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesFotosAsync(CancellationToken cancellationToken)
    {
        const string sql = """
            select id_pessoa, foto
            from pes_pessoa
            where tipo = 'C'
              and foto is not null
            order by id_pessoa
            """;

        var rows = await _database.QueryAsync(sql, null, cancellationToken);
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_foto_gestores"] = row["id_pessoa"],
            ["cod_foto"] = 1,
            ["descricao"] = "Foto do cliente",
            ["foto"] = row["foto"],
            ["padrao"] = true
        }).ToList();
    }

    /// <summary>
    /// Reads addresses of active customers only, using the same sit rule as GetClientesAsync. The
    /// address type description is joined on both type and branch, and may be null when no match
    /// exists.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesEnderecosAsync(CancellationToken cancellationToken)
    {
        const string sql = """
            select pe.id_pessoa, pe.id_pes_end, pe.cod_pes_end, pe.cod_filial,
                   pe.id_tipo_end, te.desc_endereco as desc_tipo_endereco,
                   pe.endereco, pe.numero, pe.complemento, pe.bairro, pe.cidade,
                   pe.uf, pe.cep, pe.ibge, pe.cod_pais, pe.ponto_referencia, pe.padrao
            from pes_endereco pe
            inner join pes_pessoa pp on pe.id_pessoa = pp.id_pessoa
            left join cad_tipo_endereco te on pe.id_tipo_end = te.id_tipo_end and pe.cod_filial = te.cod_filial
            where pp.tipo = 'C'
              and (pp.sit = 'A' or pp.sit is null)
            order by pe.id_pessoa, pe.id_pes_end
            """;

        var rows = await _database.QueryAsync(sql, null, cancellationToken);
        // cep goes through NormalizePostalCodeDigits, while the other address fields pass through
        // unchanged. padrao becomes a boolean through BranchRules.IsYes.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_pessoa_gestores"] = row["id_pessoa"],
            ["id_pes_end_gestores"] = row["id_pes_end"],
            ["cod_pes_end"] = row["cod_pes_end"],
            ["cod_filial"] = row["cod_filial"],
            ["id_tipo_end"] = row["id_tipo_end"],
            ["desc_tipo_endereco"] = row["desc_tipo_endereco"],
            ["endereco"] = row["endereco"],
            ["numero"] = row["numero"],
            ["complemento"] = row["complemento"],
            ["bairro"] = row["bairro"],
            ["cidade"] = row["cidade"],
            ["uf"] = row["uf"],
            ["cep"] = NormalizePostalCodeDigits(row["cep"]),
            ["ibge"] = row["ibge"],
            ["cod_pais"] = row["cod_pais"],
            ["ponto_referencia"] = row["ponto_referencia"],
            ["padrao"] = BranchRules.IsYes(row["padrao"])
        }).ToList();
    }

    /// <summary>
    /// Reads customer phones with any sit and removes duplicates in SQL. Each number is reduced to
    /// its digits, and for each customer only one row per digit string is kept. A row flagged
    /// flg_def 'S' wins, then the lowest id_tel_pes. Two entries that differ only in spaces, dashes
    /// or parentheses collapse to one, and entries with no digits at all are dropped.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesTelefonesAsync(CancellationToken cancellationToken)
    {
        const string sql = """
            with telefones as (
                select pt.id_pessoa, pt.id_tel_pes, pt.cod_tel_pes, pt.cod_filial,
                       pt.id_tip_telefone, tt.nom_tip_tel as desc_tipo_telefone,
                       pt.num_tel, pt.flg_def, pt.observacao,
                       regexp_replace(coalesce(pt.num_tel, ''), '\D', '', 'g') as telefone_normalizado
                from pes_telefone pt
                inner join pes_pessoa pp on pt.id_pessoa = pp.id_pessoa
                left join tab_tipo_telefone tt on pt.id_tip_telefone = tt.id_tip_telefone and pt.cod_filial = tt.cod_filial
                where pp.tipo = 'C'
                  and pt.num_tel is not null
                  and pt.num_tel != ''
            ),
            deduplicados as (
                select *,
                       row_number() over (
                           partition by id_pessoa, telefone_normalizado
                           order by case when flg_def = 'S' then 0 else 1 end, id_tel_pes
                       ) as rn
                from telefones
                where telefone_normalizado != ''
            )
            select id_pessoa, id_tel_pes, cod_tel_pes, cod_filial,
                   id_tip_telefone, desc_tipo_telefone,
                   num_tel, flg_def, observacao
            from deduplicados
            where rn = 1
            order by id_pessoa, id_tel_pes
            """;

        var rows = await _database.QueryAsync(sql, null, cancellationToken);
        // A second guard after mapping drops any row whose number is blank after NormalizeText,
        // and the kept number is still the original text, not the digit string.
        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_pessoa_gestores"] = row["id_pessoa"],
                ["id_telefone_gestores"] = row["id_tel_pes"],
                ["cod_telefone"] = row["cod_tel_pes"],
                ["cod_filial"] = row["cod_filial"],
                ["id_tipo_telefone"] = row["id_tip_telefone"],
                ["desc_tipo_telefone"] = row["desc_tipo_telefone"],
                ["telefone"] = NormalizeText(row["num_tel"]) ?? string.Empty,
                ["padrao"] = BranchRules.IsYes(row["flg_def"]),
                ["observacao"] = NormalizeText(row["observacao"])
            })
            .Where(row => !string.IsNullOrWhiteSpace(row["telefone"]?.ToString()))
            .ToList();
    }

    /// <summary>
    /// Reads customer emails with any sit and removes duplicates per customer, comparing trimmed
    /// and lowercased addresses and keeping the lowest id_email of each group. padrao is 'S' only
    /// for the customer's lowest id_email overall. That row is also the lowest of its own group, so
    /// it always survives, and each customer gets exactly one default email.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetClientesEmailsAsync(CancellationToken cancellationToken)
    {
        const string sql = """
            with ranked as (
                select pe.id_pessoa, pe.id_email, pe.cod_email, pe.email,
                       min(pe.id_email) over (partition by pe.id_pessoa) as min_id_email,
                       row_number() over (
                           partition by pe.id_pessoa, lower(trim(pe.email))
                           order by pe.id_email
                       ) as rn
                from pes_email pe
                inner join pes_pessoa pp on pe.id_pessoa = pp.id_pessoa
                where pp.tipo = 'C'
                  and pe.email is not null
                  and trim(pe.email) <> ''
            )
            select id_pessoa, id_email, cod_email, email,
                   case when id_email = min_id_email then 'S' else 'N' end as padrao_email
            from ranked
            where rn = 1
            order by id_pessoa, id_email
            """;

        var rows = await _database.QueryAsync(sql, null, cancellationToken);
        // Rows whose email is blank after NormalizeText are dropped after mapping, and padrao
        // becomes a boolean through BranchRules.IsYes.
        return rows
            .Select(row => new Dictionary<string, object?>
            {
                ["id_pessoa_gestores"] = row["id_pessoa"],
                ["id_email_gestores"] = row["id_email"],
                ["cod_email"] = row["cod_email"],
                ["email"] = NormalizeText(row["email"]) ?? string.Empty,
                ["padrao"] = BranchRules.IsYes(row["padrao_email"])
            })
            .Where(row => !string.IsNullOrWhiteSpace(row["email"]?.ToString()))
            .ToList();
    }
}
