namespace Core.Domain.Products;

/// <summary>
/// A product found for an imported row; an empty candidate stands for "nothing imported yet".
/// </summary>
public sealed record ProductCandidate;
