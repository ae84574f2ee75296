namespace Core.Domain.Products;

/// <summary>
/// Marca de um produto.
/// </summary>
public sealed record ProductBrand
{
    /// <summary>
    /// Brand carries both a long Id and an int Code; they are separate fields.
    /// </summary>
    public long Id { get; init; }
    public int Code { get; init; }
    public string Description { get; init; } = string.Empty;
}
