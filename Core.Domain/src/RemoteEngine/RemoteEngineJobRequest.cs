/*
 * Immutable record describing one job sent to a remote engine: tenant scope, requesting user,
 * capability, mode, payload or payload reference, and the query version it targets.
 */
using System.Text.Json;

namespace Core.Domain.RemoteEngine;

public sealed record RemoteEngineJobRequest
{
    /// <summary>
    /// Each instance gets its own 32-character hex GUID (format N), and the two keys are generated
    /// separately, so a retry keeps its IdempotencyKey only if the caller copies it.
    /// </summary>
    public string JobId { get; init; } = Guid.NewGuid().ToString("N");
    public string IdempotencyKey { get; init; } = Guid.NewGuid().ToString("N");
    public string ProductCode { get; init; } = "CORE";
    public string AccessMode { get; init; } = "common";
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int RequestedByOneUserId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = "preview";
    public string? PayloadRef { get; init; }
    public JsonElement? Payload { get; init; }
    public string QuerySetId { get; init; } = string.Empty;
    public int? QueryVersion { get; init; }
    public string QueryVersionId { get; init; } = string.Empty;
    public string QueryChecksum { get; init; } = string.Empty;
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    /// <summary>
    /// Taken in UTC when the instance is built; ExpiresAt stays null unless set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; init; }
}
