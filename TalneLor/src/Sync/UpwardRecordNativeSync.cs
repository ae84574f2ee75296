using System.Text.Json;
using Microsoft.Extensions.Logging;
using Npgsql;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using static TalneLor.Sync.UpwardNativeSync;

namespace TalneLor.Sync;

/// <summary>
/// Drains one remote table through the customer modules' loop (UpwardNativeSync.DrainUpAsync),
/// each record applied in its own Gestores transaction. A record that cannot be applied is logged
/// and left pending; a remote failure is thrown, so the caller's module result reports it.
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

    protected Task<int> DrainAsync(
        string table,
        string tenantCnpj,
        Func<NpgsqlConnection, NpgsqlTransaction, Dictionary<string, object?>, CancellationToken, Task<Dictionary<string, object?>?>> apply,
        CancellationToken cancellationToken) =>
        DrainUpAsync(_remoteEngine, _logger, _options, table, tenantCnpj, (record, token) => ApplyInTransactionAsync(table, record, apply, token), cancellationToken);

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
