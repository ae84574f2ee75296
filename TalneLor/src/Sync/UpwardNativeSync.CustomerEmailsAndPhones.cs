/*
 * Applies remote customer email and phone records to the local pes_email and pes_telefone tables,
 * one connection and one transaction per record. Each method reads loosely typed fields under
 * camelCase or snake_case keys and rejects records that lack required values. It then resolves the
 * customer and tries, in order, an update by the supplied id, a fallback match (by email value or
 * by phone code) and finally an insert under a branch code. On success the result echoes the
 * remote id with the local id and code, so the caller can link both sides. Missing input, an
 * unknown customer or any exception rolls back and returns null.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using Npgsql;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Returns null when input is missing, the customer is unknown or a step throws; otherwise
    /// returns a dictionary with the remote id, the local email id and its code, after exactly one
    /// row was updated or inserted.
    /// </summary>
    public async Task<Dictionary<string, object?>> ApplyCustomerEmailAsync(Dictionary<string, object?> emailRecord, CancellationToken cancellationToken = default)
    {
        var remoteId = ReadCustomerValue(emailRecord, "id");
        var idPessoaGestores = ReadCustomerLong(emailRecord, "idPessoaGestores", "id_pessoa_gestores");
        // The email is cut to 100 characters before validation, so the same truncated value is
        // both stored and used for the match by value further down.
        var email = TruncateCustomerText(ReadCustomerString(emailRecord, "email"), 100);

        // Validation runs before any connection is opened, so rejected records cost no database
        // round trip.
        if (!idPessoaGestores.HasValue || string.IsNullOrWhiteSpace(email))
        {
            _logger.LogWarning("Email {RemoteId}: idPessoaGestores ou email ausente.", remoteId);
            // Although the return type is non-nullable, the null-forgiving operator lets callers
            // receive null here and on the other failure paths.
            return null!;
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Lookup, code allocation and write share this transaction, so a code taken by
        // GetNextCodeAsync is only kept if the insert commits too.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var customer = await FindCustomerByIdAsync(connection, transaction, idPessoaGestores.Value, cancellationToken);
            if (customer is null)
            {
                _logger.LogWarning("Email {RemoteId}: cliente Gestores {IdPessoa} nao encontrado.", remoteId, idPessoaGestores);
                // The explicit rollback ends the transaction before the early return; disposal of
                // the using variables then closes it.
                await transaction.RollbackAsync(cancellationToken);
                return null!;
            }

            var idEmailGestores = ReadCustomerLong(emailRecord, "idEmailGestores", "id_email_gestores");
            int? codEmail = ReadCustomerInt(emailRecord, "codEmail", "cod_email");
            var padrao = ReadCustomerBool(emailRecord, "padrao");
            // An absent padrao flag is written as the "no" value, never left null.
            var padraoYesNo = ToCustomerYesNo(padrao ?? false);
            // The column check picks both the SQL text and the parameter array, and parameter
            // positions shift with it: with padrao the id is @p2 and the customer @p3, without it
            // they are @p1 and @p2. Keep each text and its array in step.
            var hasPadraoColumn = await _database.ColumnExistsAsync("pes_email", "padrao", cancellationToken);
            var updatedExisting = false;

            if (idEmailGestores.HasValue)
            {
                var rows = await ExecuteAsync(
                    connection,
                    transaction,
                    hasPadraoColumn
                        ? """
                        update pes_email
                        set email = @p0,
                            padrao = @p1
                        where id_email = @p2
                          and id_pessoa = @p3
                        """
                        : """
                        update pes_email
                        set email = @p0
                        where id_email = @p1
                          and id_pessoa = @p2
                        """,
                    hasPadraoColumn
                        ? [email, padraoYesNo, idEmailGestores.Value, customer.IdPessoa]
                        : [email, idEmailGestores.Value, customer.IdPessoa],
                    cancellationToken);
                // Zero rows means the id is unknown or belongs to another customer, since the
                // update also filters by id_pessoa; control then falls through to the match by
                // email value.
                if (rows > 0)
                    updatedExisting = true;
                else
                    _logger.LogWarning("Email {RemoteId}: idEmailGestores {IdEmail} nao pertence ao cliente {IdPessoa}; tentando localizar pelo email.", remoteId, idEmailGestores, customer.IdPessoa);
            }

            // When the id update matched but no code came with the record, the code is read from
            // the stored row. The fallback to 0 is not reached, because updatedExisting is only
            // true here when idEmailGestores has a value.
            if (updatedExisting && !codEmail.HasValue)
                codEmail = await GetEmailCodeAsync(connection, transaction, idEmailGestores ?? 0, customer.IdPessoa, cancellationToken);

            if (!updatedExisting)
            {
                // Matching on the email value within the same customer keeps a second row for the
                // same address from being inserted.
                var existingEmailId = await FindCustomerEmailByValueAsync(connection, transaction, customer.IdPessoa, email, cancellationToken);
                if (existingEmailId.HasValue)
                {
                    idEmailGestores = existingEmailId.Value;
                    // The affected row count is not read, because the id came from the lookup just
                    // done in the same transaction.
                    await ExecuteAsync(
                        connection,
                        transaction,
                        hasPadraoColumn
                            ? """
                            update pes_email
                            set email = @p0,
                                padrao = @p1
                            where id_email = @p2
                              and id_pessoa = @p3
                            """
                            : """
                            update pes_email
                            set email = @p0
                            where id_email = @p1
                              and id_pessoa = @p2
                            """,
                        hasPadraoColumn
                            ? [email, padraoYesNo, idEmailGestores.Value, customer.IdPessoa]
                            : [email, idEmailGestores.Value, customer.IdPessoa],
                        cancellationToken);
                    // The matched row's own code: a carried code went with the carried id.
                    codEmail = await GetEmailCodeAsync(connection, transaction, idEmailGestores.Value, customer.IdPessoa, cancellationToken);
                    updatedExisting = true;
                }
            }

            if (!updatedExisting)
            {
                // A fresh code is drawn per branch, and the local id is composed from the branch
                // and that code. Any id or code carried in the record is discarded on this path.
                codEmail = await GetNextCodeAsync(connection, transaction, "pes_email", customer.CodFilial, cancellationToken);
                idEmailGestores = ComposeGestoresId(customer.CodFilial, codEmail.Value);
                await ExecuteAsync(
                    connection,
                    transaction,
                    hasPadraoColumn
                        ? """
                        insert into pes_email (
                            id_email, cod_email, cod_filial, id_pessoa, email, padrao
                        ) values (
                            @p0, @p1, @p2, @p3, @p4, @p5
                        )
                        """
                        : """
                        insert into pes_email (
                            id_email, cod_email, cod_filial, id_pessoa, email
                        ) values (
                            @p0, @p1, @p2, @p3, @p4
                        )
                        """,
                    hasPadraoColumn
                        ? [idEmailGestores.Value, codEmail.Value, customer.CodFilial, customer.IdPessoa, email, padraoYesNo]
                        : [idEmailGestores.Value, codEmail.Value, customer.CodFilial, customer.IdPessoa, email],
                    cancellationToken);
            }

            // Commit happens only after one of the three paths (update by id, update by matched
            // value, insert) wrote a row.
            await transaction.CommitAsync(cancellationToken);
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idEmailGestores"] = idEmailGestores,
                ["codEmail"] = codEmail
            };
        }
        catch (Exception ex)
        {
            // Every exception, including a cancellation or a failed commit, ends here: the
            // transaction is rolled back without rethrowing, the error is logged and null is
            // returned.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "Erro ao aplicar email {RemoteId}.", remoteId);
            return null!;
        }
    }

    /// <summary>
    /// Same contract as the email method, but the fallback matches on the phone code instead of a
    /// value. A supplied code may also be used for a new row.
    /// </summary>
    public async Task<Dictionary<string, object?>> ApplyCustomerPhoneAsync(Dictionary<string, object?> phoneRecord, CancellationToken cancellationToken = default)
    {
        var remoteId = ReadCustomerValue(phoneRecord, "id");
        var idPessoaGestores = ReadCustomerLong(phoneRecord, "idPessoaGestores", "id_pessoa_gestores");
        // The number is cut to 20 characters and the type is trimmed. ddd and ramal are passed
        // through unchanged and may be null.
        var number = TruncateCustomerText(ReadCustomerString(phoneRecord, "numero"), 20);
        var phoneType = ReadCustomerString(phoneRecord, "tipoTelefone", "tipo_telefone")?.Trim();
        var dddValue = ReadCustomerString(phoneRecord, "ddd");
        var extensionValue = ReadCustomerString(phoneRecord, "ramal");

        // All three of customer id, number and type are required; ddd and ramal are optional.
        if (!idPessoaGestores.HasValue || string.IsNullOrWhiteSpace(number) || string.IsNullOrWhiteSpace(phoneType))
        {
            _logger.LogWarning("Telefone {RemoteId}: idPessoaGestores, numero ou tipoTelefone ausente.", remoteId);
            return null!;
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var customer = await FindCustomerByIdAsync(connection, transaction, idPessoaGestores.Value, cancellationToken);
            if (customer is null)
            {
                _logger.LogWarning("Telefone {RemoteId}: cliente Gestores {IdPessoa} nao encontrado.", remoteId, idPessoaGestores);
                await transaction.RollbackAsync(cancellationToken);
                return null!;
            }

            var idTelGestores = ReadCustomerLong(phoneRecord, "idTelGestores", "id_tel_gestores");
            int? codTel = ReadCustomerInt(phoneRecord, "codTel", "cod_tel");
            var updatedExisting = false;

            // When an id is supplied, the update runs by id and customer. Zero rows means the id is
            // unknown or another customer's, and the code or a new row is tried next.
            if (idTelGestores.HasValue)
            {
                var rows = await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    update pes_telefone
                    set tipo_telefone = @p0,
                        ddd = @p1,
                        ramal = @p2,
                        numero = @p3
                    where id_telefone = @p4
                      and id_pessoa = @p5
                    """,
                    [phoneType, dddValue, extensionValue, number, idTelGestores.Value, customer.IdPessoa],
                    cancellationToken);
                // Only a matched row counts; with zero rows the code path below runs next.
                updatedExisting = rows > 0;
            }

            if (!updatedExisting)
            {
                int phoneCode;
                // A supplied code is tried first, so the remote side can keep its numbering. If
                // that code already exists for the customer, the row is updated. Otherwise a row
                // is inserted under that code, unless its id is already taken.
                if (codTel.HasValue)
                {
                    // The lookup is scoped to this customer, so another customer's row with the
                    // same code does not count as a match.
                    var existingCode = await ScalarAsync(
                        connection,
                        transaction,
                        """
                        select cod_telefone
                        from pes_telefone
                        where id_pessoa = @p0 and cod_telefone = @p1
                        """,
                        [customer.IdPessoa, codTel.Value],
                        cancellationToken);
                    if (existingCode is not null)
                    {
                        // The scalar comes back as an object and is converted before it is reused
                        // as the code and for the id.
                        phoneCode = ToCustomerInt(existingCode);
                        codTel = phoneCode;
                        // The returned id is recomputed from branch and code here rather than read
                        // from the stored row.
                        idTelGestores = ComposeGestoresId(customer.CodFilial, phoneCode);
                        // This update targets the row by customer and code, not by id, matching
                        // the lookup above.
                        await ExecuteAsync(
                            connection,
                            transaction,
                            """
                            update pes_telefone
                            set tipo_telefone = @p0,
                                ddd = @p1,
                                ramal = @p2,
                                numero = @p3
                            where id_pessoa = @p4
                              and cod_telefone = @p5
                            """,
                            [phoneType, dddValue, extensionValue, number, customer.IdPessoa, phoneCode],
                            cancellationToken);
                        updatedExisting = true;
                    }
                    else
                    {
                        phoneCode = codTel.Value;
                        // A code whose id another customer already holds is not reused: the next
                        // code of the branch is taken instead.
                        if (await ScalarAsync(connection, transaction, "select 1 from pes_telefone where id_telefone = @p0", [ComposeGestoresId(customer.CodFilial, phoneCode)], cancellationToken) is not null)
                            codTel = phoneCode = await GetNextCodeAsync(connection, transaction, "pes_telefone", customer.CodFilial, cancellationToken);
                        // After the collision check, phoneCode is either the supplied code or a
                        // freshly drawn one, and the id is composed from it.
                        idTelGestores = ComposeGestoresId(customer.CodFilial, phoneCode);
                        // Insert under the chosen code; codTel already holds the same value, so
                        // the result reports the code actually stored.
                        await ExecuteAsync(
                            connection,
                            transaction,
                            """
                            insert into pes_telefone (
                                id_telefone, cod_telefone, cod_filial, id_pessoa,
                                tipo_telefone, ddd, ramal, numero
                            ) values (
                                @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7
                            )
                            """,
                            [idTelGestores, phoneCode, customer.CodFilial, customer.IdPessoa, phoneType, dddValue, extensionValue, number],
                            cancellationToken);
                        updatedExisting = true;
                    }
                }
                else
                {
                    // Without a supplied code, the next branch code is drawn and used both for the
                    // column and for the composed id.
                    phoneCode = await GetNextCodeAsync(connection, transaction, "pes_telefone", customer.CodFilial, cancellationToken);
                    codTel = phoneCode;
                    idTelGestores = ComposeGestoresId(customer.CodFilial, phoneCode);
                    await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        insert into pes_telefone (
                            id_telefone, cod_telefone, cod_filial, id_pessoa,
                            tipo_telefone, ddd, ramal, numero
                        ) values (
                            @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7
                        )
                        """,
                        [idTelGestores, phoneCode, customer.CodFilial, customer.IdPessoa, phoneType, dddValue, extensionValue, number],
                        cancellationToken);
                    updatedExisting = true;
                }
            }

            // Commit follows whichever path wrote the row, under the same transaction as the code
            // allocation.
            await transaction.CommitAsync(cancellationToken);
            // When the update by id matched, codTel is echoed as it came in and may be null;
            // unlike the email path, it is not read back from the row.
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idTelGestores"] = idTelGestores,
                ["codTel"] = codTel
            };
        }
        catch (Exception ex)
        {
            // As in the email method, any exception, cancellation included, is rolled back, logged
            // and turned into a null result.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "Erro ao aplicar telefone {RemoteId}.", remoteId);
            return null!;
        }
    }
}
