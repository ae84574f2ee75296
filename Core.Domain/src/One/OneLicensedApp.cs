/*
 * Immutable record for one licensed application: its product identity and codes, status,
 * license-control settings and the stores it is licensed for.
 */
namespace Core.Domain.One;

public sealed record OneLicensedApp
{
    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string AppCode { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string LicenseControlMode { get; init; } = string.Empty;
    public bool RequiresDeviceActivation { get; init; }
    /// <summary>
    /// Null means no contracted quantity was set, which is distinct from zero.
    /// </summary>
    public int? ContractedQuantity { get; init; }
    /// <summary>
    /// Defaults to an empty list when not set, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<OneLicensedStore> Stores { get; init; } = [];
}
