/*
 * Immutable records for a migration catalog request and its answer. The filter picks the product,
 * business group, Cnpj, access mode, database type and import type. The response repeats product
 * and access mode, names the target group, and nests legacy ERPs, each with versions that list
 * supported database types and query sets. Strings default to empty or to fixed codes, and lists
 * default to empty arrays, so an unset member is never null.
 */
namespace Core.Domain.Migration;

public sealed record MigrationCatalogFilter
{
    public string ProductCode { get; init; } = "CORE";

    /// <summary>
    /// Nullable, so a filter can leave the business group unset rather than sending a zero id.
    /// </summary>
    public int? BusinessGroupId { get; init; }

    public string Cnpj { get; init; } = string.Empty;

    /// <summary>
    /// Same default as MigrationCatalogResponse.AccessMode, so a default filter and a default
    /// response agree.
    /// </summary>
    public string AccessMode { get; init; } = "common";

    public string DatabaseType { get; init; } = string.Empty;

    public string ImportType { get; init; } = string.Empty;
}

public sealed record MigrationCatalogResponse
{
    public string ContractVersion { get; init; } = string.Empty;

    public string ProductCode { get; init; } = "CORE";

    public string AccessMode { get; init; } = "common";

    public MigrationCatalogTarget Target { get; init; } = new();

    /// <summary>
    /// Shared empty array: callers can enumerate without a null check unless an init sets null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<LegacyErpCatalogItem> Erps { get; init; } = Array.Empty<LegacyErpCatalogItem>();
}

public sealed record MigrationCatalogTarget
{
    public int? BusinessGroupId { get; init; }

    public string BusinessGroupName { get; init; } = string.Empty;

    public string Cnpj { get; init; } = string.Empty;
}

public sealed record LegacyErpCatalogItem
{
    public string LegacyErpId { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<LegacyErpVersionCatalogItem> Versions { get; init; } = Array.Empty<LegacyErpVersionCatalogItem>();
}

public sealed record LegacyErpVersionCatalogItem
{
    public string LegacyErpVersionId { get; init; } = string.Empty;

    public string VersionLabel { get; init; } = string.Empty;

    public IReadOnlyList<string> SupportedDatabaseTypes { get; init; } = Array.Empty<string>();

    public IReadOnlyList<MigrationQuerySetCatalogItem> QuerySets { get; init; } = Array.Empty<MigrationQuerySetCatalogItem>();
}
