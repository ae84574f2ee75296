/*
 * Carries a computed commit plan for one import batch: row counts, branches, permission, required
 * sequence tables, blockers, warnings and planned actions. No logic lives here, so every value is
 * set by the caller through init.
 */
namespace Core.Domain.Imports;

public sealed record ImportBatchCommitPlan
{
    public string BatchId { get; init; } = string.Empty;

    public string Kind { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to this permission name unless the builder supplies another.
    /// </summary>
    public string RequiredPermission { get; init; } = "core:imports:commit";

    /// <summary>
    /// Set separately by the builder, not derived from Blockers here.
    /// </summary>
    public bool CanCommit { get; init; }

    public int TotalRows { get; init; }

    public int ValidRows { get; init; }

    public int ErrorRows { get; init; }

    public int OperationalBranch { get; init; }

    public int CadastroBranch { get; init; }

    public bool SharedCadastro { get; init; }

    public string GestoresLogin { get; init; } = string.Empty;

    public string AuditUser { get; init; } = string.Empty;

    /// <summary>
    /// Collection properties default to empty lists, so readers need no null check unless a caller
    /// initializes one to null.
    /// </summary>
    public IReadOnlyList<string> RequiredSequenceTables { get; init; } = [];

    public IReadOnlyList<string> MissingSequenceTables { get; init; } = [];

    public IReadOnlyList<string> Blockers { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public IReadOnlyList<ImportBatchCommitAction> Actions { get; init; } = [];
}

public sealed record ImportBatchCommitAction
{
    public string Code { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Row count for this action alone.
    /// </summary>
    public int AffectedRows { get; init; }
}
