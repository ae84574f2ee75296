/*
 * Carries the values for creating an import batch as an immutable record. Its properties are
 * init-only, so they are set in an object initializer or copied with a with-expression. Two
 * requests compare equal when all of their property values match.
 */
using System;
using System.Text.Json;

namespace Core.Domain.Imports;

public record ImportBatchCreateRequest
{
    public string Kind { get; init; } = string.Empty;
    /// <summary>
    /// Source defaults to "csv" and AccessMode to "common" when the initializer leaves them unset.
    /// The other strings default to empty, not null.
    /// </summary>
    public string Source { get; init; } = "csv";
    public string FileName { get; init; } = string.Empty;
    public string AccessMode { get; init; } = "common";
    /// <summary>
    /// Unlike the nullable ids below, an unset value here reads as 0 rather than null.
    /// </summary>
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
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
    /// The record does not enforce any relation between these three counts.
    /// </summary>
    public int TotalRows { get; init; }
    public int ValidRows { get; init; }
    public int ErrorRows { get; init; }
    /// <summary>
    /// Left unset, this is default(JsonElement), whose ValueKind is Undefined, and reading its
    /// contents throws InvalidOperationException.
    /// </summary>
    public JsonElement Preview { get; init; }
    public string MigrationJobId { get; init; } = string.Empty;
    public string LegacyErpId { get; init; } = string.Empty;
    public string LegacyErpVersionId { get; init; } = string.Empty;
    public string LegacyErpName { get; init; } = string.Empty;
    public string LegacyErpVersionLabel { get; init; } = string.Empty;
    public string QueryContractVersion { get; init; } = string.Empty;
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int? QueryVersion { get; init; }
    public string QueryChecksum { get; init; } = string.Empty;
    public DateTimeOffset? QueryPublishedAt { get; init; }
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an absent value is null, unlike Preview.
    /// </summary>
    public JsonElement? Parameters { get; init; }
}
