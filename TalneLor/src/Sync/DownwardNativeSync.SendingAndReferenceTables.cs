/*
 * Reads reference data from the local database and pushes batches of rows to the remote engine's
 * downward sync. RunIdPagedModuleAsync pulls pages through a loader the caller supplies, sends
 * each page through SyncDownWithRetryAsync, and moves an id cursor forward from the last record of
 * each page. SyncDownWithRetryAsync retries transient transport failures with growing delays, and
 * when the attempts run out it splits large batches in half and recurses. The Get* readers check
 * which tables and columns exist before building their SQL, and some of them fall back to fixed
 * default rows.
 */
using System.Net;
using BCrypt.Net;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    /// <summary>
    /// Any exception, including cancellation, is caught and turned into a failed SyncModuleResult
    /// with a count of 0, so the caller never sees it thrown. That 0 holds even when earlier pages
    /// were already sent before the failure.
    /// </summary>
    private async Task<SyncModuleResult> RunIdPagedModuleAsync(
        string module,
        string table,
        string cursorIdField,
        Func<int, int?, Task<List<Dictionary<string, object?>>>> loadPage,
        string? tenantCnpj,
        CancellationToken cancellationToken)
    {
        try
        {
            var sent = 0;
            var batchSize = BatchSizeFor(module);
            var rounds = 0;
            int? cursor = null;

            while (true)
            {
                // The loader gets the batch size and the cursor, and the cursor is null on the
                // first call. The loop ends on an empty page or on a page shorter than the batch
                // size.
                var records = await loadPage(batchSize, cursor);
                if (records.Count == 0)
                {
                    break;
                }

                // The count added is the processed count the remote reports, not records.Count. A
                // null watermark means split halves in the retry path carry no watermark either.
                sent += await SyncDownWithRetryAsync(module, table, records, tenantCnpj, null, cancellationToken);
                rounds++;
                // The last record's cursor field becomes the next cursor, so pages must come back
                // ordered by that field. If the value can't be converted, the previous cursor (or
                // 0) is kept. Example: batch 500 ending at id 1234 leads to the next call
                // loadPage(500, 1234).
                cursor = ToInt(records[^1].GetValueOrDefault(cursorIdField), cursor ?? 0);

                // A short page means the data ran out, which saves one extra query that would
                // return nothing.
                if (records.Count < batchSize)
                {
                    break;
                }
            }

            _logger.LogInformation(
                "{Module}: {Records} registro(s) enviados para {Table} em {Rounds} lote(s).",
                module,
                sent,
                table,
                rounds);
            return new SyncModuleResult(module, table, sent, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Module}: falha na sincronizacao descendente paginada por id.", module);
            return new SyncModuleResult(module, table, 0, false, ex.Message);
        }
    }

    /// <summary>
    /// Returns null unless the record has non-blank "data" text and a positive id. A missing or
    /// unconvertible id becomes 0 and so gives null.
    /// </summary>
    private static SalePageCursor? BuildSalePageCursor(IReadOnlyDictionary<string, object?> record, string idField)
    {
        var date = NormalizeText(record.GetValueOrDefault("data"));
        var id = ToInt(record.GetValueOrDefault(idField), 0);
        if (!string.IsNullOrWhiteSpace(date) && id > 0)
        {
            return new SalePageCursor(date, id);
        }
        return null;
    }

    /// <summary>
    /// Only failures that IsTransientTransportFailure accepts are retried, up to three attempts.
    /// Any other exception propagates on its first occurrence.
    /// </summary>
    private async Task<int> SyncDownWithRetryAsync(
        string module,
        string table,
        IReadOnlyList<Dictionary<string, object?>> records,
        string? tenantCnpj,
        string? sourceWatermark,
        CancellationToken cancellationToken)
    {
        const int maxAttempts = 3;
        // The loop has no exit condition and leaves only through return or throw.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var response = await _remoteEngine.SyncDownAsync(table, records, tenantCnpj, sourceWatermark, cancellationToken);
                return ExtractProcessed(response, records.Count, module, table);
            }
            catch (Exception ex) when (IsTransientTransportFailure(ex))
            {
                if (attempt < maxAttempts)
                {
                    // Linear backoff: attempt 1 waits 2s and attempt 2 waits 4s. The third failure
                    // never reaches this branch.
                    var delay = TimeSpan.FromSeconds(attempt * 2);
                    _logger.LogWarning(
                        "{Module}: queda transiente ao enviar {Records} registro(s) para {Table}. Tentativa {Attempt}/{MaxAttempts}; nova tentativa em {DelaySeconds}s. Motivo: {Error}",
                        module,
                        records.Count,
                        table,
                        attempt,
                        maxAttempts,
                        delay.TotalSeconds,
                        ex.GetBaseException().Message);
                    _logger.LogDebug(ex, "{Module}: detalhe da queda transiente em sync/down.", module);
                    _consoleTelemetry.PrintProgress($"{module}: conexao caiu ao enviar {records.Count} registro(s) para {table}; tentando novamente ({attempt + 1}/{maxAttempts}).");
                    // A cancellation during the wait throws out of the catch block and is not
                    // retried.
                    await Task.Delay(delay, cancellationToken);
                    continue;
                }

                // Splitting starts only above 50 records. A batch of 51 becomes 25+26, while a
                // batch of 50 that still fails rethrows. Each half gets its own three attempts, so
                // 200 records can end up as 100+100 and then 50+50 pieces.
                if (records.Count > 50)
                {
                    // The first half takes the floor of the count, so 101 records split into
                    // 50+51.
                    var first = records.Take(records.Count / 2).ToList();
                    var second = records.Skip(records.Count / 2).ToList();
                    _logger.LogWarning(
                        "{Module}: lote de {Records} registro(s) para {Table} continuou caindo; dividindo em {FirstCount}+{SecondCount}. Motivo: {Error}",
                        module,
                        records.Count,
                        table,
                        first.Count,
                        second.Count,
                        ex.GetBaseException().Message);
                    _consoleTelemetry.PrintProgress($"{module}: lote de {records.Count} em {table} caiu de novo; dividindo em {first.Count}+{second.Count}.");
                    // A watermark is recomputed for each half only when the caller supplied one,
                    // so each half reports the highest source watermark among its own records.
                    var firstWatermark = sourceWatermark == null ? null : MaxSourceWatermark(first);
                    var secondWatermark = sourceWatermark == null ? null : MaxSourceWatermark(second);
                    // The halves are sent one after the other. If the first half finally fails,
                    // its exception propagates and the second half is never sent.
                    var firstProcessed = await SyncDownWithRetryAsync(module, table, first, tenantCnpj, firstWatermark, cancellationToken);
                    var secondProcessed = await SyncDownWithRetryAsync(module, table, second, tenantCnpj, secondWatermark, cancellationToken);
                    return firstProcessed + secondProcessed;
                }

                // A bare throw keeps the original stack trace for small batches that exhausted
                // their retries.
                throw;
            }
        }
    }

    /// <summary>
    /// Walks the whole InnerException chain, so a wrapped socket or IO error still counts. Matches
    /// are HTTP 502, 503 or 504, any IOException, and sockets that were aborted, reset or timed
    /// out. HTTP 500, for example, is not transient.
    /// </summary>
    private static bool IsTransientTransportFailure(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException { StatusCode: HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } ||
                current is IOException ||
                current is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionAborted or System.Net.Sockets.SocketError.ConnectionReset or System.Net.Sockets.SocketError.TimedOut })
            {
                return true;
            }
        }

        return false;
    }

    private async Task<List<Dictionary<string, object?>>> GetLojasAsync(BranchInfo branch, CancellationToken cancellationToken)
    {
        // The first candidate column that exists supplies the sales area. When none exists, the
        // literal null is selected, and ToDecimal then turns it into 0.
        var areaColumn = await _database.FirstExistingColumnAsync(
            "cad_filiais",
            ["m2", "area_vendas_m2", "area_loja_m2", "metros_quadrados", "metros_quadrados_loja"],
            cancellationToken);

        // Only the column name probed above is interpolated into the SQL. The branch code and the
        // digits-only CNPJ go in as parameters and are compared against the stored CNPJ with
        // non-digits stripped.
        var rows = await _database.QueryAsync(
            $"""
            select cod_filial,
                   cnpj,
                   razao_social,
                   fantasia,
                   sit,
                   {areaColumn ?? "null"} as area_vendas_m2
            from cad_filiais
            where sit = 'A'
              and cod_filial = @p0
              and regexp_replace(coalesce(cnpj, ''), '\D', '', 'g') = @p1
            order by cod_filial
            """,
            [branch.CodFilial, branch.Cnpj],
            cancellationToken);

        // When no active row matches, one record is built from BranchInfo with area 0, so the
        // store is still sent.
        if (rows.Count == 0)
        {
            return
            [
                new Dictionary<string, object?>
                {
                    ["cod_filial"] = branch.CodFilial,
                    ["cnpj"] = branch.Cnpj,
                    ["document"] = branch.Cnpj,
                    ["razao_social"] = branch.RazaoSocial,
                    ["fantasia"] = branch.Fantasia,
                    ["ativo"] = true,
                    ["area_vendas_m2"] = 0m
                }
            ];
        }

        // The CNPJ is reduced to digits and written under both "cnpj" and "document". "ativo" is
        // true because the query only returns rows with sit = 'A'.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["cod_filial"] = row["cod_filial"],
            ["cnpj"] = BranchRules.OnlyDigits(row["cnpj"]?.ToString()),
            ["document"] = BranchRules.OnlyDigits(row["cnpj"]?.ToString()),
            ["razao_social"] = row["razao_social"],
            ["fantasia"] = row["fantasia"],
            ["ativo"] = true,
            ["area_vendas_m2"] = ToDecimal(row.GetValueOrDefault("area_vendas_m2"), 0m)
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetCidadesAsync(CancellationToken cancellationToken)
    {
        var ufColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["uf", "estado", "sigla_uf", "uf_cidade"], cancellationToken);
        var cityUfIdColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["id_uf"], cancellationToken);
        // Joining cad_uf needs an id_uf column on the city table plus both id_uf and sigla_uf on
        // cad_uf. The checks short-circuit in that order.
        var hasUfTable = cityUfIdColumn != null && await _database.TableExistsAsync("cad_uf", cancellationToken)
            && await _database.ColumnExistsAsync("cad_uf", "id_uf", cancellationToken)
            && await _database.ColumnExistsAsync("cad_uf", "sigla_uf", cancellationToken);
        var ibgeColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["cod_ibge", "ibge", "codigo_ibge", "cod_municipio_ibge"], cancellationToken);
        // The UF comes from a direct city column first, then from the joined cad_uf, and otherwise
        // is null. Example: no uf-like column but the join is valid gives u.sigla_uf.
        var ufSql = ufColumn != null ? $"c.{ufColumn}" : hasUfTable ? "u.sigla_uf" : "null";
        var ufJoin = hasUfTable ? $"left join cad_uf u on u.id_uf = c.{cityUfIdColumn}" : "";
        var rows = await _database.QueryAsync(
            $"""
            select c.id_cidade,
                   c.cod_cidade,
                   c.desc_cidade,
                   {ufSql} as uf,
                   {(ibgeColumn == null ? "null" : $"c.{ibgeColumn}")} as cod_ibge
            from cad_cidade c
            {ufJoin}
            where c.desc_cidade is not null
            order by c.desc_cidade
            """,
            cancellationToken: cancellationToken);

        // The city id is emitted under both id keys, and the IBGE code is renamed from cod_ibge to
        // "ibge".
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_cidade_gestores"] = row["id_cidade"],
            ["id_cidade"] = row["id_cidade"],
            ["cod_cidade"] = row.GetValueOrDefault("cod_cidade"),
            ["desc_cidade"] = row["desc_cidade"],
            ["uf"] = row.GetValueOrDefault("uf"),
            ["ibge"] = row.GetValueOrDefault("cod_ibge"),
            ["ativo"] = true
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetTiposEnderecoAsync(CancellationToken cancellationToken)
    {
        // A missing table and an empty filtered result both lead to the same five default types.
        if (!await _database.TableExistsAsync("cad_tipo_endereco", cancellationToken))
        {
            _logger.LogWarning("Tabela cad_tipo_endereco nao existe no Gestores; usando tipos de endereco padrao.");
            return DefaultTiposEndereco();
        }

        var codTipoEndColumn = await _database.FirstExistingColumnAsync("cad_tipo_endereco", ["cod_tipo_end", "cod_tip_end", "codigo"], cancellationToken);
        var situacaoColumn = await _database.FirstExistingColumnAsync("cad_tipo_endereco", ["sit", "situacao", "ativo"], cancellationToken);
        // Without a code column, id_tipo_end is used as the code.
        var codTipoEndSql = codTipoEndColumn ?? "id_tipo_end";
        // A row passes when its status as text is 'A', 'S' or 'true', which covers char and
        // boolean columns. A null status passes through the coalesce to 'A'. Example: 'I' is
        // excluded and null is included.
        var filtroSql = situacaoColumn == null
            ? ""
            : $"and (coalesce({situacaoColumn}::text, 'A') = 'A' or coalesce({situacaoColumn}::text, 'S') = 'S' or coalesce({situacaoColumn}::text, 'true') = 'true')";
        var rows = await _database.QueryAsync(
            $"""
            select id_tipo_end, cod_filial, {codTipoEndSql} as cod_tipo_end, desc_endereco
            from cad_tipo_endereco
            where desc_endereco is not null
            {filtroSql}
            order by cod_filial, cod_tipo_end, id_tipo_end
            """,
            cancellationToken: cancellationToken);

        if (rows.Count == 0)
        {
            _logger.LogWarning("Tabela cad_tipo_endereco sem registros ativos; usando tipos de endereco padrao.");
            return DefaultTiposEndereco();
        }

        // A null code falls back to the row id.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_tipo_endereco_gestores"] = row["id_tipo_end"],
            ["id_tipo_endereco"] = row["id_tipo_end"],
            ["cod_tipo_end"] = row.GetValueOrDefault("cod_tipo_end") ?? row["id_tipo_end"],
            ["cod_filial"] = row.GetValueOrDefault("cod_filial"),
            ["desc_tipo_endereco"] = row["desc_endereco"],
            ["ativo"] = true
        }).ToList();
    }

    /// <summary>
    /// The fixed defaults have ids 1 to 5, where id, code and gestores id are equal, and cod_filial
    /// is 0.
    /// </summary>
    private static List<Dictionary<string, object?>> DefaultTiposEndereco() =>
    [
        DefaultTipoEndereco(1, "PADRAO"),
        DefaultTipoEndereco(2, "FATURAMENTO"),
        DefaultTipoEndereco(3, "ENTREGA"),
        DefaultTipoEndereco(4, "COBRANCA"),
        DefaultTipoEndereco(5, "CORRESPONDENCIA")
    ];

    private static Dictionary<string, object?> DefaultTipoEndereco(int idTipoEnd, string descricao) => new()
    {
        ["id_tipo_endereco_gestores"] = idTipoEnd,
        ["id_tipo_endereco"] = idTipoEnd,
        ["cod_tipo_end"] = idTipoEnd,
        ["cod_filial"] = 0,
        ["desc_tipo_endereco"] = descricao,
        ["ativo"] = true
    };

    private async Task<List<Dictionary<string, object?>>> GetTiposTelefoneAsync(CancellationToken cancellationToken)
    {
        // tab_tipo_telefone is preferred and tab_tipo_fone is the fallback. With neither table,
        // two fixed types are returned.
        var tableName = await _database.TableExistsAsync("tab_tipo_telefone", cancellationToken)
            ? "tab_tipo_telefone"
            : await _database.TableExistsAsync("tab_tipo_fone", cancellationToken)
                ? "tab_tipo_fone"
                : null;

        if (tableName == null)
        {
            _logger.LogWarning("Tabela de tipos de telefone nao existe no Gestores; usando tipos de telefone padrao.");
            return
            [
                new Dictionary<string, object?>
                {
                    ["id_tipo_telefone_gestores"] = 1,
                    ["id_tipo_telefone"] = 1,
                    ["desc_tipo_telefone"] = "Principal",
                    ["ativo"] = true
                },
                new Dictionary<string, object?>
                {
                    ["id_tipo_telefone_gestores"] = 2,
                    ["id_tipo_telefone"] = 2,
                    ["desc_tipo_telefone"] = "Celular",
                    ["ativo"] = true
                }
            ];
        }

        // Unlike a missing table, an existing table without a usable id or description column
        // throws InvalidOperationException to the caller.
        var idColumn = await _database.FirstExistingColumnAsync(tableName, ["id_tip_telefone", "id_tip_fone"], cancellationToken)
            ?? throw new InvalidOperationException($"Tabela {tableName} sem coluna de id de tipo de telefone.");
        var descColumn = await _database.FirstExistingColumnAsync(tableName, ["nom_tip_tel", "desc_tip_fone", "desc_tip_telefone"], cancellationToken)
            ?? throw new InvalidOperationException($"Tabela {tableName} sem coluna de descricao de tipo de telefone.");
        var situacaoColumn = await _database.FirstExistingColumnAsync(tableName, ["sit"], cancellationToken);
        // A null status counts as active. An empty result is returned as an empty list, with no
        // defaults.
        var filtroSql = situacaoColumn == null
            ? ""
            : $"where ({situacaoColumn} = 'A' or {situacaoColumn} is null)";
        var rows = await _database.QueryAsync(
            $"""
            select {idColumn} as id_tipo_telefone,
                   {descColumn} as desc_tipo_telefone
            from {tableName}
            {filtroSql}
            order by {idColumn}
            """,
            cancellationToken: cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_tipo_telefone_gestores"] = row["id_tipo_telefone"],
            ["id_tipo_telefone"] = row["id_tipo_telefone"],
            ["desc_tipo_telefone"] = row["desc_tipo_telefone"],
            ["ativo"] = true
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetFormasPagamentoAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        // The query runs against the data branch that the branch rules resolve for this module,
        // while the output keeps the requested codFilial.
        var dataBranch = await _branchRules.GetDataBranchAsync(codFilial, "formas_pagamento", cancellationToken);
        // A null since means a full load. Otherwise only rows whose alteration timestamp is at or
        // after since are kept, with insertion date and time as the fallback and midnight when no
        // time is set. Rows come oldest first, with null dates first and the id breaking ties.
        var rows = await _database.QueryAsync(
            """
            select id_forma, cod_forma, cod_filial, desc_forma,
                   coalesce(data_al, data_in) as data_sync,
                   coalesce(hora_al, hora_in, time '00:00') as hora_sync
            from cad_forma_pagamento
            where (exibir_forca_venda = 'S' or exibir_forca_venda is null)
              and sit = 'A'
              and cod_filial = @p0
              and (cast(@p1 as timestamp) is null or (coalesce(data_al, data_in)::timestamp + coalesce(hora_al, hora_in, time '00:00')) >= cast(@p1 as timestamp))
            order by coalesce(data_al, data_in) nulls first, coalesce(hora_al, hora_in, time '00:00') nulls first, id_forma
            """,
            [dataBranch, since],
            cancellationToken);

        // The code is stored as text, and source_updated_at joins the date and time picked by the
        // query.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_forma_gestores"] = row["id_forma"],
            ["cod_forma"] = row["cod_forma"]?.ToString(),
            ["cod_filial"] = codFilial,
            ["descricao"] = row["desc_forma"],
            ["ativo"] = true,
            ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"])
        }).ToList();
    }

    private async Task<List<Dictionary<string, object?>>> GetCondicoesPagamentoAsync(int codFilial, DateTime? since, CancellationToken cancellationToken)
    {
        // Uses the same filters and ordering as the payment forms, resolved for its own module
        // name.
        var dataBranch = await _branchRules.GetDataBranchAsync(codFilial, "condicoes_pagamento", cancellationToken);
        var rows = await _database.QueryAsync(
            """
            select id_condicao, cod_condicao, cod_filial, desc_condicao, parcelas,
                   coalesce(data_al, data_in) as data_sync,
                   coalesce(hora_al, hora_in, time '00:00') as hora_sync
            from cad_condicao_pagamento
            where (exibir_forca_venda = 'S' or exibir_forca_venda is null)
              and sit = 'A'
              and cod_filial = @p0
              and (cast(@p1 as timestamp) is null or (coalesce(data_al, data_in)::timestamp + coalesce(hora_al, hora_in, time '00:00')) >= cast(@p1 as timestamp))
            order by coalesce(data_al, data_in) nulls first, coalesce(hora_al, hora_in, time '00:00') nulls first, id_condicao
            """,
            [dataBranch, since],
            cancellationToken);

        var result = new List<Dictionary<string, object?>>();
        foreach (var row in rows)
        {
            // Convert.ToInt32 throws if id_condicao is null.
            var idCondicao = Convert.ToInt32(row["id_condicao"]);
            // One extra detail query runs per condition, in sequence, so N rows cost N+1 queries.
            var detalhes = await GetCondicaoDetalhesAsync(idCondicao, cancellationToken);
            result.Add(new Dictionary<string, object?>
            {
                ["id_condicao_gestores"] = row["id_condicao"],
                ["cod_condicao"] = row["cod_condicao"]?.ToString(),
                ["cod_filial"] = codFilial,
                ["descricao"] = row["desc_condicao"],
                ["parcelas"] = ToInt(row.GetValueOrDefault("parcelas"), 1),
                ["ativo"] = true,
                ["source_updated_at"] = BuildTimestamp(row["data_sync"], row["hora_sync"]),
                ["detalhes"] = detalhes
            });
        }

        return result;
    }
}
