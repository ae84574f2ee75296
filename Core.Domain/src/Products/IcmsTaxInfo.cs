/*
 * Holds ICMS tax settings for a product as an immutable record whose properties can only be set in
 * object initializers; two instances compare equal when every property matches.
 */
namespace Core.Domain.Products;

/// <summary>
/// Information about the ICMS tax.
/// </summary>
public sealed record IcmsTaxInfo 
{
    /// <summary>
    /// Every string property defaults to an empty string rather than null, so text fields left out
    /// of an initializer need no null check.
    /// </summary>
    public string UfOrigem { get; init; } = string.Empty;
    public string UfDestino { get; init; } = string.Empty;
    public string Cfop { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public int? IdSubTipo { get;init; }
    public string CstSaida { get; init; } = string.Empty;
    public string Csosn { get; init; } = string.Empty;
    public decimal AliquotaSaida { get; init; }
    public decimal ReducaoSaida { get; init; }
    public decimal AliquotaSt { get; init; }
    public decimal ReducaoSt { get; init; }
    public decimal Fecp { get; init; }
    public decimal FecpSt { get;init; }
    public string Modbc { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the non-nullable decimals, which default to zero, these stay null when unset, so an
    /// unset value can be told apart from zero.
    /// </summary>
    public decimal? AliquotaIcmsDiferido { get; init; }
    public decimal? AliquotaIcmsMonofasico { get; init; }
    public string CcredPresumido { get; init; } = string.Empty;
    public decimal? PercentualCredPresumido { get; init; }
    public string CalcularIcmsDesonerado { get; init; } = string.Empty;
    public string CstEntrada { get; init; } = string.Empty;
    public decimal AliquotaEntrada { get; init; }
    public decimal ReducaoEntrada { get; init; }
    public string TipoMva { get; init; } = string.Empty;
    public decimal Mva { get; init; }
    /// <summary>
    /// These dates are plain strings, and no format is checked here.
    /// </summary>
    public string MvaDataInicio { get; init; } = string.Empty;
    public string MvaDataFim { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
};
