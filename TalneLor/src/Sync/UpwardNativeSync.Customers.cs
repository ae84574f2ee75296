/*
 * Applies one incoming customer record to pes_pessoa and its related rows inside a single database
 * transaction. It looks for an existing person by idPessoaGestores, then by CNPJ, then by CPF, and
 * updates it if found or inserts a new one otherwise. After that it writes the documents, the
 * address and the phone. Every failure path returns null instead of throwing. Success returns the
 * remote id, the local keys, and "synced" for a created person or "updated" for an existing one.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace TalneLor.Sync;

public sealed partial class UpwardNativeSync
{
    private async Task<Dictionary<string, object?>> ApplyCustomerAsync(
        Dictionary<string, object?> customer,
        CancellationToken cancellationToken)
    {
        // The remote id is read before anything else so that every warning and error log can name
        // the record, even when it has no id.
        var remoteId = ReadCustomerValue(customer, "id");
        var nome = ReadCustomerString(customer, "razaoSocial", "razao_social");

        // A blank razao social rejects the record before any connection is opened, so nothing is
        // written.
        if (string.IsNullOrWhiteSpace(nome))
        {
            _logger.LogWarning("Cliente {RemoteId}: razao social obrigatoria ausente.", remoteId);
            return null!;
        }

        // All writes share this one transaction. A failure while writing documents, the address or
        // the phone therefore also undoes the person insert or update.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        string? cnpj = null;
        string? cpf = null;
        try
        {
            var payloadBranch = ReadCustomerInt(customer, "codFilial", "cod_filial");
            var gestoresId = ReadCustomerLong(customer, "idPessoaGestores", "id_pessoa_gestores");
            cnpj = CustomerOnlyDigits(ReadCustomerString(customer, "cnpj"));
            cpf = CustomerOnlyDigits(ReadCustomerString(customer, "cpf"));
            // The date and time go into separate columns. The time is cut to whole seconds, so
            // 14:05:33.7 is stored as 14:05:33.
            var data = DateTime.Today;
            var time = DateTime.Now;
            var when = new TimeSpan(time.Hour, time.Minute, time.Second);
            var usuario = ResolveCustomerAuditUser(customer);

            // Lookup order matters: the explicit Gestores id wins, and CNPJ is tried before CPF.
            // Each later lookup runs only while no person has been found.
            var pessoa = gestoresId.HasValue
                ? await FindCustomerByIdAsync(connection, transaction, gestoresId.Value, cancellationToken)
                : null;

            if (pessoa is null && !string.IsNullOrWhiteSpace(cnpj))
                pessoa = await FindCustomerByDocumentAsync(connection, transaction, "CNPJ", cnpj, cancellationToken);
            if (pessoa is null && !string.IsNullOrWhiteSpace(cpf))
                pessoa = await FindCustomerByDocumentAsync(connection, transaction, "CPF", cpf, cancellationToken);

            // This is captured before pessoa is reassigned below, so it still reflects whether the
            // lookups missed. It decides the returned status.
            var pessoaCreated = pessoa is null;

            if (pessoa is null)
            {
                // codFilial is required only when a new person must be created. Without it the
                // transaction is rolled back explicitly and null is returned.
                if (!payloadBranch.HasValue)
                {
                    _logger.LogWarning("Cliente {RemoteId}: codFilial ausente para novo cliente; registro nao aplicado.", remoteId);
                    await transaction.RollbackAsync(cancellationToken);
                    return null!;
                }

                // The next code and the composed id use the branch returned here, not the payload
                // branch. The new PersonReference carries that resolved branch for every later
                // write.
                var sharedBranch = await ResolveSharedWriteBranchAsync(connection, transaction, payloadBranch.Value, cancellationToken);
                var sharedCodePessoa = await GetNextCodeAsync(connection, transaction, "pes_pessoa", sharedBranch, cancellationToken);
                pessoa = new PersonReference(ComposeGestoresId(sharedBranch, sharedCodePessoa), sharedCodePessoa, sharedBranch);

                // tipo, sistema and sit are fixed literals. @p8 fills both data_in and
                // data_cadastro. The pessoa column is "J" when a CNPJ is present and "F"
                // otherwise.
                await ExecuteAsync(connection, transaction, """
                insert into pes_pessoa (
                    id_pessoa, cod_pessoa, cod_filial, razao_social, fantasia,
                    email, tipo, simples_nacional, orgao_publico,
                    data_in, hora_in, data_cadastro, pessoa, sistema, sit, use_in, id_situacao
                ) values (
                    @p0, @p1, @p2, @p3, @p4,
                    @p5, 'C', @p6, @p7,
                    @p8, @p9, @p8, @p10, 'F', 'A', @p11, @p12
                )
                """, [
                    pessoa.IdPessoa,
                    pessoa.CodPessoa,
                    pessoa.CodFilial,
                    TruncateCustomerText(nome, 100),
                    TruncateCustomerText(ReadCustomerString(customer, "nomeFantasia", "nome_fantasia"), 100),
                    TruncateCustomerText(ReadCustomerString(customer, "email"), 100),
                    ToCustomerYesNo(IsSimplesNacional(ReadCustomerString(customer, "regimeTributario", "regime_tributario"))),
                    ToCustomerYesNo(ReadCustomerBool(customer, "orgaoPublico", "orgao_publico") ?? false),
                    data,
                    when,
                    string.IsNullOrWhiteSpace(cnpj) ? "F" : "J",
                    usuario,
                    await GetNadaConstaSituationIdAsync(connection, transaction, cancellationToken)
                ], cancellationToken);
            }
            else
            {
                // For an existing person, its stored branch always wins. A differing payload
                // branch is only logged and never changes cod_filial.
                if (payloadBranch.HasValue && payloadBranch.Value != pessoa.CodFilial)
                {
                    _logger.LogInformation("Cliente {RemoteId}: payload codFilial {PayloadBranch} difere da pessoa Gestores {IdPessoa} na filial {GestoresBranch}; usando a filial da pessoa existente.",
                        remoteId,
                        payloadBranch.Value,
                        pessoa.IdPessoa,
                        pessoa.CodFilial);
                }

                // The update sets the alteration columns and leaves the identity columns and
                // cod_filial untouched. It also forces tipo back to 'C'.
                await ExecuteAsync(connection, transaction, """
                update pes_pessoa
                set razao_social = @p0,
                    fantasia = @p1,
                    email = @p2,
                    simples_nacional = @p3,
                    orgao_publico = @p4,
                    data_al = @p5,
                    hora_al = @p6,
                    use_al = @p7,
                    id_situacao = @p8,
                    tipo = 'C'
                where id_pessoa = @p9
                """, [
                    TruncateCustomerText(nome, 100),
                    TruncateCustomerText(ReadCustomerString(customer, "nomeFantasia", "nome_fantasia"), 100),
                    TruncateCustomerText(ReadCustomerString(customer, "email"), 100),
                    ToCustomerYesNo(IsSimplesNacional(ReadCustomerString(customer, "regimeTributario", "regime_tributario"))),
                    ToCustomerYesNo(ReadCustomerBool(customer, "orgaoPublico", "orgao_publico") ?? false),
                    data,
                    when,
                    usuario,
                    await GetNadaConstaSituationIdAsync(connection, transaction, cancellationToken),
                    pessoa.IdPessoa
                ], cancellationToken);
            }

            // CNPJ and CPF arrive already reduced to digits and are passed with preserveText
            // false. RG and IE keep their raw text. The trailing strings are the labels passed for
            // each document kind.
            await UpsertDocumentAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, "CNPJ", cnpj, preserveText: false, cancellationToken, "CNPJ", "CNPJ");
            await UpsertDocumentAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, "CPF", cpf, preserveText: false, cancellationToken, "CPF", "CPF");
            await UpsertDocumentAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, "RG", ReadCustomerString(customer, "rg"), preserveText: true, cancellationToken, "RG", "IDENTIDADE", "REGISTRO GERAL");
            await UpsertDocumentAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, "IE", ReadCustomerString(customer, "inscricaoEstadual", "inscricao_estadual"), preserveText: true, cancellationToken, "IE", "INSCRICAO ESTADUAL", "INSCRIÇÃO ESTADUAL");

            // An address is inserted only when the payload carries address data. The phone step is
            // always called and decides for itself.
            if (!IsAddressEmpty(customer))
                await InsertEmbeddedCustomerAddressAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, customer, cancellationToken);

            await ApplyCustomerPhoneAsync(connection, transaction, pessoa.IdPessoa, pessoa.CodFilial, customer, cancellationToken);
            // Commit happens only after every write has succeeded, so a partial customer is never
            // visible.
            await transaction.CommitAsync(cancellationToken);

            return new Dictionary<string, object?>
            {
                ["id"] = remoteId,
                ["idPessoaGestores"] = pessoa.IdPessoa,
                ["codPessoa"] = pessoa.CodPessoa,
                ["codFilial"] = pessoa.CodFilial,
                ["status"] = pessoaCreated ? "synced" : "updated"
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation or a failed commit, lands here. The
            // transaction is rolled back without rethrowing, and the caller only sees null.
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "Erro ao aplicar cliente {RemoteId}.", remoteId);
            return null!;
        }
    }
}
