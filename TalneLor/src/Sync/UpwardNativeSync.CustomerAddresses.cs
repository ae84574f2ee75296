/*
 * Applies one remote customer address to the pes_endereco table and returns the keys the caller
 * uses to confirm it. The customer id is read first, and an empty payload is confirmed with its
 * current keys without opening a connection. Otherwise, in one transaction, the customer is
 * loaded, the address is prepared and checked, and the row is looked up by its carried id, then by
 * value, then by type. A new row is inserted only when all three lookups miss. Missing data, an
 * unknown customer and exceptions inside the transaction return null instead of committing.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    /// <summary>
    /// Returns a dictionary with the remote id, idPesEndGestores and codPesEnd on success, and null
    /// when the address cannot be applied. Each key is looked up under its camelCase name and under
    /// a snake_case alternative.
    /// </summary>
    private async Task<Dictionary<string, object?>?> UpsertRemoteCustomerAddressAsync(
        Dictionary<string, object?> address,
        CancellationToken cancellationToken)
    {
        var remoteId = ReadCustomerValue(address, "id");
        var idPessoaGestores = ReadCustomerLong(address, "idPessoaGestores", "id_pessoa_gestores");
        // Without the customer key there is no row to attach the address to, so the method stops
        // before opening any connection.
        if (!idPessoaGestores.HasValue)
        {
            _logger.LogWarning("Endereco {RemoteId}: idPessoaGestores ausente.", remoteId);
            return null;
        }

        // Endereco vazio: confirmamos aqui mesmo, sem gravar no Gestores, devolvendo
        // as chaves Gestores atuais para evitar que o endereco seja reenviado.
        if (IsAddressEmpty(address))
        {
            var currentPesEndId = ReadCustomerLong(address, "idPesEndGestores", "id_pes_end_gestores");
            _logger.LogWarning(
                "Endereco {RemoteId}: payload vazio; confirmando sem gravar no Gestores para evitar reenvio.",
                remoteId);
            // The keys are echoed back unchanged, so a payload that never carried them confirms
            // with null values.
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idPesEndGestores"] = currentPesEndId,
                ["codPesEnd"] = ReadCustomerInt(address, "codPesEnd", "cod_pes_end")
            };
        }

        // Both the connection and the transaction are disposed when the method exits, on every
        // return path.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The customer is read inside the transaction, so all later writes use the same
            // IdPessoa and CodFilial.
            var customer = await FindCustomerByIdAsync(connection, transaction, idPessoaGestores.Value, cancellationToken);
            if (customer is null)
            {
                _logger.LogWarning("Endereco {RemoteId}: cliente Gestores {IdPessoa} nao encontrado.", remoteId, idPessoaGestores);
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }

            // The minimum-field check below runs on the same dictionary afterwards, so anything
            // filled in here counts toward that check.
            await PrepareCustomerAddressForGestoresAsync(connection, transaction, address, customer.CodFilial, cancellationToken);

            if (!HasMinimumAddressForGestores(address))
            {
                var missingFields = DescribeMissingAddressFields(address);
                _logger.LogWarning(
                    "Endereco {RemoteId}: {MissingFields} ausente(s) apos resolucao; mantendo pendente no RemoteEngine para evitar perda de dados.",
                    remoteId,
                    missingFields);
                // Rolling back here discards nothing written yet, because no write has run at this
                // point.
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }

            // An absent or unreadable padrao counts as not default.
            var markAsDefault = ReadCustomerBool(address, "padrao") ?? false;
            if (markAsDefault)
            {
                // The customer's existing default flags are cleared before the write, so the row
                // written below is left as the only one marked default. A rollback restores them.
                await ExecuteAsync(
                    connection,
                    transaction,
                    "update pes_endereco set padrao = 'N' where id_pessoa = @p0",
                    new object?[] { customer.IdPessoa },
                    cancellationToken);
            }

            // A carried idPesEndGestores points to the row this address was written into before.
            var idPesEnd = ReadCustomerLong(address, "idPesEndGestores", "id_pes_end_gestores");
            var codPesEnd = ReadCustomerInt(address, "codPesEnd", "cod_pes_end");
            var wroteIntoExisting = false;

            if (idPesEnd.HasValue)
            {
                // The where clause also requires id_pessoa, so a carried id belonging to another
                // customer updates nothing.
                var updated = await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    update pes_endereco
                    set endereco = @p0,
                        numero = @p1,
                        complemento = @p2,
                        bairro = @p3,
                        cidade = @p4,
                        uf = @p5,
                        cep = @p6,
                        ibge = @p7,
                        cod_pais = @p8,
                        id_tipo_end = @p9,
                        ponto_referencia = @p10,
                        padrao = @p11
                    where id_pes_end = @p12
                      and id_pessoa = @p13
                    """,
                    BuildAddressParameters(address, customer.IdPessoa, idPesEnd.Value, markAsDefault),
                    cancellationToken);

                // Zero affected rows means the carried id is stale or belongs to someone else, so
                // the value and type lookups below get a chance to run.
                if (updated == 0)
                {
                    _logger.LogWarning(
                        "Endereco {RemoteId}: idPesEndGestores {IdPesEnd} nao pertence ao cliente {IdPessoa}; tentando localizar pelo endereco.",
                        remoteId, idPesEnd, customer.IdPessoa);
                }
                else
                {
                    wroteIntoExisting = true;
                    // A carried code is kept, and the stored code is read only when none was sent.
                    codPesEnd ??= await GetAddressCodeAsync(connection, transaction, idPesEnd.Value, customer.IdPessoa, cancellationToken);
                }
            }

            // Matching by value means an address already saved for this customer is reused instead
            // of duplicated.
            if (!wroteIntoExisting)
            {
                var matchedByValue = await FindCustomerAddressByValueAsync(connection, transaction, customer.IdPessoa, address, cancellationToken);
                if (matchedByValue.HasValue)
                {
                    idPesEnd = matchedByValue.Value;
                    await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        update pes_endereco
                        set endereco = @p0,
                            numero = @p1,
                            complemento = @p2,
                            bairro = @p3,
                            cidade = @p4,
                            uf = @p5,
                            cep = @p6,
                            ibge = @p7,
                            cod_pais = @p8,
                            id_tipo_end = @p9,
                            ponto_referencia = @p10,
                            padrao = @p11
                        where id_pes_end = @p12
                          and id_pessoa = @p13
                        """,
                        BuildAddressParameters(address, customer.IdPessoa, idPesEnd.Value, markAsDefault),
                        cancellationToken);

                    // The matched row's own code: a carried code went with the carried id.
                    codPesEnd = await GetAddressCodeAsync(connection, transaction, idPesEnd.Value, customer.IdPessoa, cancellationToken);
                    // Setting the flag skips both the type fallback and the insert.
                    wroteIntoExisting = true;
                }
            }

            // Fallback por tipo: se existir um endereco do mesmo tipo para o cliente na Gestores,
            // atualize-o em vez de criar registro duplicado.
            if (!wroteIntoExisting)
            {
                // The type comes from the payload, and markAsDefault is passed to the lookup
                // alongside it.
                var idTipoEnd = ReadCustomerInt(address, "idTipoEnd", "id_tipo_end");
                var matchedByType = await FindCustomerAddressByTypeAsync(connection, transaction, customer.IdPessoa, idTipoEnd, markAsDefault, cancellationToken);
                if (matchedByType.HasValue)
                {
                    idPesEnd = matchedByType.Value;
                    await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        update pes_endereco
                        set endereco = @p0,
                            numero = @p1,
                            complemento = @p2,
                            bairro = @p3,
                            cidade = @p4,
                            uf = @p5,
                            cep = @p6,
                            ibge = @p7,
                            cod_pais = @p8,
                            id_tipo_end = @p9,
                            ponto_referencia = @p10,
                            padrao = @p11
                        where id_pes_end = @p12
                          and id_pessoa = @p13
                        """,
                        BuildAddressParameters(address, customer.IdPessoa, idPesEnd.Value, markAsDefault),
                        cancellationToken);

                    // The code is always re-read here, because any carried code belonged to a
                    // different id.
                    codPesEnd = await GetAddressCodeAsync(connection, transaction, idPesEnd.Value, customer.IdPessoa, cancellationToken);
                    wroteIntoExisting = true;
                }
            }

            if (!wroteIntoExisting)
            {
                // The next code is drawn for the customer's branch, and the new row's id is
                // composed from that branch and the code.
                codPesEnd = await GetNextCodeAsync(connection, transaction, "pes_endereco", customer.CodFilial, cancellationToken);
                idPesEnd = ComposeGestoresId(customer.CodFilial, codPesEnd.Value);

                // The insert runs only when no existing row was updated, and it writes cod_filial
                // from the customer as well.
                await ExecuteAsync(
                    connection,
                    transaction,
                    """
                    insert into pes_endereco (
                        id_pes_end, cod_pes_end, cod_filial, id_pessoa, id_tipo_end,
                        endereco, numero, complemento, bairro, cidade, uf, cep, ibge, cod_pais,
                        ponto_referencia, padrao
                    ) values (
                        @p0, @p1, @p2, @p3, @p4,
                        @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13,
                        @p14, @p15
                    )
                    """,
                    BuildInsertAddressParameters(address, customer, idPesEnd.Value, codPesEnd.Value, markAsDefault),
                    cancellationToken);
            }

            // The commit covers the default-flag reset and the single row write together.
            await transaction.CommitAsync(cancellationToken);

            // The returned idPesEndGestores and codPesEnd are the ones resolved above, which may
            // differ from the values the payload carried.
            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idPesEndGestores"] = idPesEnd,
                ["codPesEnd"] = codPesEnd
            };
        }
        catch (Exception ex)
        {
            // The rollback runs before logging, and the null return, like the other failure paths,
            // gives the caller no keys to confirm.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "Erro ao aplicar endereco {RemoteId}.", remoteId);
            return null;
        }
    }
}
