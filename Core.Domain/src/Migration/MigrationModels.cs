/*
 * Immutable, init-only records carry migration data: the result of validating one query version, a
 * request to validate a remote engine job ticket, and the outcome returned for that ticket. Unset
 * strings default to empty and the issue list defaults to an empty array, so readers never see
 * null there.
 */
namespace Core.Domain.Migration;

public sealed record MigrationQueryValidationResultDto
{
    public string QuerySetId { get; init; } = string.Empty;
    public string QueryVersionId { get; init; } = string.Empty;
    public int Version { get; init; }
    public string DatabaseType { get; init; } = string.Empty;
    public string ImportType { get; init; } = string.Empty;
    public string Checksum { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here links IsValid to Issues, so an invalid result can still carry an empty list.
    /// </summary>
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Issues { get; init; } = Array.Empty<string>();
}

public sealed record RemoteEngineJobTicketValidationRequest
{
    public string JobId { get; init; } = string.Empty;
    /// <summary>
    /// A request that sets only JobId asks for the legacy database extract preview capability in
    /// preview mode.
    /// </summary>
    public string Capability { get; init; } = RemoteEngineMigrationCapability.MigrationLegacyDatabaseExtractPreview;
    public string Mode { get; init; } = RemoteEngineMigrationMode.Preview;
}

public sealed record RemoteEngineJobTicketValidation
{
    public bool Valid { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// ProductCode and AccessMode start from shared constants, while Capability and Mode here start
    /// empty.
    /// </summary>
    public string ProductCode { get; init; } = MigrationProductCodes.Core;
    public string JobId { get; init; } = string.Empty;
    public string AccessMode { get; init; } = MigrationAccessModes.Common;
    public bool TwoFactorVerified { get; init; }
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    /// <summary>
    /// Nullable ids stay null when absent, so zero stays a distinct value.
    /// </summary>
    public int? BusinessGroupId { get; init; }
    public int? TargetBusinessGroupId { get; init; }
    public string Cnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public int? BranchId { get; init; }
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;
    public MigrationQueryDetail? Query { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
