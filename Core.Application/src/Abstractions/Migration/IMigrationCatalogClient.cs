/*
 * Declares asynchronous lookups of migration query sets and their query versions, each
 * cancellable, with results typed by the domain catalog records.
 */
using Core.Domain.Migration;

namespace Core.Application.Abstractions.Migration;

public interface IMigrationCatalogClient
{
    /// <summary>
    /// Only the set listing is scoped by tenant id; the other lookups key on a query set key or a
    /// query version id.
    /// </summary>
    Task<IReadOnlyList<MigrationQuerySetCatalogItem>> GetAvailableQuerySetsAsync(string tenantId, CancellationToken cancellationToken);
    Task<MigrationQuerySetCatalogItem> GetQuerySetAsync(string querySetKey, CancellationToken cancellationToken);
    Task<IReadOnlyList<MigrationQueryDetail>> GetQueriesAsync(string querySetKey, CancellationToken cancellationToken);
    Task<MigrationQueryDetail> GetQueryDetailAsync(string queryVersionId, CancellationToken cancellationToken);
}
