/*
 * Immutable record types describing a database import preview job: the request that submits one,
 * the submission result with job id, status and query validation, a callback carrying returned
 * rows and per-row issues, and a batch acceptance result. They hold data only, with no behaviour;
 * non-nullable strings default to empty and lists to empty arrays, so an unset member reads as
 * empty rather than null.
 */
namespace Core.Domain.Migration;

public sealed record DatabaseImportPreviewJobRequest
{
    public string? IdempotencyKey { get; init; }

    public string QuerySetId { get; init; } = string.Empty;

    public int QueryVersion { get; init; }

    /// <summary>
    /// Defaults to "common" when the sender omits it; no other values are checked here.
    /// </summary>
    public string AccessMode { get; init; } = "common";

    public int? BusinessGroupId { get; init; }

    public int? TargetBusinessGroupId { get; init; }

    public string Cnpj { get; init; } = string.Empty;

    public int? StoreId { get; init; }

    public int? BranchId { get; init; }

    /// <summary>
    /// Null means no parameters were supplied, which differs from a JsonElement whose ValueKind is
    /// Null.
    /// </summary>
    public System.Text.Json.JsonElement? Parameters { get; init; }
}

public sealed record DatabaseImportPreviewJobResult
{
    public bool Submitted { get; init; }

    public string JobId { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to a fresh instance so readers never need a null check.
    /// </summary>
    public MigrationQueryValidationResultDto Query { get; init; } = new MigrationQueryValidationResultDto();
}

public sealed record DatabaseImportPreviewJobCallbackRequest
{
    public string QuerySetId { get; init; } = string.Empty;

    public string QueryVersionId { get; init; } = string.Empty;

    public int QueryVersion { get; init; }

    public string QueryChecksum { get; init; } = string.Empty;

    public string DatabaseType { get; init; } = string.Empty;

    public string ImportType { get; init; } = string.Empty;

    public System.Text.Json.JsonElement? Parameters { get; init; }

    /// <summary>
    /// Each row maps string keys to raw JSON values; an omitted list reads as zero rows.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, System.Text.Json.JsonElement>> Rows { get; init; } = Array.Empty<IReadOnlyDictionary<string, System.Text.Json.JsonElement>>();

    public IReadOnlyList<DatabaseImportPreviewJobIssue> Issues { get; init; } = Array.Empty<DatabaseImportPreviewJobIssue>();
}

public sealed record DatabaseImportPreviewJobIssue
{
    public int RowNumber { get; init; }

    public string Field { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

public sealed record DatabaseImportPreviewBatchResult
{
    public bool Accepted { get; init; }

    public string Status { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string BatchId { get; init; } = string.Empty;
}
