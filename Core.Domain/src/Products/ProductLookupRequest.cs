/*
 * Immutable product lookup input with defaults for Saida, CnpjEmpresa and Branch.
 */
namespace Core.Domain.Products;

public sealed record ProductLookupRequest(
    string Query,
    string UfSaida,
    string Saida = "SNC",
    string? CnpjEmpresa = null,
    int Branch = 0
);
