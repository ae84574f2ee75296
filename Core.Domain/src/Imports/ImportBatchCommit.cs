/*
 * Holds the audit record written when an import batch is committed, and maps free-form import kind
 * text to a fixed set of canonical kind names. The audit record carries outcome, timestamp, user
 * identities and branches, and Normalize rejects any kind outside the supported set.
 */
namespace Core.Domain.Imports;

public sealed record ImportBatchCommitAudit
{
    public string Status { get; init; } = string.Empty;
    public string BatchStatus { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time when the record is constructed, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset CommittedAt { get; init; } = DateTimeOffset.UtcNow;
    public int OneUserId { get; init; }
    public string OneUserEmail { get; init; } = string.Empty;
    public int? GestoresUserId { get; init; }
    public string GestoresLogin { get; init; } = string.Empty;
    public string AuditUser { get; init; } = string.Empty;
    public int OperationalBranch { get; init; }
    public int CadastroBranch { get; init; }
}

public static class ImportBatchKinds
{
    public const string Products = "products";
    public const string Customers = "customers";
    public const string Suppliers = "suppliers";
    public const string Payables = "payables";
    public const string Receivables = "receivables";
    public const string ProductPackages = "productPackages";

    /// <summary>
    /// Null becomes empty, then input is trimmed and lowercased, so " Product " yields "products";
    /// empty or unknown input throws.
    /// </summary>
    public static string Normalize(string kind)
    {
        return (kind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "product" or Products => Products,
            "customer" or Customers => Customers,
            "supplier" or Suppliers => Suppliers,
            "payable" or Payables => Payables,
            "receivable" or Receivables => Receivables,
            "productpackage" or "productpackages" or "product-packages" => ProductPackages,
            _ => throw new InvalidOperationException($"Tipo de importacao nao suportado: {kind}."),
        };
    }
}
