/*
 * Carries the engine's activation status with its store, tenant, token and sync settings as one
 * immutable record.
 */
namespace TalneLor.Contracts;

public sealed record EngineActivationState(
    bool IsActivated,
    int? StoreId,
    string? TenantCnpj,
    IReadOnlyList<string>? TenantCnpjs,
    string? EngineToken,
    DateTimeOffset? ActivatedAt,
    SyncOptions Sync,
    RemoteEngineActivationOptions? RemoteEngine,
    string? MachineId = null
);
