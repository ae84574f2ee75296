/*
 * Applies incoming price records to the PostgreSQL table est_produto_preco and reports which ones
 * took effect, with static helpers that read loosely typed records. ApplyProdutosPrecosAsync
 * validates each record and calls ApplyProdutoPrecoAsync, which uses its own connection and
 * transaction. Inside that transaction it takes a per-filial advisory lock, row-locks any existing
 * price, then updates it or inserts a new row. It reads the price back and commits. Records that
 * fail validation or throw are logged and left out of the returned list. GetRecords and
 * ReadRecords pull a data.records array out of a response into case-insensitive dictionaries, and
 * the TryRead helpers accept both camelCase and snake_case keys.
 */
using Npgsql;
using NpgsqlTypes;
using TalneLor.Runtime;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    private sealed record AppHubInventoryProductInfo(int LocalId);
    private sealed record AppHubProductLookupResult(
        int IdProdutoGestores,
        string CodProduto,
        string? Barcode,
        string Description,
        string? DescriptionPdv,
        string Unit,
        string Inativo,
        string Sit,
        string ExibirForcaVenda,
        decimal CurrentStock);
    /// <summary>
    /// Pairs the price read back inside the transaction with the price that was stored before the
    /// write, which is 0 for a newly inserted row.
    /// </summary>
    private sealed record AppliedProdutoPreco(decimal PrecoVendaConfirmado, decimal PrecoVendaAnterior);

    /// <summary>
    /// Returns one confirmation per applied record, in input order. A bad or failing record never
    /// stops the rest of the batch. A cancellation raised inside the apply call is caught and
    /// logged like any other exception, and it surfaces at the next iteration's cancellation check.
    /// </summary>
    public async Task<IReadOnlyList<Dictionary<string, object?>>> ApplyProdutosPrecosAsync(
        IReadOnlyList<Dictionary<string, object?>> records,
        CancellationToken cancellationToken)
    {
        var confirmedRecords = new List<Dictionary<string, object?>>();
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each field is looked up by its camelCase name and then by its snake_case name. For
            // example, {"id_produto_gestores":"12","codFilial":3,"precoVenda":9.9} passes, while a
            // codFilial of 0 or below is rejected.
            if (!TryReadInt(record, "idProdutoGestores", "id_produto_gestores", out var idProdutoGestores)
                || !TryReadInt(record, "codFilial", "cod_filial", out var codFilial)
                || !TryReadDecimal(record, "precoVenda", "preco_venda", out var precoVenda)
                || idProdutoGestores <= 0
                || codFilial <= 0)
            {
                _logger.LogWarning("{Table}: registro de preco invalido ignorado.", ProdutosPrecosTable);
                continue;
            }

            try
            {
                var applied = await ApplyProdutoPrecoAsync(idProdutoGestores, codFilial, precoVenda, cancellationToken);
                // The record's own "id" is echoed back, unwrapped from JsonElement to a plain
                // scalar. It is null when the record has no id.
                confirmedRecords.Add(new Dictionary<string, object?>
                {
                    ["id"] = GetValue(record, "id"),
                    ["status"] = "synced",
                    ["precoVendaConfirmado"] = applied.PrecoVendaConfirmado,
                    ["precoVendaAnterior"] = applied.PrecoVendaAnterior
                });
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "{Table}: falha ao aplicar preco produto={IdProdutoGestores}, filial={CodFilial}.",
                    ProdutosPrecosTable,
                    idProdutoGestores,
                    codFilial);
            }
        }

        return confirmedRecords;
    }

    /// <summary>
    /// Upserts one product price for one filial inside a single transaction. Any exception rolls
    /// the transaction back and is rethrown to the batch loop.
    /// </summary>
    private async Task<AppliedProdutoPreco> ApplyProdutoPrecoAsync(
        int idProdutoGestores,
        int codFilial,
        decimal precoVenda,
        CancellationToken cancellationToken)
    {
        // A fresh connection is opened per record. Pooling is enabled in the connection string, so
        // physical connections can be reused.
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString(_options.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The transaction-scoped advisory lock, keyed on the hashed text
            // "est_produto_preco:<filial>", serializes every price write for the same filial. It
            // is released at commit or rollback. The lock is needed because FOR UPDATE cannot lock
            // a row that does not exist yet, and the max+1 code in GetNextCodProdutoPrecoAsync
            // would otherwise race.
            await using (var lockCommand = new NpgsqlCommand(
                "select pg_advisory_xact_lock(hashtext(@p0))",
                connection,
                transaction))
            {
                lockCommand.Parameters.AddWithValue("p0", $"est_produto_preco:{codFilial}");
                await lockCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // A row whose id_pr_preco is NULL leaves this null, so it takes the insert path just
            // like a missing row.
            int? idPrPreco = null;
            decimal precoAnterior;
            // FOR UPDATE keeps the existing row locked until the transaction ends, so the previous
            // price read here cannot change before the update.
            await using (var lockCommand = new NpgsqlCommand(
                """
select id_pr_preco, preco_venda
from est_produto_preco
where id_produto = @p0 and cod_filial = @p1
for update
""",
                connection,
                transaction))
            {
                lockCommand.Parameters.AddWithValue("p0", idProdutoGestores);
                lockCommand.Parameters.AddWithValue("p1", codFilial);
                await using var reader = await lockCommand.ExecuteReaderAsync(cancellationToken);
                if (await reader.ReadAsync(cancellationToken))
                {
                    idPrPreco = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                    // A NULL stored price is reported and saved as a previous price of 0.
                    precoAnterior = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                }
                else
                {
                    precoAnterior = 0m;
                }
            }

            // The update matches on product and filial, not on id_pr_preco. For example, a stored
            // 10.50 with an incoming 12.00 sets preco_venda to 12.00 and preco_venda_anterior to
            // 10.50.
            if (idPrPreco.HasValue)
            {
                await using var updateCommand = new NpgsqlCommand(
                    """
update est_produto_preco
set preco_venda = @p0,
    data_al_venda = current_date,
    preco_venda_anterior = @p1
where id_produto = @p2 and cod_filial = @p3
""",
                    connection,
                    transaction);
                updateCommand.Parameters.AddWithValue("p0", precoVenda);
                updateCommand.Parameters.AddWithValue("p1", precoAnterior);
                updateCommand.Parameters.AddWithValue("p2", idProdutoGestores);
                updateCommand.Parameters.AddWithValue("p3", codFilial);
                await updateCommand.ExecuteNonQueryAsync(cancellationToken);
            }
            else
            {
                // The next code is computed while the advisory lock is held, so two concurrent
                // inserts for the same filial cannot receive the same value.
                var codPrPreco = await GetNextCodProdutoPrecoAsync(connection, transaction, codFilial, cancellationToken);
                // The literal 0.0 for preco_venda_anterior matches the precoAnterior of 0 that is
                // returned for a new row.
                await using var insertCommand = new NpgsqlCommand(
                    """
insert into est_produto_preco (
    cod_pr_preco,
    id_produto,
    cod_filial,
    preco_venda,
    preco_venda_anterior,
    data_al_venda
) values (
    @p0,
    @p1,
    @p2,
    @p3,
    0.0,
    current_date
)
""",
                    connection,
                    transaction);
                insertCommand.Parameters.AddWithValue("p0", codPrPreco);
                insertCommand.Parameters.AddWithValue("p1", idProdutoGestores);
                insertCommand.Parameters.AddWithValue("p2", codFilial);
                insertCommand.Parameters.AddWithValue("p3", precoVenda);
                await insertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Reading inside the same transaction sees this transaction's own write. The requested
            // price serves as the fallback if no value comes back.
            var precoConfirmado = await GetPrecoVendaConfirmadoAsync(
                connection,
                transaction,
                idProdutoGestores,
                codFilial,
                precoVenda,
                cancellationToken);

            // The commit happens before returning, so a confirmation is only produced for a
            // durable write.
            await transaction.CommitAsync(cancellationToken);
            return new AppliedProdutoPreco(precoConfirmado, precoAnterior);
        }
        catch
        {
            // The rollback ignores the caller's token so that a cancelled request still releases
            // the row lock and the advisory lock.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Returns the highest cod_pr_preco of the filial plus one, or 1 when the filial has no rows.
    /// For example, existing codes 1, 2 and 7 give 8. Codes are per filial, not global.
    /// </summary>
    private async Task<int> GetNextCodProdutoPrecoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int codFilial,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
select coalesce(max(cod_pr_preco), 0) + 1
from est_produto_preco
where cod_filial = @p0
""",
            connection,
            transaction);
        command.Parameters.AddWithValue("p0", codFilial);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Takes the first matching row only, and returns the fallback when no row exists or its price
    /// is NULL.
    /// </summary>
    private async Task<decimal> GetPrecoVendaConfirmadoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int idProdutoGestores,
        int codFilial,
        decimal fallback,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
select preco_venda
from est_produto_preco
where id_produto = @p0 and cod_filial = @p1
limit 1
""",
            connection,
            transaction);
        command.Parameters.AddWithValue("p0", idProdutoGestores);
        command.Parameters.AddWithValue("p1", codFilial);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? fallback : Convert.ToDecimal(value);
    }

    /// <summary>
    /// Timeout is the connect timeout and CommandTimeout is the per-command limit, both in seconds
    /// as Npgsql defines them.
    /// </summary>
    internal static string BuildGestoresConnectionString(GestoresOptions settings)
    {
        return new NpgsqlConnectionStringBuilder
        {
            Host = settings.Host,
            Port = settings.Port,
            Database = settings.Database,
            Username = settings.Username,
            Password = settings.Password,
            Pooling = true,
            Timeout = 15,
            CommandTimeout = 120
        }.ConnectionString;
    }

    /// <summary>
    /// Accepts result["data"] either as a JSON object or as a dictionary, and reads its "records"
    /// entry. Any other shape yields an empty list, never null.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> GetRecords(Dictionary<string, object?>? result)
    {
        if (result is null || !TryGetValue(result, "data", out var data))
        {
            return Array.Empty<Dictionary<string, object?>>();
        }

        if (data is JsonElement dataElement
            && dataElement.ValueKind == JsonValueKind.Object
            && dataElement.TryGetProperty("records", out var recordsElement))
        {
            return ReadRecords(recordsElement);
        }

        if (data is Dictionary<string, object?> dataDictionary
            && TryGetValue(dataDictionary, "records", out var recordsValue))
        {
            return ReadRecords(recordsValue);
        }

        return Array.Empty<Dictionary<string, object?>>();
    }

    private static IReadOnlyList<Dictionary<string, object?>> ReadRecords(object? value)
    {
        if (value is JsonElement element)
        {
            return ReadRecords(element);
        }

        if (value is IEnumerable<Dictionary<string, object?>> records)
        {
            return records.ToList();
        }

        return Array.Empty<Dictionary<string, object?>>();
    }

    /// <summary>
    /// Non-object array items are skipped. Each property value is cloned so it remains readable
    /// after the source JsonDocument is disposed. Keys are compared case-insensitively.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> ReadRecords(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<Dictionary<string, object?>>();
        }

        var records = new List<Dictionary<string, object?>>();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var record = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in item.EnumerateObject())
            {
                record[property.Name] = property.Value.Clone();
            }

            records.Add(record);
        }

        return records;
    }

    /// <summary>
    /// Reads result[containerKey][valueKey] as an int. For example, {"meta":{"page":"3"}} with a
    /// dictionary container gives 3, while a missing key or an unparsable value gives the fallback.
    /// </summary>
    private static int GetNestedInt(Dictionary<string, object?>? result, string containerKey, string valueKey, int fallback)
    {
        if (result is null || !TryGetValue(result, containerKey, out var container))
        {
            return fallback;
        }

        // JsonElement.TryGetProperty matches the name case-sensitively, whereas the dictionary
        // branch below matches case-insensitively through TryGetValue.
        if (container is JsonElement element
            && element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(valueKey, out var property)
            && property.TryGetInt32(out var value))
        {
            return value;
        }

        if (container is Dictionary<string, object?> dictionary
            && TryGetValue(dictionary, valueKey, out var dictionaryValue)
            && TryReadInt(dictionaryValue, out var dictionaryInt))
        {
            return dictionaryInt;
        }

        return fallback;
    }

    private static string? GetString(Dictionary<string, object?>? record, string key)
    {
        return record is not null && TryGetValue(record, key, out var value) ? ReadString(value) : null;
    }

    private static object? GetValue(Dictionary<string, object?> record, string key)
    {
        return TryGetValue(record, key, out var value) ? ReadScalar(value) : null;
    }

    /// <summary>
    /// The snake_case key is tried only when the camelCase key is absent. With
    /// {"codFilial":"x","cod_filial":3}, the camelCase value is found, fails to parse, and the
    /// result is false.
    /// </summary>
    private static bool TryReadInt(Dictionary<string, object?> record, string camelKey, string snakeKey, out int value)
    {
        value = 0;
        if (!TryGetValue(record, camelKey, out var raw) && !TryGetValue(record, snakeKey, out raw))
        {
            return false;
        }

        return TryReadInt(raw, out value);
    }

    /// <summary>
    /// A long outside the int range falls to the default branch, where parsing its text also fails.
    /// A decimal goes through Convert.ToInt32, which rounds half to even, so 2.5 gives 2. A
    /// fractional JSON number fails TryGetInt32, and its raw text "2.5" then fails int.TryParse.
    /// </summary>
    private static bool TryReadInt(object? raw, out int value)
    {
        switch (raw)
        {
            case int i:
                return Assign(out value, i);
            case long l when l is >= int.MinValue and <= int.MaxValue:
                return Assign(out value, (int)l);
            case decimal d:
                return Assign(out value, Convert.ToInt32(d));
            case JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number):
                return Assign(out value, number);
            case JsonElement element when element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed):
                return Assign(out value, parsed);
            default:
                return int.TryParse(raw?.ToString(), out value);
        }
    }

    /// <summary>
    /// Quoted JSON numbers are parsed with the invariant culture, so "1,234.50" becomes 1234.50.
    /// The default branch parses raw?.ToString() with the current culture.
    /// </summary>
    private static bool TryReadDecimal(Dictionary<string, object?> record, string camelKey, string snakeKey, out decimal value)
    {
        value = 0m;
        if (!TryGetValue(record, camelKey, out var raw) && !TryGetValue(record, snakeKey, out raw))
        {
            return false;
        }

        switch (raw)
        {
            case decimal d:
                return Assign(out value, d);
            case double d:
                return Assign(out value, Convert.ToDecimal(d));
            case int i:
                return Assign(out value, i);
            case long l:
                return Assign(out value, l);
            case JsonElement element when element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var number):
                return Assign(out value, number);
            case JsonElement element when element.ValueKind == JsonValueKind.String && decimal.TryParse(element.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed):
                return Assign(out value, parsed);
            default:
                return decimal.TryParse(raw?.ToString(), out value);
        }
    }

    /// <summary>
    /// Tries an exact lookup first using the dictionary's own comparer, then falls back to a linear
    /// case-insensitive scan. When several keys differ only by case, the first one in enumeration
    /// order wins.
    /// </summary>
    private static bool TryGetValue(Dictionary<string, object?> record, string key, out object? value)
    {
        if (record.TryGetValue(key, out value))
        {
            return true;
        }

        foreach (var item in record)
        {
            if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    private static object? ReadScalar(object? value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }

        return ReadJsonScalar(element);
    }

    /// <summary>
    /// Integral numbers come back as long and other numbers as decimal. Objects, arrays, and
    /// numbers too large for decimal come back as their raw JSON text.
    /// </summary>
    private static object? ReadJsonScalar(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number when element.TryGetInt64(out var integer) => integer,
            JsonValueKind.Number when element.TryGetDecimal(out var number) => number,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// A JSON string yields its value. Any other JSON kind yields its raw text, so the number 42
    /// gives "42" and a JSON null gives the text "null" rather than null.
    /// </summary>
    private static string? ReadString(object? value)
    {
        if (value is null)
        {
            return null;
        }
        if (value is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }

        return value.ToString();
    }

    /// <summary>
    /// Lets a switch arm set the out parameter and return true in a single expression.
    /// </summary>
    private static bool Assign<T>(out T target, T value)
    {
        target = value;
        return true;
    }
}
