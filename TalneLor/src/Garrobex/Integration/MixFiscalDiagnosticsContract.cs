using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Core.Domain.Gestores;
using Core.Domain.Products;
using Npgsql;

namespace Garrobex.Integration;

/// <summary>
/// A half-open window [FromUtc, ToUtc) of MixFiscal diagnostics for one target CNPJ.
/// </summary>
public sealed record MixFiscalDiagnosticRequest(string TargetCnpj, DateTimeOffset FromUtc, DateTimeOffset ToUtc);

public sealed record MixFiscalDiagnosticResult(
    string TargetCnpj,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    bool Truncated,
    IReadOnlyList<MixFiscalLocalDiagnosticRow> Rows);

/// <summary>
/// One diagnostic event, or a group of identical ones (Occurrences). Every text is a code from a
/// closed set, never free text from a log or a response.
/// </summary>
public sealed record MixFiscalLocalDiagnosticRow(
    DateTimeOffset OccurredAt,
    string Source,
    string Status,
    string Phase,
    string Subject,
    string Operation,
    string Code,
    string ExceptionType,
    string SqlState,
    string Identifier,
    int? DurationMs,
    int? ProductsAnalyzed,
    int Occurrences,
    string Fields,
    string Validation,
    bool UnknownFields);

/// <summary>
/// Sanitized says the rows carry only the allowed codes and names of MixFiscalLocalDiagnosticRules.
/// </summary>
public sealed record MixFiscalLocalDiagnosticEvidence(
    bool Available,
    bool Truncated,
    int Bytes,
    IReadOnlyList<MixFiscalLocalDiagnosticRow> Rows,
    bool Sanitized);

/// <summary>
/// The only names a diagnostic may repeat: fiscal fields are those of Core's tax records (as
/// MixFiscal returns them, in snake case), SQL states those PostgreSQL defines, identifiers the
/// Gestores tables and code columns the product registration writes, and the fiscal fields.
/// </summary>
public static class MixFiscalLocalDiagnosticRules
{
    public static readonly IReadOnlySet<string> FiscalFields = new[] { typeof(IcmsTaxInfo), typeof(PisCofinsTaxInfo), typeof(IbsCbsTaxInfo) }
        .SelectMany(type => type.GetProperties())
        .Where(property => property.PropertyType == typeof(string) || property.PropertyType.IsValueType)
        .Select(property => JsonNamingPolicy.SnakeCaseLower.ConvertName(property.Name))
        .Where(name => name != "description")
        .Concat(["ncm", "cest", "tipo_documento"])
        .ToHashSet(StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> SqlStates = typeof(PostgresErrorCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => field.GetRawConstantValue() as string)
        .OfType<string>()
        .ToHashSet(StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> Identifiers = GestoresSequenceColumns.All.Keys
        .Concat(GestoresSequenceColumns.All.Values)
        .Concat(FiscalFields)
        .ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// Versioned ABI of the IntegracaoMix diagnostics read: the request sent and the closed projection
/// of what comes back.
/// </summary>
public static class MixFiscalDiagnosticsContract
{
    private const string Capability = "mixfiscal-diagnostics-v1";

    private static readonly Regex Code = new(@"^[a-z][a-z0-9_]{0,63}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    private static readonly Regex TypeName = new(@"^[A-Za-z][A-Za-z0-9]{0,63}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    public static JsonObject Normalize(MixFiscalDiagnosticRequest request) => new()
    {
        ["capability"] = Capability,
        ["targetCnpj"] = MixFiscalRuntimeContract.Digits(request.TargetCnpj),
        ["fromUtc"] = request.FromUtc.ToUniversalTime().ToString("O"),
        ["toUtc"] = request.ToUtc.ToUniversalTime().ToString("O")
    };

    /// <summary>
    /// False for another ABI or another target. Rows outside the window are dropped; unknown codes
    /// become "unknown" and unknown names are left out, and at most the 24 newest rows are kept.
    /// </summary>
    public static bool TryProject(JsonElement response, MixFiscalDiagnosticRequest request, out MixFiscalDiagnosticResult result)
    {
        var target = MixFiscalRuntimeContract.Digits(request.TargetCnpj);
        result = new(target, request.FromUtc, request.ToUtc, false, []);
        if (response.ValueKind != JsonValueKind.Object ||
            Text(response, "capability") != Capability ||
            Text(response, "targetCnpj") != target ||
            !response.TryGetProperty("rows", out var items) || items.ValueKind != JsonValueKind.Array)
            return false;

        var rows = new List<MixFiscalLocalDiagnosticRow>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !DateTimeOffset.TryParse(Text(item, "occurredAt"), out var at) ||
                at < request.FromUtc || at >= request.ToUtc)
                continue;
            var given = Text(item, "fields").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var fields = given.Where(MixFiscalLocalDiagnosticRules.FiscalFields.Contains)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var status = Text(item, "status");
            rows.Add(new(at, "integracaomix_api",
                status is "success" or "failed" or "attention" or "running" ? status : "unknown",
                CodeOf(item, "phase"), CodeOf(item, "subject"), CodeOf(item, "operation"), CodeOf(item, "code"),
                TypeName.IsMatch(Text(item, "exceptionType")) ? Text(item, "exceptionType") : "",
                MixFiscalLocalDiagnosticRules.SqlStates.Contains(Text(item, "sqlState")) ? Text(item, "sqlState") : "",
                MixFiscalLocalDiagnosticRules.Identifiers.Contains(Text(item, "identifier")) ? Text(item, "identifier") : "",
                Count(item, "durationMs"), Count(item, "productsAnalyzed"), Math.Max(1, Count(item, "occurrences") ?? 1),
                string.Join(',', fields.Take(16)),
                Code.IsMatch(Text(item, "validation")) ? Text(item, "validation") : "",
                given.Any(field => !MixFiscalLocalDiagnosticRules.FiscalFields.Contains(field)) || fields.Length > 16 ||
                    item.TryGetProperty("unknownFields", out var unknown) && unknown.ValueKind == JsonValueKind.True));
        }

        var newest = rows.OrderByDescending(row => row.OccurredAt).ToArray();
        result = result with
        {
            Truncated = newest.Length > 24 ||
                response.TryGetProperty("truncated", out var truncated) && truncated.ValueKind == JsonValueKind.True,
            Rows = newest.Take(24).ToArray()
        };
        return true;
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static string CodeOf(JsonElement item, string name) =>
        Code.IsMatch(Text(item, name)) ? Text(item, name) : "unknown";

    private static int? Count(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number) && number >= 0 ? number : null;
}
