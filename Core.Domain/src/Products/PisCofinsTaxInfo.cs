namespace Core.Domain.Products;

/// <summary>
/// PIS/COFINS tax information for Brazilian tax compliance (NFe/NFCe)
/// </summary>
public sealed record PisCofinsTaxInfo
{
    // PIS - Entrada (Input)
    public string CstEntradaPis { get; init; } = string.Empty;
    
    // PIS - Saída (Output)
    public string CstSaidaPis { get; init; } = string.Empty;
    
    /// <summary>
    /// These rates are non-nullable and default to 0, so an unset rate cannot be told apart from an
    /// explicit zero rate.
    /// </summary>
    public decimal AliquotaEntradaPis { get; init; }
    public decimal AliquotaSaidaPis { get; init; }
    
    // COFINS - Entrada (Input)
    public string CstEntradaCofins { get; init; } = string.Empty;
    
    // COFINS - Saída (Output)
    public string CstSaidaCofins { get; init; } = string.Empty;
    
    public decimal AliquotaEntradaCofins { get; init; }
    public decimal AliquotaSaidaCofins { get; init; }
    
    // Revenue Nature
    public string NaturezaReceita { get; init; } = string.Empty;
    
    // Special Cases - SUFRAMA
    public string CstVendaSuframa { get; init; } = string.Empty;
    /// <summary>
    /// The SUFRAMA revenue nature is kept apart from NaturezaReceita, so free-zone sales can carry
    /// their own code; empty means none was filled.
    /// </summary>
    public string NaturezaReceitaSuframa { get; init; } = string.Empty;
    
    // Special Cases - Devolução (Return)
    public string CstDevolucaoFornecedor { get; init; } = string.Empty;
    public string CstDevolucaoCliente { get; init; } = string.Empty;
    /// <summary>
    /// Return operations have their own CSTs and nature code instead of reusing the purchase and
    /// sale ones.
    /// </summary>
    public string NaturezaReceitaDevolucao { get; init; } = string.Empty;
    
    // Pessoa Física (Individual)
    public string CstCompraPessoaFisica { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the entry and exit rates, these credit rates are nullable, so null marks "no rate
    /// given" as distinct from 0.
    /// </summary>
    public decimal? AliquotaCreditoPessoaFisicaPis { get; init; }
    public decimal? AliquotaCreditoPessoaFisicaCofins { get; init; }
    
    // Additional Compliance
    public string TipoCreditoPessoaJuridica { get; init; } = string.Empty; // 'Tipo Crédito Pessoa Jurídica'
    public string TipoCreditoPessoaFisica { get; init; } = string.Empty; // 'Tipo Crédito Pessoa Física'
    public string TipoCreditoDevolucao { get; init; } = string.Empty; // 'Tipo Crédito para operações de Devolução'
    
    // Description
    public string Description { get; init; } = string.Empty; // 'Descrição'
}
