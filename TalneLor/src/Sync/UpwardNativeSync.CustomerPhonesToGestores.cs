/*
 * Writes one remote customer-phone record into the Gestores pes_telefone table as a single
 * transaction, and reads a three-column company profile row. The phone method checks its input,
 * loads the customer by idPessoaGestores, and then tries up to three ways to place the phone:
 * update the row named by the carried id, update a row found by number, or insert a row with a
 * newly allocated code. If the phone is the default, it then clears the default flag on the
 * customer's other phones. It returns the remote id with the Gestores phone id and code, or null
 * when input is missing, the customer is unknown, or a step inside the transaction throws.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Returns a map with the keys "id", "idTelefoneGestores" and "codTelefone" on success, or null
    /// on every handled failure. Each failure is logged, and database work is rolled back.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ApplyCustomerPhoneToGestoresAsync(
        Dictionary<string, object?> phoneRecord,
        CancellationToken cancellationToken)
    {
        var remoteId = ReadCustomerValue(phoneRecord, "id");
        var idPessoa = ReadCustomerLong(phoneRecord, "idPessoaGestores", "id_pessoa_gestores");
        var phoneValue = CustomerOnlyDigits(ReadCustomerString(phoneRecord, "telefone"));

        // Both values are required, and they are checked before any connection is opened, so a bad
        // record does no database work.
        if (!idPessoa.HasValue || string.IsNullOrWhiteSpace(phoneValue))
        {
            _logger.LogWarning("Telefone {RemoteId}: idPessoaGestores ou telefone ausente.", remoteId);
            return null;
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The lookup runs inside the same transaction. The customer's CodFilial is later used
            // both to resolve the phone type and to allocate a new code.
            var customer = await FindCustomerByIdAsync(connection, transaction, idPessoa.Value, cancellationToken);

            if (customer is null)
            {
                _logger.LogWarning(
                    "Telefone {RemoteId}: cliente Gestores {IdPessoa} nao encontrado.",
                    remoteId,
                    idPessoa);
                // Nothing has been written yet, so this rollback only ends the transaction.
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }

            var idTelefoneGestores = ReadCustomerLong(phoneRecord, "idTelefoneGestores", "id_telefone_gestores");
            var codTelefone = ReadCustomerInt(phoneRecord, "codTelefone", "cod_telefone");
            // The type comes from the record's id or description and may resolve to null. The
            // updates then keep the row's current type through coalesce, while an insert stores
            // the null.
            var idTipoTelefone = await ResolveCustomerPhoneTypeAsync(
                connection,
                transaction,
                customer.CodFilial,
                ReadCustomerInt(phoneRecord, "idTipoTelefone", "id_tipo_telefone"),
                ReadCustomerString(phoneRecord, "descTipoTelefone", "desc_tipo_telefone"),
                cancellationToken);
            // A missing "padrao" value counts as not default.
            var isDefault = ReadCustomerBool(phoneRecord, "padrao") ?? false;
            var observation = TruncateCustomerText(
                ReadCustomerString(phoneRecord, "observacao"),
                200);
            var updated = false;

            // First attempt: the carried id. The filter also matches id_pessoa, so an id that
            // belongs to another customer changes nothing.
            if (idTelefoneGestores.HasValue)
            {
                var affectedRows = await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    update pes_telefone
                    set num_tel = @p0,
                        flg_def = @p1,
                        observacao = @p2,
                        id_tip_telefone = coalesce(@p3, id_tip_telefone)
                    where id_tel_pes = @p4
                      and id_pessoa = @p5
                    """,
                    [
                        phoneValue,
                        ToCustomerYesNo(isDefault),
                        observation,
                        idTipoTelefone,
                        idTelefoneGestores.Value,
                        customer.IdPessoa
                    ],
                    cancellationToken);

                // Zero rows means the id is unknown or belongs to someone else. The flag updated
                // stays false, so the lookup by number runs next.
                if (affectedRows == 0)
                {
                    _logger.LogWarning(
                        "Telefone {RemoteId}: idTelefoneGestores {IdTelefone} nao pertence ao cliente {IdPessoa}; tentando localizar pelo numero.",
                        remoteId,
                        idTelefoneGestores,
                        customer.IdPessoa);
                }
                else
                {
                    updated = true;
                    // A code carried in the record is kept. Only when it is absent is the code
                    // read from the updated row.
                    codTelefone ??= await GetPhoneCodeAsync(
                        connection,
                        transaction,
                        idTelefoneGestores.Value,
                        customer.IdPessoa,
                        cancellationToken);
                }
            }

            // Second attempt: find a row of this customer that holds the same digits-only number,
            // and update it in place rather than insert a duplicate.
            if (!updated)
            {
                var existingPhoneId = await FindCustomerPhoneByValueAsync(
                    connection,
                    transaction,
                    customer.IdPessoa,
                    phoneValue,
                    cancellationToken);

                if (existingPhoneId.HasValue)
                {
                    idTelefoneGestores = existingPhoneId.Value;
                    await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        update pes_telefone
                        set num_tel = @p0,
                            flg_def = @p1,
                            observacao = @p2,
                            id_tip_telefone = coalesce(@p3, id_tip_telefone)
                        where id_tel_pes = @p4
                          and id_pessoa = @p5
                        """,
                        [
                            phoneValue,
                            ToCustomerYesNo(isDefault),
                            observation,
                            idTipoTelefone,
                            idTelefoneGestores.Value,
                            customer.IdPessoa
                        ],
                        cancellationToken);
                    // The matched row's own code: a carried code went with the carried id.
                    codTelefone = await GetPhoneCodeAsync(
                        connection,
                        transaction,
                        idTelefoneGestores.Value,
                        customer.IdPessoa,
                        cancellationToken);
                    // Marks the phone as placed, so the insert branch below is skipped.
                    updated = true;
                }
            }

            if (!updated)
            {
                // Last resort: a new code for pes_telefone within the customer's filial. The row
                // id is then derived from the filial and that code, which keeps the id and code of
                // a new row consistent.
                codTelefone = await GetNextCodeAsync(
                    connection,
                    transaction,
                    "pes_telefone",
                    customer.CodFilial,
                    cancellationToken);
                idTelefoneGestores = ComposeGestoresId(customer.CodFilial, codTelefone.Value);
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    insert into pes_telefone (
                        id_tel_pes, cod_tel_pes, cod_filial, id_pessoa, id_tip_telefone,
                        num_tel, flg_def, observacao
                    ) values (
                        @p0, @p1, @p2, @p3, @p4,
                        @p5, @p6, @p7
                    )
                    """,
                    [
                        idTelefoneGestores.Value,
                        codTelefone.Value,
                        customer.CodFilial,
                        customer.IdPessoa,
                        idTipoTelefone,
                        phoneValue,
                        ToCustomerYesNo(isDefault),
                        observation
                    ],
                    cancellationToken);
            }

            // Every path that reaches this line has set idTelefoneGestores. Each other phone of
            // the same person still flagged 'S' is set to 'N', so only this phone keeps the
            // default flag.
            if (isDefault && idTelefoneGestores.HasValue)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    update pes_telefone
                    set flg_def = 'N'
                    where id_pessoa = @p0
                      and id_tel_pes <> @p1
                      and flg_def = 'S'
                    """,
                    [customer.IdPessoa, idTelefoneGestores.Value],
                    cancellationToken);
            }

            // The commit comes only after all steps succeed, so a failure in the update, insert or
            // default reset leaves none of them applied.
            await transaction.CommitAsync(cancellationToken);

            // The remote id is echoed back next to the Gestores id and code, so the result can be
            // matched to the record it came from.
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idTelefoneGestores"] = idTelefoneGestores,
                ["codTelefone"] = codTelefone
            };
        }
        catch (Exception exception)
        {
            // Rolls back whatever the try block wrote. The exception is logged and not rethrown,
            // so the caller sees only a null result.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(exception, "Erro ao aplicar telefone {RemoteId}.", remoteId);
            return null;
        }
    }

    /// <summary>
    /// Runs the caller's SQL and maps only the first row. Columns 0, 1 and 2 must be UF, CEP and
    /// CNPJ in that order. Each value is converted with ToString, DB nulls become null, and the
    /// CNPJ is passed through CustomerOnlyDigits.
    /// </summary>
    private static async Task<(string? Uf, string? Cep, string? Cnpj)?> ReadCompanyProfileAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        IReadOnlyList<object?> parameters,
        CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        // An empty result gives a null tuple rather than a tuple of three nulls, so callers can
        // tell "no row" apart from a row whose columns are all empty.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return (
            reader.IsDBNull(0) ? null : reader.GetValue(0).ToString(),
            reader.IsDBNull(1) ? null : reader.GetValue(1).ToString(),
            reader.IsDBNull(2) ? null : CustomerOnlyDigits(reader.GetValue(2).ToString()));
    }
}
