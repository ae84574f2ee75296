/*
 * Immutable record pairing a connected flag and message with missing sequence-table names.
 */
namespace Core.Domain.Products;

public sealed record GestoresStatus(
    bool Connected,
    string Message,
    IReadOnlyList<string> MissingSequenceTables);
