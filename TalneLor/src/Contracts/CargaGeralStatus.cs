namespace TalneLor.Contracts;

/// <summary>
/// Full load state read from the remote engine; CurrentTenantCnpj is the tenant it is loading.
/// </summary>
public sealed record CargaGeralStatus(bool Success, bool InProgress, string? CurrentTenantCnpj);
