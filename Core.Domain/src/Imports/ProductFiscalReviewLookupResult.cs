/*
 * Pairs one imported product row from a batch with the product that a fiscal-review lookup query
 * returned, plus a found flag and a message.
 */
namespace Core.Domain.Imports;

public sealed record ProductFiscalReviewLookupResult
{
    public string BatchId { get; init; } = string.Empty;
    public int RowNumber { get; init; }
    public string Query { get; init; } = string.Empty;
    public Core.Domain.Products.ProductCandidate ImportedProduct { get; init; } = new();
    public Core.Domain.Products.ProductCandidate? LookupResult { get; init; }
    public bool Found { get; init; }
    public string Message { get; init; } = string.Empty;
}
