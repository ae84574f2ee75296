/*
 * Writes a customer's phone, embedded address and documents into the person tables, and looks up
 * persons by id or by document, all inside a connection and transaction that the caller supplies.
 * Phone-type and city lookups first check which tables and columns exist through _database, then
 * build their SQL from what they find. New rows get their code from GetNextCodeAsync, which locks
 * and increments a per-table counter in seg_tabela, and their id from ComposeGestoresId over
 * branch and code. The phone and address writers clear the person's other default flags before
 * they set their own, so every call should share one transaction until commit.
 */
using TalneLor.Gestores;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Picks a phone type id and stops at the first hit: the requested id, then the description,
    /// then the requested number as a type code, then a preferred description, then any active
    /// type. Each SQL step is limited to the branch when the table has a branch column, and to
    /// active rows when it has a status column.
    /// </summary>
    private async Task<int?> ResolveCustomerPhoneTypeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int codFilial,
        int? requestedType,
        string? requestedDescription,
        CancellationToken cancellationToken)
    {
        // The table may be named tab_tipo_telefone or tab_tipo_fone; the first name is checked
        // first and wins when both exist.
        var tableName = await _database.TableExistsAsync("tab_tipo_telefone", cancellationToken)
            ? "tab_tipo_telefone"
            : await _database.TableExistsAsync("tab_tipo_fone", cancellationToken)
                ? "tab_tipo_fone"
                : null;
        if (tableName is null)
        {
            // With no type table to check against, a positive requested type is returned
            // unverified; zero, negative or null gives null.
            return requestedType is > 0 ? requestedType : null;
        }

        // Each lookup returns null when none of the listed columns exists, and the step that needs
        // that column is then skipped.
        var idColumn = await _database.FirstExistingColumnAsync(tableName, ["id_tip_telefone", "id_tip_fone"], cancellationToken);
        var descColumn = await _database.FirstExistingColumnAsync(tableName, ["nom_tip_tel", "desc_tip_fone", "desc_tip_telefone"], cancellationToken);
        var codeColumn = await _database.FirstExistingColumnAsync(tableName, ["cod_tip_tel", "cod_tip_fone"], cancellationToken);
        var branchColumn = await _database.FirstExistingColumnAsync(tableName, ["cod_filial"], cancellationToken);
        var statusColumn = await _database.FirstExistingColumnAsync(tableName, ["sit"], cancellationToken);
        // The id column is selected by every query below, so without it nothing can be resolved;
        // the requested type passes through as above.
        if (idColumn is null)
        {
            return requestedType is > 0 ? requestedType : null;
        }

        // There are two forms of the branch filter because the id, description and code queries
        // bind their value as @p0 and the branch as @p1, while the preferred and fallback queries
        // bind only the branch, as @p0. WithBranch and BranchOnly build parameter lists that match
        // these placeholders.
        var branchFilter = branchColumn is null ? "" : $" and {branchColumn} = @p1";
        var branchOnlyFilter = branchColumn is null ? "" : $" and {branchColumn} = @p0";
        // A null status counts as active, so rows that were never given a status are not excluded.
        var activeFilter = statusColumn is null ? "" : $" and ({statusColumn} = 'A' or {statusColumn} is null)";

        IReadOnlyList<object?> WithBranch(object? value) =>
            branchColumn is null ? new object?[] { value } : new object?[] { value, codFilial };

        IReadOnlyList<object?> BranchOnly() =>
            branchColumn is null ? Array.Empty<object?>() : new object?[] { codFilial };

        // The first attempt treats the requested number as the table's own id, which confirms that
        // it exists for this branch and is active.
        if (requestedType is > 0)
        {
            var byIdSql = $"""
                select {idColumn}
                from {tableName}
                where {idColumn} = @p0
                {branchFilter}
                {activeFilter}
                order by {idColumn}
                limit 1
                """;
            var byId = await ScalarAsync(connection, transaction, byIdSql, WithBranch(requestedType.Value), cancellationToken);
            if (byId is not null)
            {
                return ToCustomerInt(byId);
            }
        }

        // Both sides are trimmed and upper-cased, so a description of " celular " matches a stored
        // "CELULAR".
        var requested = requestedDescription?.Trim();
        if (!string.IsNullOrWhiteSpace(requested) && descColumn is not null)
        {
            var byDescSql = $"""
                select {idColumn}
                from {tableName}
                where upper(trim({descColumn})) = upper(trim(@p0))
                {branchFilter}
                {activeFilter}
                order by {idColumn}
                limit 1
                """;
            var byDesc = await ScalarAsync(connection, transaction, byDescSql, WithBranch(requested), cancellationToken);
            if (byDesc is not null)
            {
                return ToCustomerInt(byDesc);
            }
        }

        // When no row has the number as its id, the number is tried against the code column. For
        // example, a request for 3 with no id 3 but a row whose code is 3 returns that row's id.
        if (requestedType is > 0 && codeColumn is not null)
        {
            var byCodeSql = $"""
                select {idColumn}
                from {tableName}
                where {codeColumn} = @p0
                {branchFilter}
                {activeFilter}
                order by {idColumn}
                limit 1
                """;
            var byCode = await ScalarAsync(connection, transaction, byCodeSql, WithBranch(requestedType.Value), cancellationToken);
            if (byCode is not null)
            {
                return ToCustomerInt(byCode);
            }
        }

        // The fallback orders by description, COMERCIAL first, then CELULAR, then PRINCIPAL, then
        // RESIDENCIAL, and breaks ties by the lowest id.
        if (descColumn is not null)
        {
            var preferredSql = $"""
                select {idColumn}
                from {tableName}
                where upper(trim({descColumn})) in ('COMERCIAL', 'CELULAR', 'PRINCIPAL', 'RESIDENCIAL')
                {branchOnlyFilter}
                {activeFilter}
                order by case upper(trim({descColumn}))
                            when 'COMERCIAL' then 0
                            when 'CELULAR' then 1
                            when 'PRINCIPAL' then 2
                            else 3
                         end,
                         {idColumn}
                limit 1
                """;
            var preferred = await ScalarAsync(connection, transaction, preferredSql, BranchOnly(), cancellationToken);
            if (preferred is not null)
            {
                return ToCustomerInt(preferred);
            }
        }

        // Last resort: the lowest active id for the branch. The result is null only when the
        // branch has no usable type at all.
        var anySql = $"""
            select {idColumn}
            from {tableName}
            where 1 = 1
            {branchOnlyFilter}
            {activeFilter}
            order by {idColumn}
            limit 1
            """;
        var any = await ScalarAsync(connection, transaction, anySql, BranchOnly(), cancellationToken);
        return any is null ? null : ToCustomerInt(any);
    }

    /// <summary>
    /// Maps a branch to the branch listed for it in cad_filiais_compartilhar_dados (the row whose
    /// filial_comp equals the branch). GetNextCodeAsync uses it so that branches which share data
    /// draw codes from the same counter row.
    /// </summary>
    private static async Task<int> ResolveSharedWriteBranchAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int codFilial,
        CancellationToken cancellationToken)
    {
        const string sql = """
            select cod_filial
            from cad_filiais_compartilhar_dados
            where filial_comp = @p0
            limit 1
            """;
        var value = await ScalarAsync(connection, transaction, sql, [codFilial], cancellationToken);
        return ToCustomerInt(value, codFilial);
    }

    /// <summary>
    /// Saves one phone number for the person as their default, reusing a matching stored number
    /// when there is one. The number is reduced to digits, and the method does nothing when no
    /// digits remain.
    /// </summary>
    private async Task ApplyCustomerPhoneAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        int codFilial,
        Dictionary<string, object?> customer,
        CancellationToken cancellationToken)
    {
        var phone = CustomerOnlyDigits(ReadCustomerString(customer, "telefone"));
        if (string.IsNullOrWhiteSpace(phone))
        {
            return;
        }

        // The type comes from the resolver above, as in the phone module: the requested type of
        // the person's branch, else a preferred one, whatever the type table's name and columns.
        var idTipoTelefone = await ResolveCustomerPhoneTypeAsync(
            connection,
            transaction,
            codFilial,
            ReadCustomerInt(customer, "idTipoTelefone", "id_tipo_telefone"),
            ReadCustomerString(customer, "descTipoTelefone", "desc_tipo_telefone"),
            cancellationToken);

        // The stored number is stripped to digits before comparing, so a stored "(11) 1234-5678"
        // matches the incoming "1112345678". If several rows match, a row already marked default
        // wins, then the lowest id.
        var existingPhoneSql = """
            select id_tel_pes
            from pes_telefone
            where id_pessoa = @p0
              and regexp_replace(coalesce(num_tel, ''), '\D', '', 'g') = @p1
            order by case when flg_def = 'S' then 0 else 1 end, id_tel_pes
            limit 1
            """;
        var existingPhoneId = await ScalarAsync(connection, transaction, existingPhoneSql, [idPessoa, phone], cancellationToken);
        if (existingPhoneId is not null)
        {
            // The number is rewritten in digit-only form, and the type is filled in only when the
            // row has none. The person id is checked again as a guard so that only this person's
            // row changes.
            const string updateSql = """
                update pes_telefone
                set num_tel = @p0,
                    id_tip_telefone = coalesce(id_tip_telefone, @p1),
                    flg_def = 'S'
                where id_tel_pes = @p2
                  and id_pessoa = @p3
                """;
            await ExecuteAsync(connection, transaction, updateSql, [phone, idTipoTelefone, existingPhoneId, idPessoa], cancellationToken);

            // After the match is promoted, any other default for the person is cleared, so exactly
            // one row stays marked 'S'.
            const string unsetOthersSql = """
                update pes_telefone
                set flg_def = 'N'
                where id_pessoa = @p0
                  and id_tel_pes <> @p1
                  and flg_def = 'S'
                """;
            await ExecuteAsync(connection, transaction, unsetOthersSql, [idPessoa, existingPhoneId], cancellationToken);
            return;
        }

        // A new number takes the next code from the shared counter, and its id is composed from
        // the branch and that code.
        var nextCode = await GetNextCodeAsync(connection, transaction, "pes_telefone", codFilial, cancellationToken);
        var idTelefone = ComposeGestoresId(codFilial, nextCode);

        // Existing defaults are cleared before the insert, so the new row becomes the person's
        // only default.
        const string clearDefaultSql = """
            update pes_telefone
            set flg_def = 'N'
            where id_pessoa = @p0
              and flg_def = 'S'
            """;
        await ExecuteAsync(connection, transaction, clearDefaultSql, [idPessoa], cancellationToken);

        const string insertSql = """
            insert into pes_telefone (
                id_tel_pes, cod_tel_pes, cod_filial, id_pessoa, id_tip_telefone,
                num_tel, flg_def
            ) values (
                @p0, @p1, @p2, @p3, @p4,
                @p5, 'S'
            )
            """;

        // idTipoTelefone may still be null when no type could be resolved, and it is then inserted
        // as null.
        await ExecuteAsync(connection, transaction, insertSql, [idTelefone, nextCode, codFilial, idPessoa, idTipoTelefone, phone], cancellationToken);
    }

    /// <summary>
    /// Always inserts a new address as the person's only default. No existing row is matched or
    /// reused, so repeated calls add repeated rows.
    /// </summary>
    private async Task InsertEmbeddedCustomerAddressAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        int codFilial,
        Dictionary<string, object?> customer,
        CancellationToken cancellationToken)
    {
        // Every address of the person loses its default flag first, and the insert below marks the
        // new row 'S'.
        const string clearDefaultsSql = """
            update pes_endereco
            set padrao = 'N'
            where id_pessoa = @p0
            """;
        await ExecuteAsync(connection, transaction, clearDefaultsSql, [idPessoa], cancellationToken);

        var nextCodePesEnd = await GetNextCodeAsync(connection, transaction, "pes_endereco", codFilial, cancellationToken);
        var idPesEnd = ComposeGestoresId(codFilial, nextCodePesEnd);

        // Takes the lowest-id active type whose description is PADRAO, COMERCIAL or PRINCIPAL,
        // with no ranking among the three and no branch filter. The result is null when none
        // exists, and the address is then stored without a type.
        const string addressTypeSql = """
            select id_tipo_end
            from cad_tipo_endereco
            where upper(desc_endereco) in ('PADRAO', 'COMERCIAL', 'PRINCIPAL')
              and sit = 'A'
            order by id_tipo_end
            limit 1
            """;
        var idTipEndereco = await ScalarAsync(connection, transaction, addressTypeSql, [], cancellationToken);

        // The country code is fixed to the same value that PrepareCustomerAddressForGestoresAsync
        // fills in by default.
        const string insertSql = """
            insert into pes_endereco (
                id_pes_end, cod_pes_end, cod_filial, id_pessoa, id_tipo_end,
                endereco, numero, complemento, bairro, cidade, uf, cep, ibge, cod_pais, padrao
            ) values (
                @p0, @p1, @p2, @p3, @p4,
                @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, '01058', 'S'
            )
            """;

        // The text fields are truncated to 100, 50 or 2 characters before the insert, and the
        // house number is parsed to an integer.
        await ExecuteAsync(connection, transaction, insertSql,
        [
            idPesEnd,
            nextCodePesEnd,
            codFilial,
            idPessoa,
            idTipEndereco,
            TruncateCustomerText(ReadCustomerString(customer, "endereco"), 100),
            ParseNullableInt(ReadCustomerString(customer, "numero")),
            TruncateCustomerText(ReadCustomerString(customer, "complemento"), 50),
            TruncateCustomerText(ReadCustomerString(customer, "bairro"), 50),
            TruncateCustomerText(ReadCustomerString(customer, "cidade"), 50),
            TruncateCustomerText(ReadCustomerString(customer, "uf"), 2),
            FormatCustomerPostalCodeForGestores(ReadCustomerString(customer, "cep")),
            ReadCustomerString(customer, "ibge")
        ], cancellationToken);
    }

    /// <summary>
    /// Sets one document of a type on a person: it updates the first matching document or inserts a
    /// new one. A document matches when its type's sql_tip_doc equals documentSqlType or its
    /// nom_tip_doc is one of acceptedNames, both trimmed and upper-cased. preserveText keeps the
    /// value trimmed as text; otherwise only its digits are kept, so "123.456.789-09" is stored as
    /// "12345678909".
    /// </summary>
    private async Task UpsertDocumentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        int codFilial,
        string type,
        string? value,
        bool preserveText,
        CancellationToken cancellationToken,
        string documentSqlType,
        params string[] acceptedNames)
    {
        var normalized = preserveText ? value?.Trim() : CustomerOnlyDigits(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        var normalizedSqlType = documentSqlType.Trim().ToUpperInvariant();
        // The names are trimmed, upper-cased, stripped of blanks and de-duplicated, then bound as
        // an array for = any(@p2). For example, [" cpf ", "CPF", ""] becomes ["CPF"].
        var normalizedNames = acceptedNames
            .Select(name => name.Trim().ToUpperInvariant())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToArray();
        var existingSql = """
            select d.id_pes_doc
            from pes_documento d
            inner join tab_tipo_documento t on d.id_tip_documento = t.id_tip_documento
            where d.id_pessoa = @p0
              and (
                upper(trim(coalesce(t.sql_tip_doc, ''))) = @p1
                or upper(trim(coalesce(t.nom_tip_doc, ''))) = any(@p2)
              )
            order by d.id_pes_doc
            limit 1
            """;
        var existing = await ScalarAsync(connection, transaction, existingSql, [idPessoa, normalizedSqlType, normalizedNames], cancellationToken);
        if (existing is not null)
        {
            // Only the number changes; the row keeps its type even if it matched by name and not
            // by sql type.
            const string updateSql = "update pes_documento set num_doc = @p0 where id_pes_doc = @p1";
            await ExecuteAsync(connection, transaction, updateSql, [normalized, existing], cancellationToken);
            return;
        }

        // For a new row, a type matched by sql_tip_doc comes before one matched only by name, then
        // the lowest id.
        const string typeSql = """
            select id_tip_documento
            from tab_tipo_documento
            where upper(trim(coalesce(sql_tip_doc, ''))) = @p0
               or upper(trim(coalesce(nom_tip_doc, ''))) = any(@p1)
            order by case when upper(trim(coalesce(sql_tip_doc, ''))) = @p0 then 0 else 1 end,
                     id_tip_documento
            limit 1
            """;
        var idTipoDoc = await ScalarAsync(connection, transaction, typeSql, [normalizedSqlType, normalizedNames], cancellationToken);
        // With no matching type the document is skipped, with a warning and no exception, so the
        // rest of the transaction goes on.
        if (idTipoDoc is null)
        {
            _logger.LogWarning("Tipo de documento {Type} ({DocumentSqlType}) nao encontrado para cliente {IdPessoa}.", type, normalizedSqlType, idPessoa);
            return;
        }

        var nextCode = await GetNextCodeAsync(connection, transaction, "pes_documento", codFilial, cancellationToken);
        const string insertSql = """
            insert into pes_documento (
                id_pes_doc, cod_pes_doc, cod_filial, id_pessoa, id_tip_documento, num_doc
            ) values (
                @p0, @p1, @p2, @p3, @p4, @p5
            )
            """;
        await ExecuteAsync(connection, transaction, insertSql, [ComposeGestoresId(codFilial, nextCode), nextCode, codFilial, idPessoa, idTipoDoc, normalized], cancellationToken);
    }

    /// <summary>
    /// Identifies a person by database id, person code and branch, as read from pes_pessoa.
    /// </summary>
    private sealed record PersonReference(long IdPessoa, int CodPessoa, int CodFilial);

    /// <summary>
    /// Returns null when no person has this id.
    /// </summary>
    private async Task<PersonReference?> FindCustomerByIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, "select id_pessoa, cod_pessoa, cod_filial from pes_pessoa where id_pessoa = @p0 limit 1", [idPessoa]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new PersonReference(
            Convert.ToInt64(reader["id_pessoa"], System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToInt32(reader["cod_pessoa"], System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToInt32(reader["cod_filial"], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Finds the first person holding a document with this exact number and type. The number is
    /// compared as given, so callers must pass it in the same normalized form in which it was
    /// stored. The type is compared as upper(sql_tip_doc), without trimming.
    /// </summary>
    private async Task<PersonReference?> FindCustomerByDocumentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string type,
        string document,
        CancellationToken cancellationToken)
    {
        const string sql = """
            select p.id_pessoa, p.cod_pessoa, p.cod_filial
            from pes_pessoa p
            inner join pes_documento d on p.id_pessoa = d.id_pessoa
            inner join tab_tipo_documento t on d.id_tip_documento = t.id_tip_documento
            where d.num_doc = @p0
              and upper(t.sql_tip_doc) = @p1
            limit 1
            """;
        await using var command = CreateCommand(connection, transaction, sql, [document, type.ToUpperInvariant()]);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new PersonReference(
            Convert.ToInt64(reader["id_pessoa"], System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToInt32(reader["cod_pessoa"], System.Globalization.CultureInfo.InvariantCulture),
            Convert.ToInt32(reader["cod_filial"], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reserves the next code for a table. It reads the counter for the table and the shared branch
    /// with FOR UPDATE, writes back the counter plus one, and returns that value. For example, a
    /// stored seq of 41 becomes 42, and 42 is returned.
    /// </summary>
    internal static async Task<int> GetNextCodeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string table,
        int codFilial,
        CancellationToken cancellationToken)
    {
        var sequenceBranch = await ResolveSharedWriteBranchAsync(connection, transaction, codFilial, cancellationToken);
        // FOR UPDATE holds the counter row until the transaction ends, so concurrent writers wait
        // instead of both reading 41.
        const string selectSql = """
            select seq
            from seg_tabela
            where tabela = @p0
              and cod_filial = @p1
            for update
            """;
        var value = await ScalarAsync(connection, transaction, selectSql, [table, sequenceBranch], cancellationToken);
        if (value is null)
        {
            // A table with no counter row for the branch throws, which rolls back everything
            // written so far when the caller lets it propagate.
            throw new InvalidOperationException($"seg_tabela sem linha para tabela={table} cod_filial={sequenceBranch}.");
        }

        var next = ToCustomerInt(value) + 1;
        const string updateSql = """
            update seg_tabela
            set seq = @p0
            where tabela = @p1
              and cod_filial = @p2
            """;
        await ExecuteAsync(connection, transaction, updateSql, [next, table, sequenceBranch], cancellationToken);
        return next;
    }

    /// <summary>
    /// Returns the raw id of the situation described as NADA CONSTA, matched trimmed and
    /// upper-cased, or null if there is none.
    /// </summary>
    private async Task<object?> GetNadaConstaSituationIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string sql = """
            select id_situacao
            from cad_situacao
            where upper(trim(desc_situacao)) = 'NADA CONSTA'
            limit 1
            """;
        return await ScalarAsync(connection, transaction, sql, [], cancellationToken);
    }

    /// <summary>
    /// The address must belong to the given person; an id owned by someone else gives null, the
    /// same as a missing id.
    /// </summary>
    private async Task<int?> GetAddressCodeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPesEnd,
        long idPessoa,
        CancellationToken cancellationToken)
    {
        const string sql = "select cod_pes_end from pes_endereco where id_pes_end = @p0 and id_pessoa = @p1";
        var value = await ScalarAsync(connection, transaction, sql, [idPesEnd, idPessoa], cancellationToken);
        return value is null ? null : ToCustomerInt(value);
    }

    /// <summary>
    /// Fills in an address dictionary in place before it is written. City, UF and IBGE are
    /// overwritten only with non-blank values from the city table. An invalid or missing type is
    /// replaced by the branch default, and a blank country gets the fixed code.
    /// </summary>
    private async Task PrepareCustomerAddressForGestoresAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        Dictionary<string, object?> address,
        int codFilial,
        CancellationToken cancellationToken)
    {
        var city = await ResolveCustomerAddressCityAsync(connection, transaction, address, cancellationToken);
        if (city.HasValue)
        {
            if (!string.IsNullOrWhiteSpace(city.Value.Cidade))
            {
                address["cidade"] = city.Value.Cidade;
            }

            if (!string.IsNullOrWhiteSpace(city.Value.Uf))
            {
                address["uf"] = city.Value.Uf;
            }

            if (!string.IsNullOrWhiteSpace(city.Value.Ibge))
            {
                address["ibge"] = city.Value.Ibge;
            }
        }

        var idTipoEnd = ReadCustomerInt(address, "idTipoEnd", "id_tipo_end");
        // A type that does not exist for the branch is swapped for the default; when there is no
        // default, the original value stays in the dictionary.
        if (idTipoEnd is null ||
            !await CustomerAddressTypeExistsAsync(connection, transaction, codFilial, idTipoEnd.Value, cancellationToken))
        {
            var defaultTipoEnd = await GetDefaultCustomerAddressTypeAsync(connection, transaction, codFilial, cancellationToken);
            if (defaultTipoEnd.HasValue)
            {
                address["idTipoEnd"] = defaultTipoEnd.Value;
            }
        }

        // Both key spellings are checked, but the default is written under "codPais" only.
        if (string.IsNullOrWhiteSpace(ReadCustomerString(address, "codPais", "cod_pais")))
        {
            address["codPais"] = "01058";
        }
    }

    /// <summary>
    /// Returns true when cad_tipo_endereco is absent, so a type cannot be rejected on a database
    /// without that table.
    /// </summary>
    private async Task<bool> CustomerAddressTypeExistsAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int codFilial,
        int idTipoEnd,
        CancellationToken cancellationToken)
    {
        if (!await _database.TableExistsAsync("cad_tipo_endereco", cancellationToken))
        {
            return true;
        }

        const string sql = """
            select 1
            from cad_tipo_endereco
            where cod_filial = @p0
              and id_tipo_end = @p1
            limit 1
            """;
        return await ScalarAsync(connection, transaction, sql, [codFilial, idTipoEnd], cancellationToken) is not null;
    }

    /// <summary>
    /// Looks up the canonical city name, UF and IBGE code, trying the IBGE code first and then the
    /// city name with an optional UF. It returns null when cad_cidade is absent, when nothing
    /// matches, or when no IBGE match is found and no city name is given.
    /// </summary>
    private async Task<(string? Cidade, string? Uf, string? Ibge)?> ResolveCustomerAddressCityAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        if (!await _database.TableExistsAsync("cad_cidade", cancellationToken))
        {
            return null;
        }

        var ufColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["uf", "estado", "sigla_uf", "uf_cidade"], cancellationToken);
        var cityUfIdColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["id_uf"], cancellationToken);
        var hasUfTable = cityUfIdColumn is not null
            && await _database.TableExistsAsync("cad_uf", cancellationToken)
            && await _database.ColumnExistsAsync("cad_uf", "id_uf", cancellationToken)
            && await _database.ColumnExistsAsync("cad_uf", "sigla_uf", cancellationToken);
        var ibgeColumn = await _database.FirstExistingColumnAsync("cad_cidade", ["cod_ibge", "ibge", "codigo_ibge", "cod_municipio_ibge"], cancellationToken);
        // The UF comes from a UF column on cad_cidade when there is one, else from cad_uf.sigla_uf
        // through id_uf, else it is selected as null and cannot be filtered on.
        var ufSelect = ufColumn is not null ? $"c.{ufColumn}" : hasUfTable ? "u.sigla_uf" : "null";
        var ufPredicateColumn = ufColumn is not null ? $"c.{ufColumn}" : hasUfTable ? "u.sigla_uf" : null;
        var ibgeSelect = ibgeColumn is null ? "null" : $"c.{ibgeColumn}";
        var ufJoin = hasUfTable ? $"left join cad_uf u on u.id_uf = c.{cityUfIdColumn}" : "";

        // The IBGE code is compared as digits only on both sides, with the column cast to text, so
        // formatted and numeric storage both match.
        var ibge = CustomerOnlyDigits(ReadCustomerString(address, "ibge"));
        if (!string.IsNullOrWhiteSpace(ibge) && ibgeColumn is not null)
        {
            var byIbgeSql = $"""
                select desc_cidade, {ufSelect} as uf, {ibgeSelect} as ibge
                from cad_cidade c
                {ufJoin}
                where regexp_replace(coalesce(c.{ibgeColumn}::text, ''), '\D', '', 'g') = @p0
                order by c.id_cidade
                limit 1
                """;
            var byIbge = await QueryCustomerCityAsync(connection, transaction, byIbgeSql, [ibge], cancellationToken);
            if (byIbge.HasValue)
            {
                return byIbge;
            }
        }

        var city = ReadCustomerString(address, "cidade");
        if (string.IsNullOrWhiteSpace(city))
        {
            return null;
        }

        var uf = ReadCustomerString(address, "uf");
        // The UF filter and its @p1 parameter are added only when a UF value is given; the name
        // alone is used otherwise.
        var ufFilter = ufPredicateColumn is null || string.IsNullOrWhiteSpace(uf)
            ? ""
            : $" and upper(trim(coalesce({ufPredicateColumn}::text, ''))) = upper(trim(@p1))";
        var parameters = string.IsNullOrWhiteSpace(uf) ? new object[] { city } : new object[] { city, uf };
        var byNameSql = $"""
            select desc_cidade, {ufSelect} as uf, {ibgeSelect} as ibge
            from cad_cidade c
            {ufJoin}
            where upper(trim(c.desc_cidade)) = upper(trim(@p0))
            {ufFilter}
            order by c.id_cidade
            limit 1
            """;
        return await QueryCustomerCityAsync(connection, transaction, byNameSql, parameters, cancellationToken);
    }
}
