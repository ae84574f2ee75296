/*
 * Confirms three kinds of client-sent changes, each arriving as a JSON string in
 * address["ClientBody"]: a product list price, an inventory count adjustment, and a person
 * guarantee value. Each entry method parses and checks the body, then opens its own Npgsql
 * connection and transaction. It calls helpers that read and write tb_produtos, tb_avulsa,
 * tb_geral, tb_sys_sync or tb_syncup_confirmacao, then commits on success or rolls back and
 * returns an Error result. Results are plain dictionaries with a "success" flag and echoed
 * identifiers. Inventory adjustments are guarded against repeats through tb_syncup_confirmacao,
 * and their tb_avulsa numbers are read from and written back to the counters in tb_geral inside
 * the same transaction.
 */
using System.Globalization;
using System.Text.Json;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Operation row matched by description in tb_operacao; Id becomes the operacao column of each
    /// tb_avulsa insert and must be positive for any back-office rows to be written.
    /// </summary>
    private sealed record AppHubInventoryOperationInfo(int Id, string Description);
    private sealed record GestoresSequence(long Code, long Id);
    /// <summary>
    /// One computed line of an inventory adjustment. Here MovementId and AvulsaId are always passed
    /// as null, MovementType is "E" for a zero or positive movement and "S" for a negative one, and
    /// MovementQuantity equals ConfirmedQuantity minus PreviousQuantity.
    /// </summary>
    private sealed record AppliedAppHubInventoryAdjustment(
        long? MovementId,
        long? AvulsaId,
        int? OperationId,
        string MovementType,
        decimal MovementQuantity,
        decimal PreviousQuantity,
        decimal ConfirmedQuantity);

    /// <summary>
    /// Applies a client-confirmed sale price to one product in tb_produtos. The body must be an
    /// object with mobileGuid, a positive idProdutoGestores, status "sent" and
    /// precoVendaConfirmado; precoVendaAnterior is optional and, when given, must match the stored
    /// price or nothing is written.
    /// </summary>
    private async Task<Dictionary<string, object?>> ConfirmProductListPriceAsync(
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        // A missing key, a non-string value and a blank string all end here, before any parsing or
        // database work.
        if (!address.TryGetValue("ClientBody", out var bodyRaw) || bodyRaw is not string body || string.IsNullOrWhiteSpace(body))
            return Error("missing address.ClientBody");

        // Declared outside the try so the parsed document can be used after the catch; a parse
        // failure returns the exception message instead of throwing.
        JsonDocument bodyDocument;
        try
        {
            bodyDocument = JsonDocument.Parse(body);
        }
        catch (Exception jsonError)
        {
            return Error("malformed product list price confirmation body", jsonError.Message);
        }

        // JsonDocument rents pooled buffers, so it is disposed when the method returns, whichever
        // path it takes.
        using var payload = bodyDocument;

        // An array or scalar root would make every property lookup below fail, so it is rejected
        // up front.
        if (payload.RootElement.ValueKind != JsonValueKind.Object)
            return Error("product list price confirmation body must be an object");

        // An empty normalized token counts as absent; the guid is then echoed in every later error
        // and in the success result so the client can match the reply.
        var mobileGuid = NormalizeTraceToken(TryGetString(payload.RootElement, "mobileGuid"), "");
        if (mobileGuid is "")
            return Error("missing mobileGuid for price confirmation");

        // Accepts a JSON number or a numeric string; zero and negative ids are rejected.
        if (!TryGetRequiredInt32(payload.RootElement, "idProdutoGestores", out var idProdutoGestores)
            || idProdutoGestores <= 0)
        {
            return Error("invalid idProdutoGestores for price confirmation", mobileGuid);
        }

        // Only a status equal to "sent" ignoring case is processed, so "SENT" passes while
        // "pending" or a missing status is refused.
        var status = TryGetString(payload.RootElement, "status");
        if (!string.Equals(status, "sent", StringComparison.OrdinalIgnoreCase))
            return Error("price confirmation is not marked as sent", mobileGuid);

        // Both prices are rounded to two places before use, so a confirmed 19.995 becomes 20.00,
        // and that is what gets compared and stored.
        var precoVendaConfirmado = NormalizePrice(TryGetNullableDecimal(payload.RootElement, "precoVendaConfirmado"));
        if (precoVendaConfirmado is null)
            return Error("missing precoVendaConfirmado", mobileGuid);

        // Stays null when absent, which turns off the stale-price check in
        // ApplyConfirmedListPriceAsync.
        var precoVendaAnterior = NormalizePrice(TryGetNullableDecimal(payload.RootElement, "precoVendaAnterior"));
        // sourceTicket is not stored; it is only echoed back, defaulting to the mobileGuid.
        var sourceTicket = TryGetString(payload.RootElement, "sourceTicket") ?? mobileGuid;

        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // The locking read and the update inside ApplyConfirmedListPriceAsync share this
        // transaction, so the product row stays locked between the check and the write.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var appliedPrice = await ApplyConfirmedListPriceAsync(
            connection,
            transaction,
            idProdutoGestores,
            precoVendaConfirmado.Value,
            precoVendaAnterior,
            cancellationToken);

        // Rolling back releases the row lock; the helper's message is returned, or a generic one
        // if it gave none.
        if (!appliedPrice.Success)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Error(appliedPrice.ErrorMessage ?? "failed to confirm list price", mobileGuid);
        }

        await transaction.CommitAsync(cancellationToken);

        // Prices come from the helper, not the request, so when no change was needed both values
        // are the stored price.
        return new Dictionary<string, object?>
        {
            ["success"] = true,
            ["mobileGuid"] = mobileGuid,
            ["idProdutoGestores"] = idProdutoGestores,
            ["precoVendaConfirmado"] = appliedPrice.Price!.PrecoVendaConfirmado,
            ["precoVendaAnterior"] = appliedPrice.Price!.PrecoVendaAnterior,
            ["sourceTicket"] = sourceTicket
        };
    }

    /// <summary>
    /// Turns a client stock count into stock movements. The body needs documentDate,
    /// sourceDocumentUid, operationDescription and a lines array whose every element has
    /// idProdutoGestores and confirmedQuantity. localAdjustmentId must be non-blank after trimming,
    /// and a repeat call with the same id returns success with alreadyConfirmed true without
    /// writing anything.
    /// </summary>
    private async Task<Dictionary<string, object?>> ConfirmInventoryAdjustmentAsync(
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        if (!address.TryGetValue("ClientBody", out var bodyRaw) || bodyRaw is not string body || string.IsNullOrWhiteSpace(body))
            return Error("missing address.ClientBody");

        JsonDocument bodyDocument;
        try
        {
            bodyDocument = JsonDocument.Parse(body);
        }
        catch (Exception jsonError)
        {
            return Error("malformed inventory adjustment confirmation body", jsonError.Message);
        }

        using var payload = bodyDocument;

        if (payload.RootElement.ValueKind != JsonValueKind.Object)
            return Error("inventory adjustment confirmation body must be an object");

        // A missing id becomes "" here, which passes the parse checks but is refused later by
        // HasConfirmedLocalAdjustmentAsync, inside the transaction.
        var localAdjustmentId = TryGetString(payload.RootElement, "localAdjustmentId") ?? "";
        // adjustmentMode is only echoed back; nothing in this flow branches on it.
        var adjustmentMode = TryGetString(payload.RootElement, "adjustmentMode");

        // Must yield a date, which becomes the midnight timestamp on each tb_avulsa row.
        var documentDate = NormalizeBusinessDate(TryGetString(payload.RootElement, "documentDate"));
        if (documentDate is null)
            return Error("missing documentDate for inventory adjustment", localAdjustmentId);

        var sourceTicket = TryGetString(payload.RootElement, "sourceTicket") ?? localAdjustmentId;
        // localAdjustmentId is passed alongside the raw value; an empty result is refused.
        var sourceDocumentUid = NormalizeTraceToken(TryGetString(payload.RootElement, "sourceDocumentUid"), localAdjustmentId);
        if (sourceDocumentUid is "")
            return Error("missing sourceDocumentUid for inventory adjustment", localAdjustmentId);

        // Trimmed here and again in ResolveInventoryOperationInfoAsync; it must match a
        // tb_operacao description exactly.
        var operationDescription = (TryGetString(payload.RootElement, "operationDescription") ?? "").Trim();
        if (operationDescription is "")
            return Error("missing operationDescription for inventory adjustment", localAdjustmentId);

        // A present but non-array "lines" value is rejected like a missing one. An empty array
        // passes and yields a confirmation with zero lines.
        var linesElement = TryGetProperty(payload.RootElement, "lines");
        if (linesElement is not { ValueKind: JsonValueKind.Array })
            return Error("missing lines for inventory adjustment", localAdjustmentId);

        var payloadLines = new List<Dictionary<string, object?>>();

        // Every line is checked before the database is opened, so one bad line rejects the whole
        // request, with that line's mobileGuid in the error.
        foreach (var line in linesElement.Value.EnumerateArray())
        {
            var mobileGuid = TryGetString(line, "mobileGuid") ?? "";

            // Unlike the price flow, zero or negative ids pass here and are refused later by
            // TryResolveProductByGestoresIdAsync.
            if (!TryGetRequiredInt32(line, "idProdutoGestores", out var idProdutoGestores))
                return Error("missing idProdutoGestores for inventory adjustment line", mobileGuid);

            // Negative values pass; the quantity is the counted stock, not a delta.
            var confirmedQuantity = TryGetNullableDecimal(line, "confirmedQuantity");
            if (confirmedQuantity is null)
                return Error("missing confirmedQuantity for inventory adjustment line", mobileGuid);

            // ApplyInventoryAdjustmentAsync reads these keys back with casts to int and decimal,
            // so their names and value types must stay in step with that method.
            payloadLines.Add(new Dictionary<string, object?>
            {
                ["MobileGuid"] = mobileGuid,
                ["IdProdutoGestores"] = idProdutoGestores,
                ["ConfirmedQuantity"] = confirmedQuantity.Value
            });
        }

        // The trimmed id is used for the duplicate check and stored in tb_syncup_confirmacao,
        // while the untrimmed one is echoed to the client.
        var normalizedAdjustmentId = localAdjustmentId.Trim();

        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The check reads inside the transaction that later inserts the confirmation record, so an
        // earlier committed confirmation of the same id is found here.
        var duplicateCheck = await HasConfirmedLocalAdjustmentAsync(
            connection,
            transaction,
            normalizedAdjustmentId,
            cancellationToken);

        if (!duplicateCheck.Success)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Error(duplicateCheck.ErrorMessage ?? "failed to check local adjustment", localAdjustmentId);
        }

        // Nothing was written, so the rollback only ends the transaction; reporting success lets a
        // client resend the same adjustment without creating duplicate movements.
        if (duplicateCheck.AlreadyConfirmed)
        {
            await transaction.RollbackAsync(cancellationToken);
            return new Dictionary<string, object?>
            {
                ["success"] = true,
                ["localAdjustmentId"] = localAdjustmentId,
                ["adjustmentMode"] = adjustmentMode,
                ["sourceTicket"] = sourceTicket,
                ["alreadyConfirmed"] = true,
                ["lineCount"] = 0
            };
        }

        // On any failure inside, the rollback below discards every tb_avulsa row, counter update
        // and record already written.
        var appliedAdjustment = await ApplyInventoryAdjustmentAsync(
            connection,
            transaction,
            normalizedAdjustmentId,
            documentDate.Value,
            sourceTicket,
            sourceDocumentUid,
            operationDescription,
            payloadLines,
            cancellationToken);

        if (!appliedAdjustment.Success)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Error(appliedAdjustment.ErrorMessage ?? "failed to apply inventory adjustment", localAdjustmentId);
        }

        await transaction.CommitAsync(cancellationToken);

        // valorTotal is the sum of the signed movement quantities per line, so counts of 7 against
        // stock 10 and 5 against stock 2 give -3 + 3 = 0.
        return new Dictionary<string, object?>
        {
            ["success"] = true,
            ["localAdjustmentId"] = localAdjustmentId,
            ["adjustmentMode"] = adjustmentMode,
            ["sourceTicket"] = sourceTicket,
            ["sourceDocumentUid"] = sourceDocumentUid,
            ["alreadyConfirmed"] = false,
            ["lineCount"] = appliedAdjustment.AppliedLineCount,
            ["valorTotal"] = appliedAdjustment.ValorTotal
        };
    }

    /// <summary>
    /// Records a guarantee value for a person in tb_syncup_confirmacao. The body needs a positive
    /// idPessoa and a non-negative valorGarantia; the store code comes from configuration, not from
    /// the body.
    /// </summary>
    private async Task<Dictionary<string, object?>> ConfirmPersonGuaranteesAsync(
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        if (!address.TryGetValue("ClientBody", out var bodyRaw) || bodyRaw is not string body || string.IsNullOrWhiteSpace(body))
            return Error("missing address.ClientBody");

        JsonDocument bodyDocument;
        try
        {
            bodyDocument = JsonDocument.Parse(body);
        }
        catch (Exception jsonError)
        {
            return Error("malformed person guarantee confirmation body", jsonError.Message);
        }

        using var payload = bodyDocument;

        if (payload.RootElement.ValueKind != JsonValueKind.Object)
            return Error("person guarantee confirmation body must be an object");

        // Checked before the body's fields, so without a configured store no lookup runs.
        var storeCode = ResolveConfiguredStoreCode();
        if (storeCode is null)
            return Error("missing DadosCliente.EMP_FILIAL for person guarantee confirmation");

        if (!TryGetRequiredInt32(payload.RootElement, "idPessoa", out var requestedIdPessoa) || requestedIdPessoa <= 0)
            return Error("missing idPessoa for person guarantee confirmation");

        // Rounded to two places; zero is accepted, while negative and missing values are refused.
        var valorGarantia = NormalizePrice(TryGetNullableDecimal(payload.RootElement, "valorGarantia"));
        if (valorGarantia is null || valorGarantia.Value < 0)
            return Error("missing valorGarantia for person guarantee confirmation");

        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // Runs on the bare connection before any transaction exists, so the person row is not
        // locked.
        var reference = await ResolvePersonReferenceAsync(connection, requestedIdPessoa, storeCode.Value, cancellationToken);
        if (reference is null)
            return Error($"person not found for sync-up confirmation: {requestedIdPessoa}");

        // Holds only the single insert below; if that throws, the uncommitted transaction is
        // discarded on disposal.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var insertCommand = new NpgsqlCommand(
            """
            insert into tb_syncup_confirmacao (
                idpessoa,
                codfilial,
                vendaapppix
            ) values (
                @idpessoa,
                @codfilial,
                @vendaapppix
            )
            """,
            connection,
            transaction))
        {
            // Stores the resolved idpessoa, which can differ from the requested number when the
            // match was on codpessoa. A request for 57 that finds no idpessoa 57 but a codpessoa
            // 57 in store 3 with idpessoa 1204 stores 1204.
            insertCommand.Parameters.AddWithValue("idpessoa", reference.IdPessoa);
            insertCommand.Parameters.AddWithValue("codfilial", storeCode.Value);
            insertCommand.Parameters.AddWithValue("vendaapppix", valorGarantia.Value);
            await insertCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);

        // Each call inserts a new row; this flow has no duplicate check.
        return new Dictionary<string, object?>
        {
            ["success"] = true,
            ["idPessoa"] = reference.IdPessoa,
            ["codFilial"] = storeCode.Value,
            ["confirmedValue"] = valorGarantia.Value
        };
    }

    /// <summary>
    /// A JSON number must fit Int32 with no fraction, so 42 passes while 42.5 or 3000000000 give
    /// null. A string goes through int.TryParse with the current culture, so "42" also gives 42.
    /// Any other kind, including null, gives null.
    /// </summary>
    private static int? TryGetInt32(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value))
            return value;

        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value))
            return value;

        return null;
    }

    /// <summary>
    /// value is 0 whenever false is returned, so callers must check the result first; a present
    /// property that is not an integer counts as missing.
    /// </summary>
    private static bool TryGetRequiredInt32(JsonElement element, string propertyName, out int value)
    {
        value = 0;

        if (!element.TryGetProperty(propertyName, out var property))
            return false;

        var parsed = TryGetInt32(property);
        if (parsed is null)
            return false;

        value = parsed.Value;
        return true;
    }

    /// <summary>
    /// Returns null both when the property is absent and when it cannot be read as a decimal, so
    /// callers cannot tell the two apart.
    /// </summary>
    private static decimal? TryGetNullableDecimal(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
            return null;

        return TryGetNullableDecimal(property);
    }

    private static decimal? TryGetNullableDecimal(JsonElement element)
    {
        // A number outside decimal's range fails TryGetDecimal and falls through to null.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var value))
            return value;

        // Strings are parsed with the invariant culture, allowing a sign, thousands separators, a
        // decimal point and an exponent, so "1,234.50" gives 1234.50 and "1e3" gives 1000.
        if (element.ValueKind == JsonValueKind.String
            && decimal.TryParse(
                element.GetString(),
                NumberStyles.Number | NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Two decimal places with midpoints away from zero: 10.005 becomes 10.01 and -2.345 becomes
    /// -2.35; null stays null.
    /// </summary>
    private static decimal? NormalizePrice(decimal? value)
    {
        if (value is null)
            return null;

        return decimal.Round(value.Value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Locks the product row, checks the optional expected previous price and writes the new price
    /// only when it differs. On success it returns the pair of confirmed and previous price; the
    /// caller owns the transaction and rolls back on failure.
    /// </summary>
    private async Task<(bool Success, AppliedProdutoPreco? Price, string? ErrorMessage)> ApplyConfirmedListPriceAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        int idProduto,
        decimal precoVendaConfirmado,
        decimal? expectedPrecoVendaAnterior,
        CancellationToken cancellationToken)
    {
        if (idProduto <= 0)
            return (false, null, $"invalid product id for list price sync-up: {idProduto}");

        // "for update" holds the row until the caller commits or rolls back, so a second
        // confirmation for the same product waits and then reads the new price.
        await using var readCommand = new NpgsqlCommand(
            """
            select precovenda
            from tb_produtos
            where idproduto = @idproduto
            for update
            """,
            connection,
            transaction);

        readCommand.Parameters.AddWithValue("idproduto", idProduto);

        var currentScalar = await readCommand.ExecuteScalarAsync(cancellationToken);
        // No row and a null precovenda are both reported as product not found.
        if (currentScalar is null || currentScalar is DBNull)
            return (false, null, $"product not found for list price sync-up: {idProduto}");

        // The stored price is rounded like the request before comparing, so a stored 9.999
        // compares as 10.00.
        var currentPrice = NormalizePrice(Convert.ToDecimal(currentScalar));
        if (currentPrice is null)
            return (false, null, $"unable to read current list price for product: {idProduto}");

        // With an expected 10.00 and a stored 10.50 the call fails and nothing is updated.
        if (expectedPrecoVendaAnterior is not null && currentPrice.Value != expectedPrecoVendaAnterior.Value)
        {
            return (
                false,
                null,
                $"current list price changed before confirmation for product {idProduto}: expected={expectedPrecoVendaAnterior.Value}, actual={currentPrice.Value}");
        }

        // Confirming the current price writes nothing and reports it as both the new and the
        // previous value.
        if (currentPrice.Value == precoVendaConfirmado)
        {
            return (true, new AppliedProdutoPreco(currentPrice.Value, currentPrice.Value), null);
        }

        await using var updateCommand = new NpgsqlCommand(
            """
            update tb_produtos
            set precovenda = @precovenda
            where idproduto = @idproduto
            """,
            connection,
            transaction);

        updateCommand.Parameters.AddWithValue("idproduto", idProduto);
        updateCommand.Parameters.AddWithValue("precovenda", precoVendaConfirmado);

        // Zero affected rows is reported as a failure, not as success.
        var updatedRows = await updateCommand.ExecuteNonQueryAsync(cancellationToken);
        if (updatedRows <= 0)
            return (false, null, $"list price update not applied for product: {idProduto}");

        // Stored 10.00 and confirmed 12.50 give Price (12.50, 10.00).
        return (true, new AppliedProdutoPreco(precoVendaConfirmado, currentPrice.Value), null);
    }

    /// <summary>
    /// Reports whether an adjustment was already confirmed, matching the exact id or any id that
    /// starts with the id followed by ":line:". Success is false only for a blank id.
    /// </summary>
    private async Task<(bool Success, bool AlreadyConfirmed, string? ErrorMessage)> HasConfirmedLocalAdjustmentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string localAdjustmentId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(localAdjustmentId))
            return (false, false, "missing localAdjustmentId for sync-up duplicate check");

        // The two SQL texts are identical; the branch only decides whether the command joins a
        // transaction.
        await using var command = transaction is null
            ? new NpgsqlCommand(
                """
                select 1
                from tb_syncup_confirmacao
                where localadjustmentid = @localadjustmentid
                   or localadjustmentid like @prefix
                limit 1
                """,
                connection)
            : new NpgsqlCommand(
                """
                select 1
                from tb_syncup_confirmacao
                where localadjustmentid = @localadjustmentid
                   or localadjustmentid like @prefix
                limit 1
                """,
                connection,
                transaction);

        command.Parameters.AddWithValue("localadjustmentid", localAdjustmentId);
        // With id "A7" the pattern is "A7:line:%", so a row stored as "A7:line:1" also counts as
        // confirmed.
        command.Parameters.AddWithValue("prefix", $"{localAdjustmentId}:line:%");

        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        // Any returned row means a match; no row gives a null scalar and AlreadyConfirmed false.
        return (true, scalar is not null && scalar is not DBNull, null);
    }

    /// <summary>
    /// Treats the number first as idpessoa and, failing that, as codpessoa within codFilial.
    /// Returns null when neither matches.
    /// </summary>
    private async Task<PersonReference?> ResolvePersonReferenceAsync(
        NpgsqlConnection connection,
        int requestedIdPessoa,
        int codFilial,
        CancellationToken cancellationToken)
    {
        // This first query ignores codFilial, so an idpessoa match from any store wins.
        await using var directCommand = new NpgsqlCommand(
            """
            select idpessoa, codpessoa, codfilial
            from tb_pessoas
            where idpessoa = @idpessoa
            limit 1
            """,
            connection);

        directCommand.Parameters.AddWithValue("idpessoa", requestedIdPessoa);

        // The block closes the reader before the second command runs on the same connection, which
        // Npgsql requires because one connection serves one open reader at a time.
        await using (var reader = await directCommand.ExecuteReaderAsync(cancellationToken))
        {
            if (await reader.ReadAsync(cancellationToken))
            {
                return new PersonReference(
                    Convert.ToInt64(reader["idpessoa"]),
                    Convert.ToInt32(reader["codpessoa"]),
                    Convert.ToInt32(reader["codfilial"]));
            }
        }

        await using var byCodCommand = new NpgsqlCommand(
            """
            select idpessoa, codpessoa, codfilial
            from tb_pessoas
            where codpessoa = @codpessoa
              and codfilial = @codfilial
            limit 1
            """,
            connection);

        byCodCommand.Parameters.AddWithValue("codpessoa", requestedIdPessoa);
        byCodCommand.Parameters.AddWithValue("codfilial", codFilial);

        await using var byCodReader = await byCodCommand.ExecuteReaderAsync(cancellationToken);
        if (!await byCodReader.ReadAsync(cancellationToken))
            return null;

        return new PersonReference(
            Convert.ToInt64(byCodReader["idpessoa"]),
            Convert.ToInt32(byCodReader["codpessoa"]),
            Convert.ToInt32(byCodReader["codfilial"]));
    }

    /// <summary>
    /// Loads one product by idproduto, using the Gestores id as that key, and fills the fields the
    /// adjustment needs, including current stock. Fails for ids of zero or below and for ids with
    /// no row.
    /// </summary>
    private async Task<(bool Success, AppHubProductLookupResult? Product, string? ErrorMessage)> TryResolveProductByGestoresIdAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        int idProdutoGestores,
        CancellationToken cancellationToken)
    {
        if (idProdutoGestores <= 0)
            return (false, null, $"invalid idProdutoGestores for inventory lookup: {idProdutoGestores}");

        // Same SQL in both branches; only joining the transaction differs. Blank text becomes null
        // through nullif(trim(...)), description falls back from descricao to produto to
        // codigoproduto, unit from unidmedvenda to unidmedida to 'UN', and a null estoque_atual
        // reads as 0.
        await using var command = transaction is null
            ? new NpgsqlCommand(
                """
                select
                    p.idproduto,
                    p.codigoproduto,
                    nullif(trim(p.codbarplu), '') as barcode,
                    coalesce(nullif(trim(p.descricao), ''), nullif(trim(p.produto), ''), p.codigoproduto) as description,
                    nullif(trim(p.produto), '') as description_pdv,
                    coalesce(nullif(trim(p.unidmedvenda), ''), nullif(trim(p.unidmedida), ''), 'UN') as unit,
                    coalesce(trim(p.inativo), '') as inativo,
                    coalesce(trim(p.sit), '') as sit,
                    coalesce(trim(p.exibirpss), '') as exibirpss,
                    coalesce(p.estoque_atual, 0) as current_stock
                from tb_produtos p
                where p.idproduto = @idproduto
                limit 1
                """,
                connection)
            : new NpgsqlCommand(
                """
                select
                    p.idproduto,
                    p.codigoproduto,
                    nullif(trim(p.codbarplu), '') as barcode,
                    coalesce(nullif(trim(p.descricao), ''), nullif(trim(p.produto), ''), p.codigoproduto) as description,
                    nullif(trim(p.produto), '') as description_pdv,
                    coalesce(nullif(trim(p.unidmedvenda), ''), nullif(trim(p.unidmedida), ''), 'UN') as unit,
                    coalesce(trim(p.inativo), '') as inativo,
                    coalesce(trim(p.sit), '') as sit,
                    coalesce(trim(p.exibirpss), '') as exibirpss,
                    coalesce(p.estoque_atual, 0) as current_stock
                from tb_produtos p
                where p.idproduto = @idproduto
                limit 1
                """,
                connection,
                transaction);

        command.Parameters.AddWithValue("idproduto", idProdutoGestores);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return (false, null, $"validated product not found by Gestores id: {idProdutoGestores}");

        // A null codigoproduto becomes ""; it is also the last fallback for Description.
        var codProduto = Convert.ToString(reader["codigoproduto"]) ?? "";

        // barcode and description_pdv stay null when the column was blank; the other text fields
        // fall back to defaults instead.
        return (
            true,
            new AppHubProductLookupResult(
                Convert.ToInt32(reader["idproduto"]),
                codProduto,
                reader["barcode"] is DBNull ? null : Convert.ToString(reader["barcode"]),
                Convert.ToString(reader["description"]) ?? codProduto,
                reader["description_pdv"] is DBNull ? null : Convert.ToString(reader["description_pdv"]),
                Convert.ToString(reader["unit"]) ?? "UN",
                Convert.ToString(reader["inativo"]) ?? "",
                Convert.ToString(reader["sit"]) ?? "",
                Convert.ToString(reader["exibirpss"]) ?? "",
                Convert.ToDecimal(reader["current_stock"])),
            null);
    }

    /// <summary>
    /// Reads the AVULSO code and INSAVULSA id pair from tb_geral; the caller adds one before use,
    /// so the stored values are the last ones handed out. Fails when tb_geral has no rows.
    /// </summary>
    private async Task<(bool Success, long? NextCode, long? NextId, string? ErrorMessage)> TryGetCurrentGestoresAvulsaSequencesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Rows with a null dthr sort last, so they are used only when no dated row exists.
        // In a transaction "for update" locks the row read until commit or rollback, so a concurrent
        // confirmation waits and then reads the numbers this one stores.
        await using var command = transaction is null
            ? new NpgsqlCommand(
                """
                select
                    g.avulso::bigint,
                    g.insavulsa::bigint
                from tb_geral g
                order by g.dthr desc nulls last
                limit 1
                """,
                connection)
            : new NpgsqlCommand(
                """
                select
                    g.avulso::bigint,
                    g.insavulsa::bigint
                from tb_geral g
                order by g.dthr desc nulls last
                limit 1
                for update
                """,
                connection,
                transaction);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return (false, null, null, "unable to read AVULSO/INSAVULSA from tb_geral");

        return (true, Convert.ToInt64(reader["avulso"]), Convert.ToInt64(reader["insavulsa"]), null);
    }

    /// <summary>
    /// Writes the last numbers used back to tb_geral so the next confirmation continues after them.
    /// The statement has no where clause, so every row of tb_geral receives the same pair.
    /// </summary>
    private async Task UpdateGestoresAvulsaSequencesAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        long nextCode,
        long nextId,
        CancellationToken cancellationToken)
    {
        await using var command = new NpgsqlCommand(
            """
            update tb_geral
            set
                avulso = @avulso,
                insavulsa = @insavulsa
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("avulso", nextCode);
        command.Parameters.AddWithValue("insavulsa", nextId);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Works in two passes. The first resolves each product and the operation and computes the
    /// movement from stored stock without writing, so a missing product or operation aborts before
    /// any insert. The second, run only when every line has a positive operation id, inserts one
    /// tb_avulsa row per line with consecutive numbers from tb_geral. Finally it logs a tb_sys_sync
    /// heartbeat and records the confirmation under localAdjustmentId.
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage, decimal ValorTotal, int AppliedLineCount)> ApplyInventoryAdjustmentAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string localAdjustmentId,
        DateOnly documentDate,
        string sourceTicket,
        string sourceDocumentUid,
        string operationDescription,
        IReadOnlyList<Dictionary<string, object?>> payloadLines,
        CancellationToken cancellationToken)
    {
        var adjustments = new List<AppliedAppHubInventoryAdjustment>();
        decimal totalValue = 0m;

        foreach (var payloadLine in payloadLines)
        {
            // Cancellation is checked between lines and returned as a failure tuple instead of an
            // exception, so the caller's rollback path handles it.
            if (cancellationToken.IsCancellationRequested)
            {
                return new ValueTuple<bool, string?, decimal, int>(
                    false,
                    BuildCancellationMessage("apply_inventory_adjustment"),
                    0m,
                    0);
            }

            // ConfirmInventoryAdjustmentAsync stored these values as int and decimal; any other
            // type would make these unboxing casts throw.
            var product = await TryResolveProductByGestoresIdAsync(connection, transaction, ((int)payloadLine["IdProdutoGestores"]!), cancellationToken);
            if (!product.Success || product.Product is null)
                return new ValueTuple<bool, string?, decimal, int>(false, product.ErrorMessage, 0m, 0);

            // The same description is looked up for every line, so all lines share one operation.
            var operation = await ResolveInventoryOperationInfoAsync(connection, transaction, operationDescription, cancellationToken);
            if (!operation.Success || operation.Operation is null)
            {
                return new ValueTuple<bool, string?, decimal, int>(
                    false,
                    operation.ErrorMessage,
                    0m,
                    0);
            }

            var confirmedQuantity = (decimal)payloadLine["ConfirmedQuantity"]!;
            // Stock 10 and count 7 give movement -3, type "S", previous 10; stock 2 and count 5
            // give +3, type "E". An unchanged count gives 0 and type "E".
            var movementQuantity = confirmedQuantity - product.Product.CurrentStock;
            var movementType = movementQuantity >= 0 ? "E" : "S";
            var previousQuantity = product.Product.CurrentStock;
            totalValue += movementQuantity;
            adjustments.Add(new AppliedAppHubInventoryAdjustment(
                null,
                null,
                operation.Operation.Id,
                movementType,
                movementQuantity,
                previousQuantity,
                confirmedQuantity));
        }

        // With no lines, or any operation id of zero or less, no tb_avulsa rows are written and
        // the counters stay untouched, yet the heartbeat and confirmation record are still
        // inserted.
        var hasBackOfficeReferences = adjustments.Count > 0 && adjustments.All(adjustment => adjustment.OperationId is > 0);
        long? nextAvulsaCode = null;
        long? nextAvulsaId = null;

        if (hasBackOfficeReferences)
        {
            var sequences = await TryGetCurrentGestoresAvulsaSequencesAsync(connection, transaction, cancellationToken);
            if (!sequences.Success)
                return new ValueTuple<bool, string?, decimal, int>(false, sequences.ErrorMessage, 0m, 0);

            // Stored values 100 and 500 make the first new code 101 and the first new id 501.
            nextAvulsaCode = sequences.NextCode!.Value + 1;
            nextAvulsaId = sequences.NextId!.Value + 1;

            // adjustments and payloadLines share indexes because the first pass added exactly one
            // entry per line, in order, or returned early.
            for (var index = 0; index < adjustments.Count; index++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return new ValueTuple<bool, string?, decimal, int>(
                        false,
                        BuildCancellationMessage("apply_inventory_adjustment_backoffice"),
                        0m,
                        0);
                }

                var adjustment = adjustments[index];
                var payloadLine = payloadLines[index];
                // The product is read again for its description and barcode; the stock-based
                // quantities come from the first pass.
                var product = await TryResolveProductByGestoresIdAsync(connection, transaction, ((int)payloadLine["IdProdutoGestores"]!), cancellationToken);
                if (!product.Success || product.Product is null)
                    return new ValueTuple<bool, string?, decimal, int>(false, product.ErrorMessage, 0m, 0);

                // Lines get consecutive numbers: three lines starting at 101 and 501 use codes
                // 101, 102, 103 and ids 501, 502, 503.
                var avulsaCode = nextAvulsaCode.Value + index;
                var insAvulsa = nextAvulsaId.Value + index;

                await using var insertCommand = new NpgsqlCommand(
                    """
                    insert into tb_avulsa (
                        codigo,
                        descricao,
                        produto,
                        tipo,
                        qtd,
                        dthr,
                        usuario,
                        filial_orig,
                        operacao,
                        operacaodesc,
                        qtd_anterior,
                        tran_id,
                        avulsa,
                        valuni
                    ) values (
                        @codigo,
                        @descricao,
                        @produto,
                        @tipo,
                        @qtd,
                        @dthr,
                        @usuario,
                        @filial_orig,
                        @operacao,
                        @operacaodesc,
                        @qtd_anterior,
                        @tran_id,
                        @avulsa,
                        @valuni
                    )
                    """,
                    connection,
                    transaction);

                // descricao and produto both receive the product description; qtd is the signed
                // movement, so an "S" row carries a negative quantity.
                insertCommand.Parameters.AddWithValue("codigo", avulsaCode);
                insertCommand.Parameters.AddWithValue("descricao", product.Product.Description);
                insertCommand.Parameters.AddWithValue("produto", product.Product.Description);
                insertCommand.Parameters.AddWithValue("tipo", adjustment.MovementType);
                insertCommand.Parameters.AddWithValue("qtd", adjustment.MovementQuantity);
                // Only the document date is kept; the time part is midnight.
                insertCommand.Parameters.AddWithValue("dthr", documentDate.ToDateTime(TimeOnly.MinValue));
                insertCommand.Parameters.AddWithValue("usuario", "SYNC-UP");
                insertCommand.Parameters.AddWithValue("filial_orig", "");
                insertCommand.Parameters.AddWithValue("operacao", adjustment.OperationId!.Value);
                insertCommand.Parameters.AddWithValue("operacaodesc", operationDescription.Trim());
                insertCommand.Parameters.AddWithValue("qtd_anterior", adjustment.PreviousQuantity);
                insertCommand.Parameters.AddWithValue("tran_id", "");
                insertCommand.Parameters.AddWithValue("avulsa", insAvulsa);
                insertCommand.Parameters.AddWithValue("valuni", 0m);
                await insertCommand.ExecuteNonQueryAsync(cancellationToken);

                // Fills the remaining columns on the row just inserted, located by the avulsa id
                // assigned above.
                await using var metadataCommand = new NpgsqlCommand(
                    """
                    update tb_avulsa
                    set
                        ncm = @ncm,
                        cst = @cst,
                        cfop = @cfop,
                        codbarplu = @codbarplu,
                        av_dthr = @av_dthr,
                        tipofiscal = @tipofiscal,
                        gestor = @gestor,
                        movimentacao = @movimentacao,
                        operacao_manual = @operacao_manual,
                        livro_entrada = @livro_entrada
                    where avulsa = @avulsa
                    """,
                    connection,
                    transaction);

                metadataCommand.Parameters.AddWithValue("ncm", "");
                metadataCommand.Parameters.AddWithValue("cst", "");
                metadataCommand.Parameters.AddWithValue("cfop", "");
                metadataCommand.Parameters.AddWithValue("codbarplu", product.Product.Barcode ?? "");
                metadataCommand.Parameters.AddWithValue("av_dthr", documentDate.ToDateTime(TimeOnly.MinValue));
                metadataCommand.Parameters.AddWithValue("tipofiscal", "");
                metadataCommand.Parameters.AddWithValue("gestor", "");
                metadataCommand.Parameters.AddWithValue("movimentacao", "F");
                metadataCommand.Parameters.AddWithValue("operacao_manual", true);
                metadataCommand.Parameters.AddWithValue("livro_entrada", "");
                metadataCommand.Parameters.AddWithValue("avulsa", insAvulsa);
                await metadataCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Stores the last numbers used, so the three-line example writes 103 and 503 back.
            await UpdateGestoresAvulsaSequencesAsync(connection, transaction, nextAvulsaCode.Value + (adjustments.Count - 1), nextAvulsaId.Value + (adjustments.Count - 1), cancellationToken);
        }

        // A heartbeat row is written for every confirmed adjustment, including ones that produced
        // no tb_avulsa rows.
        await using var heartbeatCommand = new NpgsqlCommand(
            """
            insert into tb_sys_sync (
                tb_nome,
                localdate,
                hb_gestores,
                hb_empurra,
                hb_puxada
            )
            values (
                'SYNCUP-CONFIRM',
                @localdate,
                now(),
                now(),
                now()
            )
            """,
            connection,
            transaction);

        // localdate is the application machine's local date as text, while the hb_ columns take
        // the database server's now().
        heartbeatCommand.Parameters.AddWithValue("localdate", DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd"));
        await heartbeatCommand.ExecuteNonQueryAsync(cancellationToken);

        // HasConfirmedLocalAdjustmentAsync finds this row on a retry, so it is inserted in the
        // same transaction as the movements and commits or rolls back with them.
        await using (var recordCommand = new NpgsqlCommand(
            """
            insert into tb_syncup_confirmacao (
                localadjustmentid,
                remotedocumentid,
                status,
                confirmedat
            ) values (
                @localadjustmentid,
                @remotedocumentid,
                'confirmed',
                now()
            )
            """,
            connection,
            transaction))
        {
            recordCommand.Parameters.AddWithValue("localadjustmentid", localAdjustmentId);
            // The last tb_avulsa code used, 103 in the example, or database null when no
            // back-office rows were written.
            recordCommand.Parameters.AddWithValue(
                "remotedocumentid",
                nextAvulsaCode is null ? DBNull.Value : (object)(nextAvulsaCode.Value + (adjustments.Count - 1)));
            await recordCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // ValorTotal is the running sum of movement quantities, and the count is the number of
        // lines computed even when no tb_avulsa rows were written.
        return new ValueTuple<bool, string?, decimal, int>(true, null, totalValue, adjustments.Count);
    }

    /// <summary>
    /// Finds the inventory operation whose descricao equals the trimmed text exactly; with several
    /// matches the lowest idoperacoes wins. A blank or unknown description fails with a message.
    /// </summary>
    private async Task<(bool Success, AppHubInventoryOperationInfo? Operation, string? ErrorMessage)> ResolveInventoryOperationInfoAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string operationDescription,
        CancellationToken cancellationToken)
    {
        var trimmedDescription = (operationDescription ?? "").Trim();
        if (trimmedDescription.Length == 0)
            return (false, null, "missing operationDescription for inventory adjustment");

        await using var command = new NpgsqlCommand(
            """
            select idoperacoes, descricao
            from tb_operacao
            where descricao = @descricao
            order by idoperacoes
            limit 1
            """,
            connection,
            transaction);

        command.Parameters.AddWithValue("descricao", trimmedDescription);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return (false, null, $"inventory operation not found: {trimmedDescription}");

        // Returns the stored description, falling back to the requested text when the column is
        // null.
        return (
            true,
            new AppHubInventoryOperationInfo(
                Convert.ToInt32(reader["idoperacoes"]),
                Convert.ToString(reader["descricao"]) ?? trimmedDescription),
            null);
    }
}
