/*
 * ICMS CFOP rules, each pairing a type letter with an in-state CFOP, an interstate CFOP and the
 * CST codes it covers, plus a fixed default table built through one helper.
 */
namespace Core.Domain.Settings;

public sealed record IcmsCfopRule
{
    public string Tipo { get; init; } = "V";

    public string CfopEstadual { get; init; } = string.Empty;

    public string CfopInterestadual { get; init; } = string.Empty;

    public IReadOnlyList<string> Csts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Rule never sets this, so every default rule keeps "S".
    /// </summary>
    public string Direcao { get; init; } = "S";
}

public static class DefaultIcmsCfopRules
{
    /// <summary>
    /// Sixteen rules, two per type letter: the first of each pair covers CSTs 000, 020, 040, 050
    /// and 090, the second 060, 051, 010 and 030, each with its own CFOP pair.
    /// </summary>
    public static IReadOnlyList<IcmsCfopRule> All { get; } =
    [
        Rule("C", "1102", "2102", "000", "020", "040", "050", "090"),
        Rule("C", "1403", "2403", "060", "051", "010", "030"),
        Rule("E", "1102", "2102", "000", "020", "040", "050", "090"),
        Rule("E", "1403", "2403", "060", "051", "010", "030"),
        Rule("V", "5102", "6102", "000", "020", "040", "050", "090"),
        Rule("V", "5405", "6405", "060", "051", "010", "030"),
        Rule("S", "5102", "6102", "000", "020", "040", "050", "090"),
        Rule("S", "5405", "6405", "060", "051", "010", "030"),
        Rule("T", "1152", "2152", "000", "020", "040", "050", "090"),
        Rule("T", "1409", "2409", "060", "051", "010", "030"),
        Rule("A", "5152", "6152", "000", "020", "040", "050", "090"),
        Rule("A", "5409", "6409", "060", "051", "010", "030"),
        Rule("D", "1202", "2202", "000", "020", "040", "050", "090"),
        Rule("D", "1411", "2411", "060", "051", "010", "030"),
        Rule("L", "5202", "6202", "000", "020", "040", "050", "090"),
        Rule("L", "5411", "6411", "060", "051", "010", "030")
    ];

    /// <summary>
    /// Builds one rule, taking the CSTs as loose trailing arguments through the params collection
    /// and storing them in Csts as passed.
    /// </summary>
    private static IcmsCfopRule Rule(
        string tipo,
        string cfopEstadual,
        string cfopInterestadual,
        params IReadOnlyList<string> csts) =>
        new()
        {
            Tipo = tipo,
            CfopEstadual = cfopEstadual,
            CfopInterestadual = cfopInterestadual,
            Csts = csts
        };
}
