/*
 * Defines immutable, init-only records that describe catalog query sets and their versioned query
 * details, plus static sets of recognised import types, database types and executable statuses.
 * String properties default to empty strings rather than null. The lookup sets compare
 * case-insensitively, so values such as "PostgreSQL" and "postgresql" match the same entry.
 */
namespace Core.Domain.Migration;

public sealed record MigrationQuerySetCatalogItem
{
    public string QuerySetId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public int CurrentVersion { get; init; }
    public string Status { get; init; } = string.Empty;
}

public sealed record MigrationQueryDetail
{
    public string ContractVersion { get; init; } = string.Empty;
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int Version { get; init; }
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a fresh empty instance, so the nested ERP info is non-null even when it is never
    /// assigned.
    /// </summary>
    public LegacyErpQueryInfo LegacyErp { get; init; } = new();
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public string Sql { get; init; } = string.Empty;
    /// <summary>
    /// Schemas are held as untyped objects, and this record does not constrain their shape.
    /// </summary>
    public object? ParametersSchema { get; init; }
    public object? OutputSchema { get; init; }
    public object? MappingSchema { get; init; }
    public int TimeoutSeconds { get; init; }
    public int MaxRowsPreview { get; init; }
    public string Checksum { get; init; } = string.Empty;
    public DateTimeOffset? PublishedAt { get; init; }
}

public sealed record LegacyErpQueryInfo
{
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string VersionLabel { get; init; } = string.Empty;
}

public sealed record MigrationQueryParameter
{
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public bool Required { get; init; }
    public object? DefaultValue { get; init; }
}

public sealed record MigrationQueryOutputField
{
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public bool Required { get; init; }
}

public static class MigrationImportTypes
{
    /// <summary>
    /// OrdinalIgnoreCase makes Contains("PRODUCTS") return true, matching by code units without
    /// culture rules.
    /// </summary>
    public static readonly ISet<string> Supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "products",
        "customers",
        "suppliers",
        "payables",
        "receivables",
        "productPackages",
    };
}

public static class MigrationDatabaseTypes
{
    public static readonly ISet<string> Supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "postgresql",
        "mysql",
        "firebird",
        "sqlserver",
    };
}

public static class MigrationQueryStatuses
{
    public const string Published = "published";
    public const string Active = "active";

    /// <summary>
    /// Executable holds the two status constants above. A query whose Status is either one, in any
    /// letter case, passes a Contains check, while any other value, such as the default empty
    /// string, does not.
    /// </summary>
    public static readonly ISet<string> Executable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Published,
        Active,
    };
}
