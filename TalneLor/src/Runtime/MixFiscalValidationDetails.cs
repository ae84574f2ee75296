/*
 * Turns a fiscal validation message into a validation kind, a sorted list of the field names it
 * mentions, and a flag for output that could not be fully read. Read matches known phrases to pick
 * the kind, then parses the field list after a marker phrase and colon. Only names found in
 * MixFiscalLocalDiagnosticRules.FiscalFields are kept. Subject takes Read's validation and fields
 * values and maps them to a tax group.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Garrobex.Integration;

namespace TalneLor.Runtime;

internal static class MixFiscalValidationDetails
{
    public static (string Fields, string Validation, bool TruncatedOrUnstructured) Read(
        string text,
        string code,
        string? currentCode)
    {
        // The first matching phrase wins, so the order of these tests sets priority. The code
        // parameter is checked only when no phrase matched; otherwise the kind is empty.
        var validation = text.Contains("FillMissingIcmsRequiredValuesFromCurrentAsync", StringComparison.Ordinal) ? "icms_required_values"
            : text.Contains("IbsCbsPercentColumns", StringComparison.Ordinal) ? "ibs_required_values"
            : text.Contains("ValidateProvidedRates", StringComparison.Ordinal) || text.Contains("percentuais entre 0 e 100", StringComparison.Ordinal) ? "percentage_range"
            : text.Contains("foi informado um valor negativo", StringComparison.Ordinal) ? "negative_tax_value"
            : text.Contains("foram recebidos valores conflitantes", StringComparison.Ordinal) ? "conflicting_values"
            : text.Contains("valores consistentes para", StringComparison.Ordinal) ? "alias_conflict"
            : text.Contains("modelo de documento IBS/CBS", StringComparison.Ordinal) ? "ibs_document_model"
            : text.Contains("de aplica", StringComparison.Ordinal) && text.Contains("IBS/CBS", StringComparison.Ordinal) ? "ibs_application_context"
            : text.Contains("identificador v", StringComparison.Ordinal) && text.Contains("para", StringComparison.Ordinal) ? "integer_value"
            : text.Contains("valor num", StringComparison.Ordinal) && text.Contains("para", StringComparison.Ordinal) ? "decimal_value"
            : code == "unsupported_fields" ? "unsupported_fields"
            : code == "identity" ? "expected_identity_context"
            : "";
        var marker = text.IndexOf("atendidos por esta", StringComparison.Ordinal);
        if (marker < 0) marker = text.IndexOf("trouxe todos os dados necess", StringComparison.Ordinal);
        // Without a marker there is no field list to parse; only the IBS document model kind still
        // gets a fixed field.
        if (marker < 0) return (validation == "ibs_document_model" ? "tipo_documento" : "", validation, false);
        var colon = text.IndexOf(':', marker);
        if (colon < 0) return ("", validation, false);
        // Keeps the text after the colon and cuts it at ". O item", so later sentences do not add
        // field names.
        var source = text[(colon + 1)..];
        var terminal = source.IndexOf(". O item", StringComparison.Ordinal);
        if (terminal >= 0) source = source[..terminal];
        // Tokens are lowercased, filtered to known fields, deduplicated and sorted ordinally, so
        // "cfop, CFOP, aliq" yields just "cfop" if only cfop is known.
        var parsed = FieldToken.Matches(source.ToLowerInvariant())
            .Select(m => m.Groups[1].Value)
            .Where(MixFiscalLocalDiagnosticRules.FiscalFields.Contains)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
        // For unsupported_fields, any comma-separated part that is not a known field marks the
        // result as not fully parsed.
        var truncated = code == "unsupported_fields" && source.Split(',').Any(part => !MixFiscalLocalDiagnosticRules.FiscalFields.Contains(part.Trim().ToLowerInvariant()));
        // An empty parse counts as not fully read too, except for kinds whose messages carry no
        // field list.
        if (!truncated)
            truncated = parsed.Length == 0 && validation is not ("percentage_range" or "negative_tax_value"
                or "conflicting_values" or "ibs_document_model" or "ibs_application_context");
        // At most 16 fields are returned; with 20 parsed fields the first 16 in sorted order are
        // joined and the flag is set.
        return (string.Join(',', parsed.Take(16)), validation, truncated || parsed.Length > 16);
    }

    /// <summary>
    /// Kind checks come before field checks, and ibs/cbs fields win over pis/cofins, which win over
    /// icms/cfop. For example, "cfop,pis_aliq" gives pis_cofins, and empty fields give "unknown".
    /// </summary>
    public static string Subject(string validation, string fields)
    {
        if (validation == "icms_required_values") return "icms";
        if (validation.StartsWith("ibs_", StringComparison.Ordinal)) return "ibs_cbs";
        if (fields.Split(',').Any(f => f.Contains("ibs", StringComparison.Ordinal) || f.Contains("cbs", StringComparison.Ordinal))) return "ibs_cbs";
        if (fields.Split(',').Any(f => f.Contains("pis", StringComparison.Ordinal) || f.Contains("cofins", StringComparison.Ordinal))) return "pis_cofins";
        if (fields.Split(',').Any(f => f.Contains("icms", StringComparison.Ordinal) || f == "cfop")) return "icms";
        return "unknown";
    }

    /// <summary>
    /// Matches a lowercase name of 1 to 64 characters that starts with a letter and has no name
    /// character on either side; a match that runs past 50 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex FieldToken = new(@"(?<![a-z0-9_.])([a-z][a-z0-9_.]{0,63})(?![a-z0-9_.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
}
