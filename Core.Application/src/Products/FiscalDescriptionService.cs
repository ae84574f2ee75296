/*
 * Builds short text descriptions of a product's ICMS and PIS/COFINS taxes from its tax info
 * records. Each builder collects labelled parts into a list, joins them with " - " and cuts the
 * result to 100 characters. Before that, codes are reduced to digits or to upper-cased text and
 * zero-padded to fixed widths. The class keeps no fields, so its methods can be called in any
 * order and one instance can be shared.
 */
using Core.Domain.Products;

namespace Core.Application.Products;

public sealed class FiscalDescriptionService
{
    /// <summary>
    /// The output CST is preferred over the CSOSN, and the text marks the taxation as unidentified
    /// when neither holds any digits. The FCP and CBenef parts are added in every case. Example:
    /// CstSaida "60", Fecp 2 and no cbenef give "ICMS CST 060 - ICMS ST RETIDO - FCP 2% - SEM
    /// BENEFICIO".
    /// </summary>
    public string BuildIcmsDescription(IcmsTaxInfo tax, string cbenef = "", string regime = "")
    {
        var parts = new List<string>();
        var cst = NormalizeTaxCode(tax.CstSaida, 3);
        var csosn = NormalizeTaxCode(tax.Csosn, 3);

        if (!string.IsNullOrWhiteSpace(cst))
        {
            parts.Add($"ICMS CST {cst}");
            parts.Add(IcmsTaxText(cst));
        }
        else if (!string.IsNullOrWhiteSpace(csosn))
        {
            parts.Add($"ICMS CSOSN {csosn}");
            parts.Add(IcmsTaxText(csosn));
        }
        else
        {
            parts.Add("ICMS");
            parts.Add("TRIBUTACAO NAO IDENTIFICADA");
        }

        // The 0.#### format drops trailing zeros and keeps at most four decimals.
        parts.Add(tax.Fecp == 0 ? "SEM FCP" : $"FCP {tax.Fecp:0.####}%");
        parts.Add(string.IsNullOrWhiteSpace(cbenef) ? "SEM BENEFICIO" : $"CBenef {cbenef.Trim().ToUpperInvariant()}");

        return Shorten(parts.Count == 0 ? "ICMS MonitorFiscal" : string.Join(" - ", parts), 100);
    }

    /// <summary>
    /// Both CSTs default to "00" when they have no digits, and the entry CST falls back to the exit
    /// CST first. The revenue nature is padded or cut to three characters. Zero rates are left out.
    /// Example: CstSaidaPis "1", an empty entry CST, PIS 2, COFINS 9 and an empty NaturezaReceita
    /// give "PIS/COFINS CST 01 - PIS 2% - COFINS 9% - Nat 000 - Ent 01".
    /// </summary>
    public string BuildPisCofinsDescription(PisCofinsTaxInfo tax)
    {
        var cst = TaxCodeOrDefault(tax.CstSaidaPis, 2);
        var cstEntrada = TaxCodeOrDefault(tax.CstEntradaPis, 2, cst);
        var natReceita = TextCodeOrDefault(tax.NaturezaReceita, 3);
        var parts = new List<string>();

        AddPart(parts, cst, "PIS/COFINS CST ");
        AddPercentPart(parts, tax.AliquotaSaidaPis, "PIS ");
        AddPercentPart(parts, tax.AliquotaSaidaCofins, "COFINS ");
        AddPart(parts, natReceita, "Nat ");
        AddPart(parts, cstEntrada, "Ent ");

        return Shorten(parts.Count == 0 ? "PIS/COFINS MonitorFiscal" : string.Join(" - ", parts), 100);
    }

    private static void AddPart(List<string> parts, string value, string prefix)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add($"{prefix}{value.Trim()}");
        }
    }

    private static void AddPercentPart(List<string> parts, decimal value, string prefix)
    {
        if (value == 0)
        {
            return;
        }

        parts.Add($"{prefix}{value:0.####}%");
    }

    /// <summary>
    /// Strips every non-digit and left-pads the rest with zeros to size, returning null when no
    /// digits remain. Longer codes are not cut, so "1234" with size 3 stays "1234".
    /// </summary>
    private static string? NormalizeTaxCode(string? value, int size)
    {
        var digits = OnlyDigits(value);
        return string.IsNullOrWhiteSpace(digits) ? null : digits.PadLeft(size, '0');
    }

    /// <summary>
    /// Tries the value, then the fallback, then a run of zeros of the given length, so the result
    /// is never null or blank.
    /// </summary>
    private static string TaxCodeOrDefault(string value, int length, string? fallback = null)
    {
        return NormalizeTaxCode(value, length) ?? NormalizeTaxCode(fallback, length) ?? new string('0', length);
    }

    /// <summary>
    /// Text codes keep their letters: they are trimmed and upper-cased, then shorter ones are
    /// zero-padded and longer ones cut to the length. With length 3, "12" becomes "012" and "abcd1"
    /// becomes "ABC". Blank input falls through to the fallback and then to zeros.
    /// </summary>
    private static string TextCodeOrDefault(string value, int length, string? fallback = null)
    {
        var normalized = NormalizeTextCode(value);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized.Length <= length ? normalized.PadLeft(length, '0') : normalized[..length];
        }

        normalized = NormalizeTextCode(fallback);
        return !string.IsNullOrWhiteSpace(normalized)
            ? normalized.Length <= length ? normalized.PadLeft(length, '0') : normalized[..length]
            : new string('0', length);
    }

    private static string? NormalizeTextCode(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
    }

    private static string OnlyDigits(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// CST and CSOSN codes share this one lookup after padding to three digits. Any code that is
    /// not listed gets a generic label.
    /// </summary>
    private static string IcmsTaxText(string taxCode)
    {
        return taxCode switch
        {
            "000" => "TRIBUTADO INTEGRALMENTE",
            "010" => "TRIBUTADO COM ST",
            "020" => "REDUCAO DE BASE",
            "030" => "ISENTA OU NAO TRIBUTADA COM ST",
            "040" => "ISENTO",
            "041" => "NAO TRIBUTADO",
            "050" => "SUSPENSAO",
            "051" => "DIFERIMENTO",
            "060" => "ICMS ST RETIDO",
            "070" => "REDUCAO DE BASE COM ST",
            "090" => "OUTRAS",
            "101" => "SIMPLES COM CREDITO",
            "102" => "SIMPLES SEM CREDITO",
            "103" => "SIMPLES ISENCAO FAIXA RECEITA",
            "201" => "SIMPLES COM CREDITO E ST",
            "202" or "203" => "SIMPLES SEM CREDITO COM ST",
            "300" => "IMUNE",
            "400" => "NAO TRIBUTADA PELO SIMPLES",
            "500" => "ICMS ST RETIDO",
            "900" => "OUTRAS",
            _ => "TRIBUTACAO ICMS"
        };
    }

    /// <summary>
    /// Longer text is cut to its first length characters, and shorter text is returned unchanged.
    /// </summary>
    private static string Shorten(string text, int length)
    {
        return text.Length <= length ? text : text[..length];
    }
}
