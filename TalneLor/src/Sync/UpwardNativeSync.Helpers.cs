/*
 * Helper half of a partial sync class that moves customer and price data between a remote engine
 * and a PostgreSQL database through Npgsql. The lookup methods find a person's existing address,
 * email and phone rows inside the caller's connection and transaction, and all of them go through
 * ScalarAsync and CreateCommand, which bind positional parameters named p0, p1 and so on. The
 * Read*, Truncate and Build*Parameters helpers turn loosely typed dictionaries, whose values may
 * still be JsonElement, into trimmed and length-limited values that line up with those
 * placeholders. ParseSyncUpResult and ExtractCustomerConfirmed unpack remote engine responses.
 * SyncProdutosPrecosAsync runs a bounded loop that pulls pending prices, applies them and confirms
 * them.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Picks one active address type for the branch: descriptions PADRAO, COMERCIAL or PRINCIPAL
    /// sort first, then the lowest id wins, and a null sit counts as active through coalesce.
    /// Returns null when the table is absent or has no active row.
    /// </summary>
    private async Task<int?> GetDefaultCustomerAddressTypeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int codFilial,
        CancellationToken cancellationToken)
    {
        // Checking for the table first keeps the select from failing on a missing table, which in
        // PostgreSQL would leave the surrounding transaction aborted.
        if (!await _database.TableExistsAsync("cad_tipo_endereco", cancellationToken))
            return null;

        var value = await ScalarAsync(
            connection,
            transaction,
            """
            select id_tipo_end
            from cad_tipo_endereco
            where cod_filial = @p0
              and coalesce(sit, 'A') = 'A'
            order by case when upper(trim(desc_endereco)) in ('PADRAO', 'COMERCIAL', 'PRINCIPAL') then 0 else 1 end,
                     id_tipo_end
            limit 1
            """,
            [codFilial],
            cancellationToken);

        // ToCustomerInt yields 0 for a value that does not parse as int, so only a missing row
        // gives null here.
        return value is null ? null : ToCustomerInt(value, 0);
    }

    /// <summary>
    /// Finds an address by content, comparing cep, endereco, numero, bairro and cidade trimmed and
    /// case-insensitively, with NULL treated as empty. The inputs are normalized with the same
    /// formatting and truncation as BuildInsertAddressParameters, so a row written from this record
    /// compares equal. For example, " Rua A " matches a stored "RUA A".
    /// </summary>
    private async Task<long?> FindCustomerAddressByValueAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        // numero is compared as text: "012" parses to 12 and matches a stored 12, while "12A"
        // fails to parse, becomes empty, and then matches only rows whose numero is NULL.
        var value = await ScalarAsync(
            connection,
            transaction,
            """
            select id_pes_end
            from pes_endereco
            where id_pessoa = @p0
              and lower(trim(coalesce(cep, ''))) = lower(trim(coalesce(@p1, '')))
              and lower(trim(coalesce(endereco, ''))) = lower(trim(coalesce(@p2, '')))
              and lower(trim(coalesce(numero::text, ''))) = lower(trim(coalesce(@p3, '')))
              and lower(trim(coalesce(bairro, ''))) = lower(trim(coalesce(@p4, '')))
              and lower(trim(coalesce(cidade, ''))) = lower(trim(coalesce(@p5, '')))
            order by id_pes_end
            limit 1
            """,
            [
                idPessoa,
                FormatCustomerPostalCodeForGestores(ReadCustomerString(address, "cep")),
                TruncateCustomerText(ReadCustomerString(address, "endereco"), 100),
                ParseNullableInt(ReadCustomerString(address, "numero"))?.ToString(),
                TruncateCustomerText(ReadCustomerString(address, "bairro"), 50),
                TruncateCustomerText(ReadCustomerString(address, "cidade"), 50)
            ],
            cancellationToken);

        return value is null ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Looks up an address by type or by the default flag. With neither a type nor isDefault there
    /// is nothing to match, so it returns null without querying.
    /// </summary>
    private async Task<long?> FindCustomerAddressByTypeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        int? idTipoEnd,
        bool isDefault,
        CancellationToken cancellationToken)
    {
        if (idTipoEnd is null && !isDefault)
            return null;

        // With no type but isDefault set, the result is the lowest-id row flagged padrao = 'S'.
        if (idTipoEnd is null)
        {
            var defaultValue = await ScalarAsync(
                connection,
                transaction,
                """
                select id_pes_end
                from pes_endereco
                where id_pessoa = @p0
                  and padrao = 'S'
                order by id_pes_end
                limit 1
                """,
                [idPessoa],
                cancellationToken);
            return defaultValue is null ? null : Convert.ToInt64(defaultValue);
        }

        // Matches rows of the given type or, when isDefault is set, any default row, and default
        // rows sort first. For example, with type 3 and isDefault true, an existing default row of
        // type 1 wins over a non-default row of type 3.
        var value = await ScalarAsync(
            connection,
            transaction,
            """
            select id_pes_end
            from pes_endereco
            where id_pessoa = @p0
              and (
                id_tipo_end = @p1
                or (@p2 = 'S' and padrao = 'S')
              )
            order by case when padrao = 'S' then 0 else 1 end, id_pes_end
            limit 1
            """,
            [
                idPessoa,
                idTipoEnd,
                ToCustomerYesNo(isDefault)
            ],
            cancellationToken);

        return value is null ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Returns the per-person email code only when the id belongs to that person; a foreign id
    /// gives null.
    /// </summary>
    private async Task<int?> GetEmailCodeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idEmail,
        long idPessoa,
        CancellationToken cancellationToken)
    {
        var value = await ScalarAsync(
            connection,
            transaction,
            "select cod_email from pes_email where id_email = @p0 and id_pessoa = @p1",
            [idEmail, idPessoa],
            cancellationToken);

        return value is null ? null : ToCustomerInt(value, 0);
    }

    /// <summary>
    /// Matches the address trimmed and case-insensitively; when there are duplicates the lowest id
    /// wins.
    /// </summary>
    private async Task<long?> FindCustomerEmailByValueAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        string email,
        CancellationToken cancellationToken)
    {
        var value = await ScalarAsync(
            connection,
            transaction,
            "select id_email from pes_email where id_pessoa = @p0 and lower(trim(email)) = lower(trim(@p1)) order by id_email limit 1",
            [idPessoa, email],
            cancellationToken);

        return value is null ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Same ownership check as GetEmailCodeAsync, applied to phones.
    /// </summary>
    private async Task<int?> GetPhoneCodeAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idTelefone,
        long idPessoa,
        CancellationToken cancellationToken)
    {
        var value = await ScalarAsync(
            connection,
            transaction,
            "select cod_tel_pes from pes_telefone where id_tel_pes = @p0 and id_pessoa = @p1",
            [idTelefone, idPessoa],
            cancellationToken);

        return value is null ? null : ToCustomerInt(value, 0);
    }

    /// <summary>
    /// Non-digits are stripped only from the stored number, so the phone passed in matches only if
    /// it is already digits only. For example, a stored "(11) 9999-0000" matches "1199990000". Rows
    /// with flg_def = 'S' are preferred.
    /// </summary>
    private async Task<long?> FindCustomerPhoneByValueAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long idPessoa,
        string phone,
        CancellationToken cancellationToken)
    {
        var value = await ScalarAsync(
            connection,
            transaction,
            """
            select id_tel_pes
            from pes_telefone
            where id_pessoa = @p0
              and regexp_replace(coalesce(num_tel, ''), '\D', '', 'g') = @p1
            order by case when flg_def = 'S' then 0 else 1 end, id_tel_pes
            limit 1
            """,
            [idPessoa, phone],
            cancellationToken);

        return value is null ? null : Convert.ToInt64(value);
    }

    /// <summary>
    /// Each call opens a new connection, and the caller owns it and must dispose it.
    /// </summary>
    private async Task<NpgsqlConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new NpgsqlConnection(BuildCustomerConnectionString());
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Pooling lets repeated opens reuse physical connections. Timeout is 15 seconds for connecting
    /// and CommandTimeout is 120 seconds per command.
    /// </summary>
    private string BuildCustomerConnectionString()
    {
        return new NpgsqlConnectionStringBuilder
        {
            Host = _options.Gestores.Host,
            Port = _options.Gestores.Port,
            Database = _options.Gestores.Database,
            Username = _options.Gestores.Username,
            Password = _options.Gestores.Password,
            Pooling = true,
            Timeout = 15,
            CommandTimeout = 120
        }.ConnectionString;
    }

    private static NpgsqlCommand CreateCommand(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?>? parameters)
    {
        var command = new NpgsqlCommand(sql, connection, transaction);
        if (parameters is not null)
        {
            for (var index = 0; index < parameters.Count; index++)
                command.Parameters.AddWithValue($"p{index}", parameters[index] ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Returns the affected row count reported by ExecuteNonQueryAsync; the command is disposed on
    /// return.
    /// </summary>
    internal static async Task<int> ExecuteAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?>? parameters,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Both "no row" (null) and "row holding NULL" (DBNull) come back as null, so callers cannot
    /// tell them apart.
    /// </summary>
    internal static async Task<object?> ScalarAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?>? parameters,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? null : value;
    }

    internal static async Task<IReadOnlyList<Dictionary<string, object?>>> QueryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?> parameters,
        CancellationToken cancellationToken)
        => await GestoresDatabase.ExecuteAsync(connection, transaction, sql, parameters, cancellationToken);

    /// <summary>
    /// Reads city, UF and IBGE code by position from the first row; null when there is none.
    /// </summary>
    private static async Task<(string? Cidade, string? Uf, string? Ibge)?> QueryCustomerCityAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?> parameters,
        CancellationToken cancellationToken)
    {
        // Only the first row is read and the rest are ignored. Each non-null column is converted
        // with ToString and trimmed, so numeric columns also arrive as text.
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;

        return (
            reader.IsDBNull(0) ? null : reader.GetValue(0).ToString()?.Trim(),
            reader.IsDBNull(1) ? null : reader.GetValue(1).ToString()?.Trim(),
            reader.IsDBNull(2) ? null : reader.GetValue(2).ToString()?.Trim());
    }

    /// <summary>
    /// Parameters for an address update: endereco through padrao fill p0 to p11, and the row keys
    /// idPesEnd and idPessoa sit last at p12 and p13. When codPais is blank it defaults to "01058".
    /// ibge is not truncated and idTipoEnd is passed as read, a long when it came from a JSON
    /// number.
    /// </summary>
    private static IReadOnlyList<object?> BuildAddressParameters(
        Dictionary<string, object?> address,
        long idPessoa,
        long idPesEnd,
        bool isDefault)
    {
        return
        [
            TruncateCustomerText(ReadCustomerString(address, "endereco"), 100),
            ParseNullableInt(ReadCustomerString(address, "numero")),
            TruncateCustomerText(ReadCustomerString(address, "complemento"), 50),
            TruncateCustomerText(ReadCustomerString(address, "bairro"), 50),
            TruncateCustomerText(ReadCustomerString(address, "cidade"), 50),
            TruncateCustomerText(ReadCustomerString(address, "uf"), 2),
            FormatCustomerPostalCodeForGestores(ReadCustomerString(address, "cep")),
            ReadCustomerString(address, "ibge"),
            FirstNonBlankCustomerValue(
                ReadCustomerString(address, "codPais", "cod_pais"),
                "01058"),
            ReadCustomerValue(address, "idTipoEnd", "id_tipo_end"),
            TruncateCustomerText(ReadCustomerString(address, "pontoReferencia", "ponto_referencia"), 200),
            ToCustomerYesNo(isDefault),
            idPesEnd,
            idPessoa
        ];
    }

    /// <summary>
    /// Insert variant with 16 values: the keys idPesEnd, codPesEnd, branch and person fill p0 to
    /// p3, idTipoEnd is p4, the address fields run from p5 to p14, and padrao is p15. It applies
    /// the same truncation and country default as BuildAddressParameters.
    /// </summary>
    private static IReadOnlyList<object?> BuildInsertAddressParameters(
        Dictionary<string, object?> address,
        PersonReference person,
        long idPesEnd,
        int codPesEnd,
        bool isDefault)
    {
        return
        [
            idPesEnd,
            codPesEnd,
            person.CodFilial,
            person.IdPessoa,
            ReadCustomerValue(address, "idTipoEnd", "id_tipo_end"),
            TruncateCustomerText(ReadCustomerString(address, "endereco"), 100),
            ParseNullableInt(ReadCustomerString(address, "numero")),
            TruncateCustomerText(ReadCustomerString(address, "complemento"), 50),
            TruncateCustomerText(ReadCustomerString(address, "bairro"), 50),
            TruncateCustomerText(ReadCustomerString(address, "cidade"), 50),
            TruncateCustomerText(ReadCustomerString(address, "uf"), 2),
            FormatCustomerPostalCodeForGestores(ReadCustomerString(address, "cep")),
            ReadCustomerString(address, "ibge"),
            FirstNonBlankCustomerValue(
                ReadCustomerString(address, "codPais", "cod_pais"),
                "01058"),
            TruncateCustomerText(ReadCustomerString(address, "pontoReferencia", "ponto_referencia"), 200),
            ToCustomerYesNo(isDefault)
        ];
    }

    /// <summary>
    /// Success reflects the response flag; Records is empty whenever nothing usable was found.
    /// </summary>
    internal sealed record SyncUpBatch(bool Success, IReadOnlyList<Dictionary<string, object?>> Records);

    /// <summary>
    /// A null result or a success flag that is not true gives Success false. Any success gives
    /// Success true, even with no records, so callers tell "failed" apart from "nothing pending".
    /// data may be a raw JsonElement or an already built dictionary.
    /// </summary>
    internal static SyncUpBatch ParseSyncUpResult(Dictionary<string, object?>? result)
    {
        if (result is null || ReadCustomerBool(result, "success") != true)
            return new SyncUpBatch(false, Array.Empty<Dictionary<string, object?>>());

        var data = ReadCustomerValue(result, "data");
        if (data is JsonElement jsonData && jsonData.ValueKind == JsonValueKind.Object)
        {
            // A success whose data has no records array counts as a success with nothing to do.
            if (!jsonData.TryGetProperty("records", out var recordsElement) || recordsElement.ValueKind != JsonValueKind.Array)
                return new SyncUpBatch(true, Array.Empty<Dictionary<string, object?>>());

            var list = new List<Dictionary<string, object?>>();
            foreach (var item in recordsElement.EnumerateArray())
            {
                // Each array element is deserialized into its own dictionary whose values stay
                // JsonElement, which ReadCustomerValue unwraps on read. A JSON null element
                // deserializes to null and is skipped.
                var record = JsonSerializer.Deserialize<Dictionary<string, object?>>(item.GetRawText());
                if (record is not null)
                    list.Add(record);
            }

            return new SyncUpBatch(true, list);
        }

        // In the dictionary form, records must already be an enumerable of dictionaries; any other
        // shape falls through to an empty success.
        if (data is Dictionary<string, object?> dictionaryData &&
            ReadCustomerValue(dictionaryData, "records") is IEnumerable<Dictionary<string, object?>> records)
        {
            return new SyncUpBatch(true, records.ToList());
        }

        return new SyncUpBatch(true, Array.Empty<Dictionary<string, object?>>());
    }

    /// <summary>
    /// Returns 0 on failure, on a missing confirmed value, or when data has neither supported
    /// shape.
    /// </summary>
    internal static int ExtractCustomerConfirmed(Dictionary<string, object?>? result)
    {
        if (result is null || ReadCustomerBool(result, "success") != true)
            return 0;

        var data = ReadCustomerValue(result, "data");
        if (data is JsonElement jsonData &&
            jsonData.ValueKind == JsonValueKind.Object &&
            jsonData.TryGetProperty("confirmed", out var confirmedElement))
        {
            // ToCustomerInt unwraps the JsonElement; a non-integer or out-of-range confirmed value
            // becomes 0.
            return ToCustomerInt(confirmedElement, 0);
        }

        if (data is Dictionary<string, object?> dictionaryData)
            return ToCustomerInt(ReadCustomerValue(dictionaryData, "confirmed"), 0);

        return 0;
    }

    /// <summary>
    /// All aliases are tried by exact key before any case-insensitive pass. With keys ("idTipoEnd",
    /// "id_tipo_end") and a record holding "IDTIPOEND" and "id_tipo_end", the value of
    /// "id_tipo_end" is returned. A key that is present with a null value returns null at once,
    /// without trying later aliases.
    /// </summary>
    internal static object? ReadCustomerValue(Dictionary<string, object?> record, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (record.TryGetValue(key, out var value))
                return NormalizeJsonValue(value);
        }

        foreach (var key in keys)
        {
            // When nothing matches, FirstOrDefault returns a default pair whose Key is null, and
            // the emptiness check detects that. When several keys differ only by case, the first
            // one in enumeration order wins.
            var pair = record.FirstOrDefault(kvp => string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(pair.Key))
                return NormalizeJsonValue(pair.Value);
        }

        return null;
    }

    /// <summary>
    /// Unwraps JsonElement into CLR values: integral numbers become long, other numbers decimal,
    /// and strings, booleans and null map directly. Objects, arrays and numbers that fit neither
    /// long nor decimal stay JsonElement.
    /// </summary>
    private static object? NormalizeJsonValue(object? value)
    {
        if (value is not JsonElement element)
            return value;

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number when element.TryGetInt64(out var longValue) => longValue,
            JsonValueKind.Number when element.TryGetDecimal(out var decimalValue) => decimalValue,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            _ => element
        };
    }

    /// <summary>
    /// The result is trimmed, so a whitespace-only value comes back as an empty string, not null.
    /// </summary>
    internal static string? ReadCustomerString(Dictionary<string, object?> record, params string[] keys)
    {
        return ReadCustomerValue(record, keys)?.ToString()?.Trim();
    }

    /// <summary>
    /// Parses the text form with invariant culture. A decimal such as 12.5, or a long beyond int
    /// range, gives null instead of throwing.
    /// </summary>
    internal static int? ReadCustomerInt(Dictionary<string, object?> record, params string[] keys)
    {
        var value = ReadCustomerValue(record, keys);
        return value is null || !int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? null
            : parsed;
    }

    internal static long? ReadCustomerLong(Dictionary<string, object?> record, params string[] keys)
    {
        var value = ReadCustomerValue(record, keys);
        return value is null || !long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? null
            : parsed;
    }

    /// <summary>
    /// Returns true for "S" or "TRUE" in any case or for "1", and false for any other non-blank
    /// text. A JSON number 1 is unwrapped to long 1, whose text "1" gives true. Blank or missing
    /// values give null.
    /// </summary>
    private static bool? ReadCustomerBool(Dictionary<string, object?> record, params string[] keys)
    {
        var value = ReadCustomerValue(record, keys);
        if (value is null)
            return null;

        if (value is bool boolValue)
            return boolValue;

        var text = value.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return text.Equals("S", StringComparison.OrdinalIgnoreCase) ||
               text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
               text == "1";
    }

    /// <summary>
    /// For example, a JsonElement 7 gives 7, the text "abc" gives the fallback, and 3000000000
    /// exceeds int and also gives the fallback.
    /// </summary>
    internal static int ToCustomerInt(object? value, int fallback = 0)
    {
        value = NormalizeJsonValue(value);
        return int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Joins the decimal digits of both numbers: branch 12 with code 345 gives 12345. long.Parse
    /// throws when the joined text is not a valid long, for example on overflow.
    /// </summary>
    internal static long ComposeGestoresId(int codFilial, int code)
    {
        return long.Parse($"{codFilial}{code}", CultureInfo.InvariantCulture);
    }

    private static string CustomerOnlyDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Eight digits are formatted as 12345-678. Any other count is kept as bare digits cut to 9
    /// characters, and no digits at all gives null.
    /// </summary>
    private static string? FormatCustomerPostalCodeForGestores(string? value)
    {
        var digits = CustomerOnlyDigits(value);
        return digits.Length == 8
            ? $"{digits[..5]}-{digits[5..]}"
            : TruncateCustomerText(digits, 9);
    }

    /// <summary>
    /// Blank input becomes null, so empty fields are written as SQL NULL; for example "  abc  "
    /// with limit 2 gives "ab".
    /// </summary>
    private static string? TruncateCustomerText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// Tries the user and seller aliases in order, then falls back to a fixed name, and caps the
    /// result at 20 characters.
    /// </summary>
    private static string ResolveCustomerAuditUser(Dictionary<string, object?> record)
    {
        return TruncateCustomerText(
            FirstNonBlankCustomerValue(
                ReadCustomerString(record, "nomeUsuario", "nome_usuario"),
                ReadCustomerString(record, "nomeVendedor", "nome_vendedor"),
                ReadCustomerString(record, "usuario", "userName", "user_name"),
                ReadCustomerString(record, "login"),
                "GARROBEXENGINE"),
            20) ?? "GARROBEXENGINE";
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonBlankCustomerValue(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// NumberStyles.Integer accepts a leading sign and surrounding whitespace; null or "12A" gives
    /// null.
    /// </summary>
    private static int? ParseNullableInt(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static string ToCustomerYesNo(bool value) => value ? "S" : "N";

    /// <summary>
    /// Substring test, so "Simples Nacional" and "simples" both return true.
    /// </summary>
    private static bool IsSimplesNacional(string? regime)
    {
        return !string.IsNullOrWhiteSpace(regime) &&
               regime.Contains("SIMPLES", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only endereco, cidade and uf are required; numero, bairro and cep may be blank.
    /// </summary>
    private static bool HasMinimumAddressForGestores(Dictionary<string, object?> record)
    {
        return !string.IsNullOrWhiteSpace(ReadCustomerString(record, "endereco")) &&
               !string.IsNullOrWhiteSpace(ReadCustomerString(record, "cidade")) &&
               !string.IsNullOrWhiteSpace(ReadCustomerString(record, "uf"));
    }

    /// <summary>
    /// Lists the missing fields joined by commas, for example "cidade, uf"; the generic text
    /// appears only when all three are present.
    /// </summary>
    private static string DescribeMissingAddressFields(Dictionary<string, object?> record)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(ReadCustomerString(record, "endereco")))
            missing.Add("endereco");
        if (string.IsNullOrWhiteSpace(ReadCustomerString(record, "cidade")))
            missing.Add("cidade");
        if (string.IsNullOrWhiteSpace(ReadCustomerString(record, "uf")))
            missing.Add("uf");

        return missing.Count == 0 ? "campos obrigatorios" : string.Join(", ", missing);
    }

    /// <summary>
    /// True only when all eight listed fields are blank; codPais, idTipoEnd and pontoReferencia are
    /// not checked.
    /// </summary>
    private static bool IsAddressEmpty(Dictionary<string, object?> record)
    {
        return string.IsNullOrWhiteSpace(ReadCustomerString(record, "endereco")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "numero")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "complemento")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "bairro")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "cidade")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "uf")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "cep")) &&
               string.IsNullOrWhiteSpace(ReadCustomerString(record, "ibge"));
    }

    /// <summary>
    /// Every exception from RollbackAsync is swallowed, so this method never throws by itself.
    /// </summary>
    internal static async Task RollbackQuietlyAsync(NpgsqlTransaction transaction)
    {
        try
        {
            await transaction.RollbackAsync();
        }
        catch
        {
            // Preserve the original error from the main sync flow.
        }
    }

    /// <summary>
    /// Order sync is delegated entirely to the separate orders component.
    /// </summary>
    public Task<int> SyncPedidosAsync(string tenantCnpj, CancellationToken cancellationToken)
    {
        return _ordersSync.SyncPedidosAsync(tenantCnpj, cancellationToken);
    }

    /// <summary>
    /// Repeats pull, apply and confirm rounds until a partial batch, a zero result, an error or the
    /// round cap ends the cycle. Errors are logged and the running total is returned instead of
    /// being thrown. For example, with batch size 100 and pending batches of 100, 100 and 37, it
    /// stops after three rounds when the cap allows.
    /// </summary>
    public async Task<int> SyncProdutosPrecosAsync(string tenantCnpj, CancellationToken cancellationToken)
    {
        var totalConfirmed = 0;
        var round = 0;
        var batchSize = SyncUpBatchSize(_options);
        var maxRounds = SyncUpMaxRoundsPerCycle(_options);

        while (round < maxRounds)
        {
            round++;

            var pending = await _remoteEngine.SyncUpAsync(ProdutosPrecosTable, batchSize, tenantCnpj, cancellationToken);
            if (!IsSuccess(pending))
            {
                _logger.LogError("{Table}: RemoteEngine retornou erro ao buscar pendencias: {Error}", ProdutosPrecosTable, GetString(pending, "error"));
                return totalConfirmed;
            }

            var records = GetRecords(pending);
            _logger.LogInformation(
                "{Table}: {Records} preco(s) pendente(s) recebidos no round {Round}.",
                ProdutosPrecosTable,
                records.Count,
                round);

            if (records.Count == 0)
                return totalConfirmed;

            // Only the records returned here are sent for confirmation; the rest are not confirmed
            // in this round.
            var confirmedRecords = await ApplyProdutosPrecosAsync(records, cancellationToken);
            // Stops when nothing was applied, so the same failing batch is not fetched and retried
            // over and over.
            if (confirmedRecords.Count == 0)
            {
                _logger.LogWarning(
                    "{Table}: nenhum preco foi aplicado com sucesso no lote; interrompendo para evitar loop.",
                    ProdutosPrecosTable);
                return totalConfirmed;
            }

            var confirm = await _remoteEngine.ConfirmAsync(
                ProdutosPrecosTable,
                confirmedRecords,
                tenantCnpj,
                cancellationToken);

            if (!IsSuccess(confirm))
            {
                _logger.LogError("{Table}: RemoteEngine retornou erro na confirmacao: {Error}", ProdutosPrecosTable, GetString(confirm, "error"));
                return totalConfirmed;
            }

            var confirmed = GetNestedInt(confirm, "data", "confirmed", confirmedRecords.Count);
            totalConfirmed += confirmed;
            _logger.LogInformation("{Table}: {Confirmed} preco(s) confirmado(s).", ProdutosPrecosTable, confirmed);
            // A zero confirmation also stops the loop, because otherwise the same records could be
            // fetched again without end.
            if (confirmed == 0)
            {
                _logger.LogWarning("{Table}: confirmacao retornou zero; interrompendo para evitar loop.", ProdutosPrecosTable);
                return totalConfirmed;
            }

            // Mesma logica do clientes: lote completo pode ter mais pendencias,
            // entao continua drenando ate esvaziar ou bater o teto configurado.
            if (records.Count < batchSize)
                return totalConfirmed;
        }

        // Reached only when every round received a full batch and confirmed at least one record.
        _logger.LogInformation(
            "{Table}: limite de {Rounds} round(s) ascendente(s) atingido neste ciclo; continuara no proximo ciclo.",
            ProdutosPrecosTable,
            maxRounds);

        return totalConfirmed;
    }
}
