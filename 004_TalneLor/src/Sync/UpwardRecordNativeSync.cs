using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using static TalneLor.Sync.UpwardNativeSync;

namespace TalneLor.Sync;

/// <summary>
/// Drains one remote table as the customer modules of UpwardNativeSync do: pull a batch, apply
/// each record in its own Gestores transaction, confirm the applied ones, and go on while full
/// batches keep coming (at most SyncUpMaxRoundsPerCycle rounds). A record that cannot be applied is
/// logged and left pending; a remote failure is thrown, so the caller's module result reports it.
/// </summary>
public abstract class UpwardRecordNativeSync
{
    private readonly EngineOptions _options;
    protected readonly RemoteEngineClient _remoteEngine;
    protected readonly ILogger _logger;

    protected UpwardRecordNativeSync(EngineOptions options, RemoteEngineClient remoteEngine, ILogger logger)
    {
        _options = options;
        _remoteEngine = remoteEngine;
        _logger = logger;
    }

    protected async Task<int> DrainAsync(
        string table,
        string tenantCnpj,
        Func<NpgsqlConnection, NpgsqlTransaction, Dictionary<string, object?>, CancellationToken, Task<Dictionary<string, object?>?>> apply,
        CancellationToken cancellationToken)
    {
        var totalConfirmed = 0;
        var batchSize = Math.Max(5000, _options.BatchSize);
        for (var round = 0; round < Math.Max(1, _options.SyncUpMaxRoundsPerCycle); round++)
        {
            var batch = ParseSyncUpResult(await _remoteEngine.SyncUpAsync(table, batchSize, tenantCnpj, cancellationToken));
            if (!batch.Success)
                throw new InvalidOperationException($"{table}: RemoteEngine recusou sync/up.");
            if (batch.Records.Count == 0)
                return totalConfirmed;

            var confirmations = new List<Dictionary<string, object?>>();
            foreach (var record in batch.Records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (await ApplyInTransactionAsync(table, record, apply, cancellationToken) is { } confirmation)
                    confirmations.Add(confirmation);
            }

            // Confirming nothing would bring the same batch back endlessly.
            if (confirmations.Count == 0)
                throw new InvalidOperationException($"{table}: nenhum registro aplicado com sucesso no lote; interrompendo para evitar loop.");

            var confirmed = ExtractCustomerConfirmed(await _remoteEngine.ConfirmAsync(table, confirmations, tenantCnpj, cancellationToken));
            if (confirmed == 0)
                throw new InvalidOperationException($"{table}: RemoteEngine nao confirmou o lote; interrompendo para evitar loop.");

            totalConfirmed += confirmed;
            _logger.LogInformation("{Table}: {Confirmed} registro(s) confirmados no lote.", table, confirmed);
            if (batch.Records.Count < batchSize)
                return totalConfirmed;
        }

        _logger.LogInformation("{Table}: limite de rounds ascendentes atingido neste ciclo; continuara no proximo ciclo.", table);
        return totalConfirmed;
    }

    /// <summary>
    /// A null from apply, or a throw, rolls the record back and leaves it pending at the remote.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ApplyInTransactionAsync(
        string table,
        Dictionary<string, object?> record,
        Func<NpgsqlConnection, NpgsqlTransaction, Dictionary<string, object?>, CancellationToken, Task<Dictionary<string, object?>?>> apply,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString(_options.Gestores));
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var confirmation = await apply(connection, transaction, record, cancellationToken);
            if (confirmation is null)
                await transaction.RollbackAsync(cancellationToken);
            else
                await transaction.CommitAsync(cancellationToken);
            return confirmation;
        }
        catch (Exception ex)
        {
            await RollbackQuietlyAsync(transaction);
            _logger.LogError(ex, "{Table}: erro ao aplicar registro {RemoteId}.", table, ReadCustomerValue(record, "id"));
            return null;
        }
    }

    /// <summary>
    /// The records nested under key (an order's items, a promotion's products and branches).
    /// </summary>
    protected static IReadOnlyList<Dictionary<string, object?>> ReadChildren(Dictionary<string, object?> record, string key) =>
        ReadCustomerValue(record, key) is JsonElement { ValueKind: JsonValueKind.Array } children
            ? children.EnumerateArray()
                .Where(child => child.ValueKind == JsonValueKind.Object)
                .Select(child => JsonSerializer.Deserialize<Dictionary<string, object?>>(child.GetRawText())!)
                .ToList()
            : [];
}
