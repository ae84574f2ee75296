/*
 * Immutable settings for a CSV import: the target branches, which optional data to bring in, and
 * the fallback group and subgroup names.
 */
namespace Core.Domain.Csv;

public sealed record CsvImportOptions
{
    public int Branch { get; init; }
    public int CadastroBranch { get; init; }
    public bool ImportGroupSubgroup { get; init; } = true;
    public bool ImportBrand { get; init; } = true;
    public bool ImportPrice { get; init; } = true;
    /// <summary>
    /// Stock import is the only switch that starts off by default.
    /// </summary>
    public bool ImportStock { get; init; }
    public bool IgnoreAlreadyRegistered { get; init; } = true;
    public string DefaultGroup { get; init; } = "GERAL";
    public string DefaultSubgroup { get; init; } = "GERAL";
}
