/*
 * Immutable record for a user's profile: identity, role and level, external ids, access and
 * two-factor flags, business group, and the permissions, stores and companies granted.
 */
namespace Core.Domain.One;

public sealed record OneUserInfo
{
    public int Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public string Level { get; init; } = string.Empty;
    /// <summary>
    /// Type defaults to "user" when not set, while the other strings default to empty.
    /// </summary>
    public string Type { get; init; } = "user";
    /// <summary>
    /// Two pairs of nullable ids sit side by side, and nothing here keeps them in step, so each
    /// holds only what was set.
    /// </summary>
    public int? GestoresUserId { get; init; }
    public int? IdUsuarioGestores { get; init; }
    public int? GestoresPersonId { get; init; }
    public int? IdPessoaGestores { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    /// <summary>
    /// Access defaults to allowed when not set, while both two-factor flags default to false.
    /// </summary>
    public bool OperationalAccessAllowed { get; init; } = true;
    public bool RequiresTwoFactor { get; init; }
    public bool TwoFactorVerified { get; init; }
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = [];
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = [];
    public IReadOnlyList<OneAuthorizedCompany> AuthorizedCompanies { get; init; } = [];
    public OneErpContext? ErpContext { get; init; }
}
