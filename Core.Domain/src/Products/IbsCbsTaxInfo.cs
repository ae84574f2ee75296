namespace Core.Domain.Products;

/// <summary>
/// IBS/CBS tax information for Reforma Tributária compliance (NFe/NFCe)
/// </summary>
public sealed record IbsCbsTaxInfo
{
    // Basic identification
    public string UfOrigem { get; init; } = string.Empty;
    public string CstIbsCbs { get; init; } = string.Empty;
    public string Classtrib { get; init; } = string.Empty;
    
    // IBS (Imposto sobre Bens e Serviços) - State and municipal taxes
    public decimal? AliqIbsEstadual { get; init; }
    /// <summary>
    /// Every IBS/CBS rate and reduction is nullable, so null means not informed, which is distinct
    /// from a 0 rate.
    /// </summary>
    public decimal? ReducaoIbsEstadual { get; init; }
    public decimal? AliqIbsMunicipal { get; init; }
    public decimal? ReducaoIbsMunicipal { get; init; }
    
    // CBS (Contribuição sobre Bens e Serviços) - Federal tax
    public decimal? AliqCbs { get; init; }
    public decimal? ReducaoCbs { get; init; }
    
    // Regime and classification
    public string Cstreg { get; init; } = string.Empty;
    /// <summary>
    /// Regime codes default to empty, never null, unless explicitly set to null.
    /// </summary>
    public string Cclasstribreg { get; init; } = string.Empty;
    
    // Effective rates for regime
    public decimal? Paliqefetregibsuf { get; init; }
    /// <summary>
    /// Effective regime rates are stored separately from the base rates and reductions above, not
    /// computed from them here.
    /// </summary>
    public decimal? Paliqefetregibsmun { get; init; }
    public decimal? Paliqefetregcbs { get; init; }
    
    // NFe specific fields
    public IbsCbsNfeTaxInfo? Nfe { get; init; }
    
    // NFCe specific fields  
    public IbsCbsNfceTaxInfo? Nfce { get; init; }
    
    // Description
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// IBS/CBS details that apply only to NFe.
/// </summary>
public sealed record IbsCbsNfeTaxInfo;

/// <summary>
/// IBS/CBS details that apply only to NFCe.
/// </summary>
public sealed record IbsCbsNfceTaxInfo;
