/*
 * Immutable branch record holding identity, legal, location and tax-regime fields, set only
 * through object initializers.
 */
namespace Core.Domain.Products;

/// <summary>
/// Filial/Estabelecimento que contém o produto selecionado.
/// </summary>
public sealed record ProductBranch
{
    public int Code { get; init; }
    /// <summary>
    /// Every string property defaults to empty rather than null, and Code defaults to zero when not
    /// set.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string LegalName { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;

    public string TaxRegime { get; init; } = string.Empty;
}
