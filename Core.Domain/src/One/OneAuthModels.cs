namespace Core.Domain.One;

/// <summary>Payload do login.</summary>
public sealed record OneLoginRequest
{
    public string Email { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    /// <summary>
    /// The context fields are nullable, so a login can be sent without any ERP context.
    /// </summary>
    public string? TenantId { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? StoreId { get; init; }
    public string? Cnpj { get; init; }
}

/// <summary>Payload da verificação de dois fatores.</summary>
public sealed record OneTwoFactorVerifyRequest
{
    /// <summary>
    /// The two-factor code is a string, so leading zeros survive serialization.
    /// </summary>
    public string Code { get; init; } = string.Empty;
}

/// <summary>Payload que carrega os IDs do contexto ERP.</summary>
public sealed record OneContextRequest
{
    public string? TenantId { get; init; }
    public int? BusinessGroupId { get; init; }
    public int? StoreId { get; init; }
    public string? Cnpj { get; init; }
}

/// <summary>
/// Resposta de autenticação. Quando <see cref="RequiresTwoFactor"/> é true, o
/// challenge vem em <see cref="TwoFactor"/>.
/// </summary>
public sealed record OneAuthResponse
{
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// When true, the tokens may still be empty and the challenge is read from TwoFactor.
    /// </summary>
    public bool RequiresTwoFactor { get; init; }
    public OneTwoFactorChallenge? TwoFactor { get; init; }
    public OneUserInfo? User { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<OneLicensedApp> LicensedApps { get; init; } = [];
    /// <summary>
    /// Always non-null; a fresh context is built when none is set.
    /// </summary>
    public OneErpContext ErpContext { get; init; } = new();
}
