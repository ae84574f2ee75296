/*
 * Describes a stored import batch: the creation request's fields plus an identifier, a status,
 * timestamps and the latest commit's outcome, all init-only, so any change needs a with copy.
 */
namespace Core.Domain.Imports;

public sealed record ImportBatchRecord : ImportBatchCreateRequest
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, and a fresh value is generated unless an
    /// initializer supplies one.
    /// </summary>
    public string BatchId { get; init; } = Guid.NewGuid().ToString("N");

    public string Status { get; init; } = "preview_ready";

    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// This reads the clock separately from CreatedAt, so the two defaults may differ slightly.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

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
