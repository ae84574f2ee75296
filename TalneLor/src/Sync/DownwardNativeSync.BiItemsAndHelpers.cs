/*
 * Reads product, stock-movement, payment-term and person-document rows from the local database
 * through _database.QueryAsync and maps each row into a string-keyed dictionary, stamping
 * updated_at on BI rows. It also holds shared helpers for the rest of the class. ExtractProcessed
 * reads the remote engine's reply to get a processed count, and it throws when records were
 * rejected. BatchSizeFor picks page sizes per module. The BuildTimestamp*Expression methods probe
 * the schema for date and time columns and build SQL coalesce fragments from the ones that exist.
 * The remaining helpers turn raw database values into trimmed text, numbers and dates, or into
 * null.
 */
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using Npgsql;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Returns one keyset page of active products shown to the sales force. lastIdProduto is the
    /// highest id_produto of the previous page, and null starts from 0. Rows come back ordered by
    /// id_produto, so the caller passes the last row's id to get the next page. The query fills
    /// stock, last-sale, margin, last-entry and supplier columns with typed nulls, so those keys
    /// always come out null or empty.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetBiVisaoItemAsync(
        int codFilial,
        int limit,
        int? lastIdProduto,
        CancellationToken cancellationToken)
    {
        // The product rows are filtered by the branch the rules return for "produtos". Prices and
        // the emitted cod_filial stay tied to codFilial, so a branch can read another branch's
        // catalog with its own prices.
        var dataBranch = await _branchRules.GetDataBranchAsync(codFilial, "produtos", cancellationToken);
        // Parameters are positional: @p0 is dataBranch, @p1 is codFilial, @p2 is the id to start
        // after and @p3 is the page size. The left join on prices means a product with no price
        // row for codFilial is still returned, with null prices.
        var itens = await _database.QueryAsync(
            """
            select
              @p1::integer as cod_filial,
              ep.id_produto,
              ep.cod_produto,
              ep.cod_barra,
              ep.desc_produto,
              ep.desc_pdv,
              u.sigla_un,
              ep.id_tipo_produto,
              tp.cod_tipo_produto,
              tp.desc_tipo_produto,
              null::numeric as estoque,
              pc.preco_venda as preco_venda,
              pc.preco_custo,
              pc.preco_custo_medio,
              pc.custo_contabil,
              pc.preco_compra as preco_compra_cadastro,
              null::numeric as preco_ultima_venda,
              null::date as data_ultima_venda,
              null::numeric as lucro_bruto,
              null::numeric as margem_percentual,
              null::date as data_ultima_entrada,
              null::text as numero_ultima_entrada,
              null::numeric as quantidade_ultima_entrada,
              null::numeric as preco_compra,
              null::text as fornecedor
            from est_produto ep
            left join cad_unidade u on u.id_unidade = ep.id_unidade
            left join est_tipo_produto tp on tp.id_tipo_produto = ep.id_tipo_produto
            left join est_produto_preco pc
              on pc.cod_filial = @p1
             and pc.id_produto = ep.id_produto
            where (ep.sit = 'A' or ep.sit is null)
              and coalesce(ep.sit, 'A') != 'E'
              and coalesce(ep.inativo, 'N') <> 'S'
              and ep.exibir_forca_venda = 'S'
              and ep.cod_filial = @p0
              and ep.id_produto > @p2
            order by ep.id_produto
            limit @p3
            """,
            new object[] { dataBranch, codFilial, lastIdProduto ?? 0, limit },
            cancellationToken);

        // Text goes through NormalizeText and falls back to an empty string, so blank values
        // become "". Numbers go through ToDecimalOrNull, so a price of 0 becomes null. Each row
        // reads DateTimeOffset.UtcNow on its own, so stamps within one page can differ slightly.
        return itens.Select(row => new Dictionary<string, object?>
        {
            ["cod_filial"] = row["cod_filial"],
            ["id_produto_gestores"] = row["id_produto"],
            ["cod_produto"] = row["cod_produto"]?.ToString() ?? string.Empty,
            ["codigo_barras"] = NormalizeText(row["cod_barra"]) ?? string.Empty,
            ["descricao"] = NormalizeText(row["desc_produto"]) ?? string.Empty,
            ["descricao_pdv"] = NormalizeText(row["desc_pdv"]) ?? string.Empty,
            ["unidade_sigla"] = NormalizeText(row["sigla_un"]) ?? string.Empty,
            ["id_tipo_produto_gestores"] = row["id_tipo_produto"],
            ["cod_tipo_produto"] = NormalizeText(row["cod_tipo_produto"]) ?? string.Empty,
            ["desc_tipo_produto"] = NormalizeText(row["desc_tipo_produto"]) ?? string.Empty,
            ["saldo_estoque"] = ToDecimalOrNull(row["estoque"]),
            ["preco_venda_atual"] = ToDecimalOrNull(row["preco_venda"]),
            ["preco_custo"] = ToDecimalOrNull(row["preco_custo"]),
            ["preco_custo_medio"] = ToDecimalOrNull(row["preco_custo_medio"]),
            ["custo_contabil"] = ToDecimalOrNull(row["custo_contabil"]),
            ["preco_compra_cadastro"] = ToDecimalOrNull(row["preco_compra_cadastro"]),
            ["preco_ultima_venda"] = ToDecimalOrNull(row["preco_ultima_venda"]),
            ["data_ultima_venda"] = row["data_ultima_venda"],
            ["lucro_bruto"] = ToDecimalOrNull(row["lucro_bruto"]),
            ["margem_percentual"] = ToDecimalOrNull(row["margem_percentual"]),
            ["data_ultima_entrada"] = row["data_ultima_entrada"],
            ["numero_ultima_entrada"] = NormalizeText(row["numero_ultima_entrada"]) ?? string.Empty,
            ["quantidade_ultima_entrada"] = ToDecimalOrNull(row["quantidade_ultima_entrada"]),
            ["preco_compra"] = ToDecimalOrNull(row["preco_compra"]),
            ["fornecedor"] = NormalizeText(row["fornecedor"]) ?? string.Empty,
            ["updated_at"] = DateTimeOffset.UtcNow
        }).ToList();
    }

    /// <summary>
    /// Builds per product, per year and per month totals of entry ('E') and exit ('S') quantities
    /// for one branch. Unlike the product page query, this query requires p.sit = 'A' exactly, so
    /// products with a null sit are left out.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetBiItemMovimentosMensaisAsync(
        int codFilial,
        CancellationToken cancellationToken)
    {
        // A movement with a null quantity adds 0 to its sum. Each month of a product yields one
        // row holding both sums; a month with only exits has quantidade_entrada 0.
        var rows = await _database.QueryAsync(
            """
            select
              mv.cod_filial,
              mv.id_produto,
              extract(year from mv.data)::integer as ano,
              extract(month from mv.data)::integer as mes,
              sum(case when mv.tipo = 'E' then coalesce(mv.quantidade, 0) else 0 end) as quantidade_entrada,
              sum(case when mv.tipo = 'S' then coalesce(mv.quantidade, 0) else 0 end) as quantidade_saida
            from est_movimentacao mv
            join est_produto p on p.id_produto = mv.id_produto
            where mv.cod_filial = @p0
              and mv.data is not null
              and mv.tipo in ('E', 'S')
              and p.sit = 'A'
              and coalesce(p.inativo, 'N') <> 'S'
            group by
              mv.cod_filial,
              mv.id_produto,
              extract(year from mv.data),
              extract(month from mv.data)
            order by mv.cod_filial, mv.id_produto, ano, mes
            """,
            new object[] { codFilial },
            cancellationToken);

        // ToDecimal with a 0 fallback keeps zero totals as 0 rather than null, so a month with no
        // entries still reports a number.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["cod_filial"] = row["cod_filial"],
            ["id_produto_gestores"] = row["id_produto"],
            ["ano"] = row["ano"],
            ["mes"] = row["mes"],
            ["quantidade_entrada"] = ToDecimal(row["quantidade_entrada"], 0m),
            ["quantidade_saida"] = ToDecimal(row["quantidade_saida"], 0m),
            ["updated_at"] = DateTimeOffset.UtcNow
        }).ToList();
    }

    /// <summary>
    /// Lists the installments of one payment condition, ordered by parcela. A missing or
    /// unparseable value falls back to installment 1, 0 days, and 0 interest or discount.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetCondicaoDetalhesAsync(
        int idCondicao,
        CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(
            """
            select parcela, dias, juros, desconto
            from cad_condicao_pagamento_detalhe
            where id_condicao = @p0
            order by parcela
            """,
            new object[] { idCondicao },
            cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["parcela"] = ToInt(row.GetValueOrDefault("parcela"), 1),
            ["dias"] = ToInt(row.GetValueOrDefault("dias"), 0),
            ["juros"] = ToDecimal(row.GetValueOrDefault("juros"), 0m),
            ["desconto"] = ToDecimal(row.GetValueOrDefault("desconto"), 0m),
        }).ToList();
    }

    /// <summary>
    /// Returns CPF, CNPJ, RG and state-registration numbers per person for a batch of ids. Ids are
    /// deduplicated first, and an empty input returns an empty map without querying. A person
    /// appears in the map once they have any non-blank document row, even if no type matched.
    /// Within a type the first row read wins, and the query sets no row order.
    /// </summary>
    private async Task<Dictionary<int, PersonDocuments>> GetPersonDocumentsAsync(IEnumerable<int> personIds, CancellationToken cancellationToken)
    {
        var ids = personIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<int, PersonDocuments>();
        }

        var rows = await _database.QueryAsync(
            """
            select pd.id_pessoa, pd.num_doc, td.id_tip_documento, td.nom_tip_doc, td.sql_tip_doc
            from pes_documento pd
            inner join tab_tipo_documento td on pd.id_tip_documento = td.id_tip_documento
            where pd.id_pessoa = any(@p0)
              and pd.num_doc is not null
              and pd.num_doc != ''
            """,
            new object[] { ids },
            cancellationToken);

        var map = new Dictionary<int, PersonDocuments>();
        foreach (var row in rows)
        {
            var personId = Convert.ToInt32(row["id_pessoa"]);
            // TryGetValue leaves docs null for a person not yet seen, and the next line creates
            // the holder for them.
            map.TryGetValue(personId, out var docs);
            docs ??= new PersonDocuments();
            var raw = row["num_doc"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var sqlType = row["sql_tip_doc"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
            var nameType = row["nom_tip_doc"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;

            // The checks run in a fixed order: CNPJ, then CPF, RG and IE. When a type is already
            // filled, its branch is skipped and the row is tested against the later types. A
            // duplicate CNPJ row is therefore ignored unless its type also matches one of those
            // later types.
            if (IsDocumentType(sqlType, nameType, "CNPJ", "CNPJ") && string.IsNullOrWhiteSpace(docs.Cnpj))
            {
                docs.Cnpj = raw;
            }
            else if (IsDocumentType(sqlType, nameType, "CPF", "CPF") && string.IsNullOrWhiteSpace(docs.Cpf))
            {
                docs.Cpf = raw;
            }
            else if (IsDocumentType(sqlType, nameType, "RG", "IDENTIDADE", "REGISTRO GERAL") && string.IsNullOrWhiteSpace(docs.Rg))
            {
                docs.Rg = raw;
            }
            else if (IsDocumentType(sqlType, nameType, "IE", "INSCRICAO ESTADUAL", "INSCRIÇÃO ESTADUAL") && string.IsNullOrWhiteSpace(docs.InscricaoEstadual))
            {
                // Any spelling of exempt ("ISENTO", "ISENTA", "ISENT") is stored as "isento";
                // other values are stored trimmed.
                docs.InscricaoEstadual = NormalizeInscricaoEstadual(raw);
            }

            map[personId] = docs;
        }

        return map;
    }

    /// <summary>
    /// Matches when the document's SQL type code equals expectedSqlType, ignoring case. Otherwise
    /// it compares the type name with each accepted name after removing accents from both. For
    /// example, a name of "INSCRIÇÃO ESTADUAL" is reduced to "INSCRICAO ESTADUAL" and matches the
    /// IE list.
    /// </summary>
    private static bool IsDocumentType(string sqlType, string nameType, string expectedSqlType, params string[] acceptedNames)
    {
        if (sqlType.Equals(expectedSqlType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var normalizedName = RemoveDiacritics(nameType);
        return acceptedNames.Select(RemoveDiacritics)
            .Any(name => normalizedName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// FormD decomposition splits accented letters into a base letter plus combining marks, so "Ç"
    /// becomes "C" plus a cedilla mark. The marks are dropped and the rest is recomposed with
    /// FormC. Blank input returns an empty string.
    /// </summary>
    private static string RemoveDiacritics(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
        var chars = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                chars.Append(ch);
            }
        }

        return chars.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Reads the remote engine's reply from result["data"] and only inspects it when it is a JSON
    /// object; otherwise it returns fallback. A positive "conflicts" throws
    /// InvalidOperationException with up to six reasons. The one exception is table
    /// app_produtos_estoque when every reason is produto_obrigatorio_ausente. For example,
    /// {"conflicts":2,"recordsProcessed":98} returns 98 for that table but throws for any other
    /// table.
    /// </summary>
    private static int ExtractProcessed(Dictionary<string, object?> result, int fallback, string module = "sync", string table = "unknown")
    {
        if (result is null || !result.TryGetValue("data", out var data) || data is null)
        {
            return fallback;
        }

        if (data is JsonElement element && element.ValueKind == JsonValueKind.Object)
        {
            var conflicts = 0;
            if (element.TryGetProperty("conflicts", out var conflictsElement) &&
                conflictsElement.TryGetInt32(out var conflictValue))
            {
                conflicts = conflictValue;
            }

            if (conflicts > 0)
            {
                var processed = 0;
                if (element.TryGetProperty("recordsProcessed", out var processedElement))
                {
                    // If recordsProcessed is missing or not an int, processed stays 0, both for
                    // the message and for the tolerated stock case.
                    processedElement.TryGetInt32(out processed);
                }

                var reasons = FormatConflictReasons(element);
                if (table.Equals("app_produtos_estoque", StringComparison.OrdinalIgnoreCase) &&
                    ConflictReasonsAreOnly(element, "produto_obrigatorio_ausente"))
                {
                    return processed;
                }

                var reasonsText = string.IsNullOrWhiteSpace(reasons)
                    ? string.Empty
                    : " Motivos: " + reasons + ".";
                throw new InvalidOperationException(
                    $"{module}: RemoteEngine ignorou {conflicts} registro(s) em {table}; processados {processed}." +
                    reasonsText +
                    " Sincronizacao interrompida para evitar BI/FV parcial.");
            }

            // recordsProcessed is tried before updated. The first one that parses as an int is
            // returned, and fallback is used only when neither does.
            foreach (var propertyName in new[] { "recordsProcessed", "updated" })
            {
                if (element.TryGetProperty(propertyName, out var value) && value.TryGetInt32(out var numeric))
                {
                    return numeric;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns false when conflictReasons is absent or not an object. Because All is true on an
    /// empty sequence, an empty conflictReasons object counts as containing only the expected
    /// reason.
    /// </summary>
    private static bool ConflictReasonsAreOnly(JsonElement element, string expectedReason)
    {
        if (!element.TryGetProperty("conflictReasons", out var reasonsElement) ||
            reasonsElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return reasonsElement.EnumerateObject()
            .All(reason => reason.Name.Equals(expectedReason, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Renders at most the first six reasons as name=value, with the value in its raw JSON text. It
    /// returns an empty string when there is no reasons object.
    /// </summary>
    private static string FormatConflictReasons(JsonElement element)
    {
        if (!element.TryGetProperty("conflictReasons", out var reasonsElement) ||
            reasonsElement.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        return string.Join(", ", reasonsElement.EnumerateObject()
            .Take(6)
            .Select(reason => $"{reason.Name}={reason.Value}"));
    }

    /// <summary>
    /// Math.Max raises the configured size to at least 5000, so lower settings have no effect here.
    /// Module names are then capped case-insensitively: cidades and bi_visao_item at 250,
    /// item-level period modules at 500, header and payment period modules at 1000, and any name
    /// containing "fotos" at 250. For example, a BatchSize of 2000 gives 1000 for
    /// nota_saida_periodo and 5000 for an unlisted module.
    /// </summary>
    private int BatchSizeFor(string module)
    {
        var configured = Math.Max(5000, _options.BatchSize);
        if (module.Equals("cidades", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Min(configured, 250);
        }

        if (module.Equals("bi_visao_item", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Min(configured, 250);
        }

        if (module.Equals("bi_vendas_itens_periodo", StringComparison.OrdinalIgnoreCase) ||
            module.Equals("nota_saida_itens_periodo", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Min(configured, 500);
        }

        if (module.Equals("bi_vendas_periodo", StringComparison.OrdinalIgnoreCase) ||
            module.Equals("bi_vendas_pagamentos_periodo", StringComparison.OrdinalIgnoreCase) ||
            module.Equals("nota_saida_periodo", StringComparison.OrdinalIgnoreCase) ||
            module.Equals("nota_entrada_periodo", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Min(configured, 1000);
        }

        return module.Contains("fotos", StringComparison.OrdinalIgnoreCase) ? Math.Min(configured, 250) : configured;
    }

    /// <summary>
    /// Returns trimmed text, or null when the value is null, empty or whitespace. That null is why
    /// callers add ?? string.Empty wherever they need a non-null field.
    /// </summary>
    private static string? NormalizeText(object? value)
    {
        // Dates and times (Npgsql gives DateOnly/TimeOnly) become ISO text whatever the machine's
        // culture: they go to the remote engine and come back into SQL as cursors.
        var text = (value switch
        {
            DateOnly date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            TimeOnly time => time.ToString("HH:mm:ss.FFFFFF", System.Globalization.CultureInfo.InvariantCulture),
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", System.Globalization.CultureInfo.InvariantCulture),
            _ => value?.ToString()
        })?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Yields whatever BranchRules.OnlyDigits returns for the value's text, or null when that is
    /// blank.
    /// </summary>
    private static string? NormalizePostalCodeDigits(object? value)
    {
        var digits = BranchRules.OnlyDigits(value?.ToString());
        return string.IsNullOrWhiteSpace(digits) ? null : digits;
    }

    /// <summary>
    /// Whitespace-only input returns null, and the three exempt spellings are matched ignoring
    /// case.
    /// </summary>
    private static string? NormalizeInscricaoEstadual(string value)
    {
        var raw = value.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return raw.Equals("ISENTO", StringComparison.OrdinalIgnoreCase) ||
               raw.Equals("ISENTA", StringComparison.OrdinalIgnoreCase) ||
               raw.Equals("ISENT", StringComparison.OrdinalIgnoreCase)
            ? "isento"
            : raw;
    }

    /// <summary>
    /// Combines a date and a time into one text value. When the time is blank, the date text is
    /// returned as is. Otherwise only the first 10 characters of the date are kept, which drops the
    /// time part a DateTime renders, and the time text is appended after a space.
    /// </summary>
    private static string? BuildTimestamp(object? date, object? time)
    {
        if (date is null)
        {
            return null;
        }

        var datePart = NormalizeText(date);
        if (string.IsNullOrWhiteSpace(datePart))
        {
            return null;
        }

        var timePart = NormalizeText(time);
        return string.IsNullOrWhiteSpace(timePart) ? datePart : $"{datePart[..Math.Min(10, datePart.Length)]} {timePart}";
    }

    /// <summary>
    /// A trailing "Z" is rewritten as "+00:00" before DateTime.TryParse, and text that does not
    /// parse yields null rather than an error.
    /// </summary>
    private static DateTime? ParseSourceWatermark(object? value)
    {
        var text = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return DateTime.TryParse(text.Replace("Z", "+00:00"), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Takes the latest source_updated_at across the records. Records without the key, or with a
    /// value that does not parse, are skipped, and the result is null when no record has a usable
    /// value. The output always has six fractional digits.
    /// </summary>
    private static string? MaxSourceWatermark(IReadOnlyList<Dictionary<string, object?>> records)
    {
        DateTime? max = null;
        foreach (var record in records)
        {
            if (!record.TryGetValue("source_updated_at", out var value))
            {
                continue;
            }

            var parsed = ParseSourceWatermark(value);
            if (parsed is null)
            {
                continue;
            }

            if (max is null || parsed > max)
            {
                max = parsed;
            }
        }

        return max?.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
    }

    /// <summary>
    /// Builds a SQL date expression from whichever data_al and data_in columns actually exist on
    /// the source tables. Tables are taken in order primary, fallback, then additional, with
    /// data_al before data_in for each. For example, primary alias a with both columns and fallback
    /// b with only data_in gives "coalesce(a.data_al, a.data_in, b.data_in, date '1970-01-01')".
    /// Each existence check is a separate awaited database call.
    /// </summary>
    private async Task<string> BuildTimestampDateExpressionAsync(
        string primaryTable,
        string primaryAlias,
        string fallbackTable,
        string fallbackAlias,
        CancellationToken cancellationToken,
        params (string Table, string Alias)[] additionalFallbacks)
    {
        var columns = new List<string>();
        foreach (var source in BuildTimestampSources(primaryTable, primaryAlias, fallbackTable, fallbackAlias, additionalFallbacks))
        {
            if (await _database.ColumnExistsAsync(source.Table, "data_al", cancellationToken))
            {
                columns.Add(source.Alias + ".data_al");
            }

            if (await _database.ColumnExistsAsync(source.Table, "data_in", cancellationToken))
            {
                columns.Add(source.Alias + ".data_in");
            }
        }

        return BuildExistingColumnCoalesce(columns, "date '1970-01-01'");
    }

    /// <summary>
    /// Same column probing as BuildTimestampDateExpressionAsync, but the final default is the
    /// caller's fallbackSql, inserted verbatim into the expression.
    /// </summary>
    private async Task<string> BuildTimestampDateExpressionWithFallbackAsync(
        string primaryTable,
        string primaryAlias,
        string fallbackTable,
        string fallbackAlias,
        string fallbackSql,
        CancellationToken cancellationToken,
        params (string Table, string Alias)[] additionalFallbacks)
    {
        var columns = new List<string>();
        foreach (var source in BuildTimestampSources(primaryTable, primaryAlias, fallbackTable, fallbackAlias, additionalFallbacks))
        {
            if (await _database.ColumnExistsAsync(source.Table, "data_al", cancellationToken))
            {
                columns.Add(source.Alias + ".data_al");
            }

            if (await _database.ColumnExistsAsync(source.Table, "data_in", cancellationToken))
            {
                columns.Add(source.Alias + ".data_in");
            }
        }

        return BuildExistingColumnCoalesce(columns, fallbackSql);
    }

    /// <summary>
    /// Time counterpart of the date builder: it probes hora_al then hora_in on each table in the
    /// same order and ends the coalesce with time '00:00'.
    /// </summary>
    private async Task<string> BuildTimestampTimeExpressionAsync(
        string primaryTable,
        string primaryAlias,
        string fallbackTable,
        string fallbackAlias,
        CancellationToken cancellationToken,
        params (string Table, string Alias)[] additionalFallbacks)
    {
        var columns = new List<string>();
        foreach (var source in BuildTimestampSources(primaryTable, primaryAlias, fallbackTable, fallbackAlias, additionalFallbacks))
        {
            if (await _database.ColumnExistsAsync(source.Table, "hora_al", cancellationToken))
            {
                columns.Add(source.Alias + ".hora_al");
            }

            if (await _database.ColumnExistsAsync(source.Table, "hora_in", cancellationToken))
            {
                columns.Add(source.Alias + ".hora_in");
            }
        }

        return BuildExistingColumnCoalesce(columns, "time '00:00'");
    }

    /// <summary>
    /// Time counterpart that ends the coalesce with the caller's fallbackSql instead of midnight.
    /// </summary>
    private async Task<string> BuildTimestampTimeExpressionWithFallbackAsync(
        string primaryTable,
        string primaryAlias,
        string fallbackTable,
        string fallbackAlias,
        string fallbackSql,
        CancellationToken cancellationToken,
        params (string Table, string Alias)[] additionalFallbacks)
    {
        var columns = new List<string>();
        foreach (var source in BuildTimestampSources(primaryTable, primaryAlias, fallbackTable, fallbackAlias, additionalFallbacks))
        {
            if (await _database.ColumnExistsAsync(source.Table, "hora_al", cancellationToken))
            {
                columns.Add(source.Alias + ".hora_al");
            }

            if (await _database.ColumnExistsAsync(source.Table, "hora_in", cancellationToken))
            {
                columns.Add(source.Alias + ".hora_in");
            }
        }

        return BuildExistingColumnCoalesce(columns, fallbackSql);
    }

    /// <summary>
    /// Fixes the order of the coalesce: primary first, then fallback, then the additional pairs in
    /// the order given. Earlier sources therefore win when several columns are non-null.
    /// </summary>
    private static IEnumerable<(string Table, string Alias)> BuildTimestampSources(
        string primaryTable,
        string primaryAlias,
        string fallbackTable,
        string fallbackAlias,
        IEnumerable<(string Table, string Alias)> additionalFallbacks)
    {
        yield return (primaryTable, primaryAlias);
        yield return (fallbackTable, fallbackAlias);
        foreach (var item in additionalFallbacks)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Blank column names are dropped. With none left, the bare fallback SQL is returned; otherwise
    /// the columns and the fallback are joined into one coalesce.
    /// </summary>
    private static string BuildExistingColumnCoalesce(IEnumerable<string> columns, string fallbackSql)
    {
        var existing = columns.Where(column => !string.IsNullOrWhiteSpace(column)).ToArray();
        return existing.Length switch
        {
            0 => fallbackSql,
            1 => $"coalesce({existing[0]}, {fallbackSql})",
            _ => $"coalesce({string.Join(", ", existing)}, {fallbackSql})"
        };
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses the value's text form. Null, non-numeric text, or text with a fractional part such as
    /// "3.0" returns fallback.
    /// </summary>
    private static int ToInt(object? value, int fallback = 0)
    {
        return int.TryParse(value?.ToString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// A DateTime is truncated to its date and a DateOnly becomes midnight. Anything else goes
    /// through Convert.ToDateTime with the invariant culture, which returns DateTime.MinValue for
    /// null and throws on text it cannot convert.
    /// </summary>
    private static DateTime ToDate(object? value)
    {
        return value switch
        {
            DateTime dateTime => dateTime.Date,
            DateOnly dateOnly => dateOnly.ToDateTime(TimeOnly.MinValue),
            _ => Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture).Date
        };
    }

    /// <summary>
    /// Parses the value's text form, returning fallback when the value is null or the text is not a
    /// number.
    /// </summary>
    private static decimal ToDecimal(object? value, decimal fallback = 0m)
    {
        return decimal.TryParse(value?.ToString(), out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Only strictly positive numbers survive: 12.5 stays 12.5, while 0, negatives, null and
    /// unparseable text all return null.
    /// </summary>
    private static decimal? ToDecimalOrNull(object? value)
    {
        return decimal.TryParse(value?.ToString(), out var parsed) && parsed > 0 ? parsed : null;
    }

    /// <summary>
    /// Uses a window from one year before to one year after today's local date and delegates to the
    /// period query.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> GetContasPagarAsync(int codFilial, CancellationToken cancellationToken)
    {
        var dataInicio = DateTime.Today.AddYears(-1);
        var dataFim = DateTime.Today.AddYears(1);
        return await GetContasPagarByPeriodAsync(codFilial, dataInicio, dataFim, cancellationToken);
    }
}
