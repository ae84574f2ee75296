/*
 * Immutable, init-only records that carry the outcome of a core access check. CoreAccessValidation
 * holds the decision flags and messages, and nests a CoreAccessContext describing the user, the
 * tenant and store they act in, and what they may reach. OneAvailableTenant entries list the
 * tenants a user could choose. Every string and list property defaults to an empty value, so unset
 * fields are never null.
 */
namespace Core.Domain.One;

public sealed record OneAuthorizedCompany
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
}

public sealed record OneAvailableTenant
{
    public string TenantId { get; init; } = string.Empty;
    /// <summary>
    /// Null means no business group id was set, while BusinessGroupName still defaults to an empty
    /// string.
    /// </summary>
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
}

public sealed record CoreAccessValidation
{
    public bool Allowed { get; init; }
    /// <summary>
    /// Shares the "common" default with CoreAccessContext.AccessMode, but the two are separate
    /// properties and nothing here keeps them equal.
    /// </summary>
    public string AccessMode { get; init; } = "common";
    public bool RequiresTwoFactor { get; init; }
    public bool RequiresTenantSelection { get; init; }
    public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Nested objects start as fresh instances, so a validation built without them still exposes
    /// non-null Context and Capabilities.
    /// </summary>
    public CoreAccessContext Context { get; init; } = new();
    public CoreAccessCapabilities Capabilities { get; init; } = new();
}

public sealed record CoreAccessContext
{
    public string ProductCode { get; init; } = "CORE";
    public int OneUserId { get; init; }
    public string Email { get; init; } = string.Empty;
    public bool IsStaff { get; init; }
    public string AccessMode { get; init; } = "common";
    public string TenantId { get; init; } = string.Empty;
    public int? BusinessGroupId { get; init; }
    public string BusinessGroupName { get; init; } = string.Empty;
    public string PrincipalCnpj { get; init; } = string.Empty;
    public int? StoreId { get; init; }
    /// <summary>
    /// These three authorization lists are filled independently, and no code here checks that they
    /// agree with each other.
    /// </summary>
    public IReadOnlyList<string> AuthorizedCnpjs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> AuthorizedStoreIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<OneAuthorizedStore> AuthorizedStores { get; init; } = Array.Empty<OneAuthorizedStore>();
    public IReadOnlyList<OneAvailableTenant> AvailableTenants { get; init; } = Array.Empty<OneAvailableTenant>();
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public int? GestoresUserId { get; init; }
    public int? GestoresPersonId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string GestoresDisplayName { get; init; } = string.Empty;
}
