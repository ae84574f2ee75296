/*
 * Immutable positional records that carry sync data between components: a branch's identity and
 * sharing settings, one module's outcome, a cycle's totals, and a cycle preview.
 */
namespace TalneLor.Sync;

public sealed record BranchInfo(
    int CodFilial, string Cnpj, string RazaoSocial, string Fantasia);

public sealed record BranchSharing(
    int? FilialPrincipal, bool PrecoDiferenciado,
    bool PrecoServicoDiferenciado, bool SincronizarCustos);

/// <summary>
/// Error defaults to null, so a successful result can be built without passing it.
/// </summary>
public sealed record SyncModuleResult(
    string Module, string Table, int Records, bool Success,
    string? Error = null);

public sealed record SyncCycleSummary(
    int SuccessfulModules, int FailedModules, int Records,
    string Status, string? Error);

public sealed record SyncCyclePreview(
    bool WillRunFullDownSync, bool IsCargaGeralForThisTenant, string Status);
