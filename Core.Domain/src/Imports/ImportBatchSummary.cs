/*
 * Holds a read-only snapshot of one import batch: its identity, status, access scope, tenant and
 * store context, row counts, query metadata, timestamps and the outcome of its last commit. Every
 * property is init-only, so values are set when the record is created and changed only by building
 * a copy with a with expression. Record semantics give value equality across all properties.
 */
namespace Core.Domain.Imports;

public sealed record ImportBatchSummary
{
    public string BatchId { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    /// <summary>
    /// Source becomes "csv" when an initializer leaves it out.
    /// </summary>
    public string Source { get; init; } = "csv";
    public string FileName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// AccessMode becomes "common" when it is not set.
    /// </summary>
    public string AccessMode { get; init; } = "common";
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    /// <summary>
    /// Nullable ids stay null when not set, which keeps them distinct from a real zero id.
    /// </summary>
    public int? BusinessGroupId { get; init; }
    public int? OriginBusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    /// <summary>
    /// The record does not check that ValidRows plus ErrorRows matches TotalRows.
    /// </summary>
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    /// <summary>
    /// Nullable strings from here on default to null, while the non-nullable strings above default
    /// to empty.
    /// </summary>
    public string? MigrationJobId { get; init; }
    public string? LegacyErpName { get; init; }
    public string? LegacyErpVersionLabel { get; init; }
    public string? QueryContractVersion { get; init; }
    public string? QuerySetId { get; init; }
    public string? QueryVersionId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryChecksum { get; init; }
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
    /// <summary>
    /// An unset CreatedAt or UpdatedAt holds default(DateTimeOffset), not null.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// LastCommitAt stays null when no commit has been recorded, while the LastCommit strings
    /// default to empty.
    /// </summary>
    public DateTimeOffset? LastCommitAt { get; init; }
    public string LastCommitStatus { get; init; } = string.Empty;
    public string LastCommitMessage { get; init; } = string.Empty;
    public int? LastCommitOneUserId { get; init; }
    public string LastCommitOneUserEmail { get; init; } = string.Empty;
    public int? LastCommitGestoresUserId { get; init; }
    public string LastCommitGestoresLogin { get; init; } = string.Empty;
    public string LastCommitAuditUser { get; init; } = string.Empty;
    public int? LastCommitOperationalBranch { get; init; }
    public int? LastCommitCadastroBranch { get; init; }
}
