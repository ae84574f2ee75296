/*
 * Records for a remote engine job exchange. A ticket request carries tenant, user, capability and
 * query-version fields, and a ticket is returned for it. That ticket is paired with a job in a
 * submission. The outcome comes back as a result with a status, a message and an optional JSON
 * payload.
 */
using System;
using System.Text.Json;

namespace Core.Domain.RemoteEngine;

public sealed record RemoteEngineJobTicketRequest
{
    public string ProductCode { get; init; } = "CORE";
    /// <summary>
    /// Unset required strings default to empty rather than null, so callers should test for
    /// emptiness.
    /// </summary>
    public string JobId { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string AccessMode { get; init; } = "common";
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public bool StaffCrossTenantAccess { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = "preview";
    public string? QuerySetId { get; init; }
    public int? QueryVersion { get; init; }
    public string? QueryVersionId { get; init; }
    public string? QueryChecksum { get; init; }
    public string? DatabaseType { get; init; }
    public string? ImportType { get; init; }
}

public sealed record RemoteEngineJobTicket
{
    public string Ticket { get; init; } = string.Empty;
    /// <summary>
    /// Stays null when no expiry is supplied.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public string Jti { get; init; } = string.Empty;
}

public sealed record RemoteEngineJobSubmission
{
    /// <summary>
    /// Defaults to a new request instance, so Job is non-null unless a caller assigns null.
    /// </summary>
    public RemoteEngineJobRequest Job { get; init; } = new();
    public string Ticket { get; init; } = string.Empty;
}

public sealed record RemoteEngineJobResult
{
    public string JobId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Null when no payload is returned. Otherwise it holds raw JSON that is not bound to any type.
    /// </summary>
    public JsonElement? Result { get; init; }
}
