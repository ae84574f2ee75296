/*
 * Talks to the local IntegracaoMix review-description API to list per-branch pending-review
 * summaries and to download a report file. Both calls send a control key read from a text file.
 * That file sits next to the backend found through its Windows service registration, or else in a
 * ProgramData fallback folder. Failures do not throw: they come back as empty lists or as result
 * records carrying a Portuguese user-facing message. The key lookup, backend folder resolution and
 * service path parsing are internal so other runtime classes can reuse them.
 */
using Microsoft.Win32;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalneLor.Runtime;

/// <summary>
/// BranchCnpj holds digits only. TaxStatus is a cloned JSON object, so it stays valid after the
/// response document is disposed.
/// </summary>
public sealed record LocalMixFiscalReviewSummary(
    string BranchId,
    string BranchName,
    string BranchCnpj,
    int PendingItems,
    DateTimeOffset? LastCompletedAt,
    JsonElement? TaxStatus = null);

/// <summary>
/// On success FileName and Content are set and Error is null; every failure path sets only Error.
/// </summary>
public sealed record MixFiscalReviewReportResult(
    bool Success,
    string? FileName,
    byte[]? Content,
    string? Error);

public sealed class MixFiscalReviewClient
{
    private const string ReviewApiBaseUrl = "http://127.0.0.1:5038/api/monitor/review-description";
    private const string ControlKeyHeader = "X-IntegracaoMix-Control-Key";
    private const int MaxReportBytes = 20 * 1024 * 1024;
    /// <summary>
    /// One client per instance with a 30-second timeout; a timeout surfaces as
    /// TaskCanceledException, which each method catches.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Returns an empty list when the key is missing, the status is not success, the root has no
    /// "branches" array, or a transport or JSON error occurs. The caller's cancellation is caught
    /// the same way.
    /// </summary>
    public async Task<IReadOnlyList<LocalMixFiscalReviewSummary>> GetSummariesAsync(CancellationToken cancellationToken)
    {
        var key = TryReadControlKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return Array.Empty<LocalMixFiscalReviewSummary>();
        }

        try
        {
            using var request = CreateRequest(HttpMethod.Get, "summary", key);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<LocalMixFiscalReviewSummary>();
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken));
            if (!document.RootElement.TryGetProperty("branches", out var branches) ||
                branches.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<LocalMixFiscalReviewSummary>();
            }

            // Non-object entries are skipped and missing fields fall back to defaults. Entries
            // whose CNPJ is not 14 digits after stripping are dropped; for example
            // "12.345.678/0001-90" becomes "12345678000190" and is kept.
            return branches.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(item => new LocalMixFiscalReviewSummary(
                    ReadString(item, "branchId"),
                    ReadString(item, "branchName"),
                    OnlyDigits(ReadString(item, "branchCnpj")),
                    ReadInt(item, "pendingItems"),
                    ReadDate(item, "lastCompletedAt"),
                    item.TryGetProperty("taxStatus", out var taxStatus) &&
                    taxStatus.ValueKind == JsonValueKind.Object
                        ? taxStatus.Clone()
                        : null))
                .Where(item => item.BranchCnpj.Length == 14)
                .ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Array.Empty<LocalMixFiscalReviewSummary>();
        }
    }

    public async Task<MixFiscalReviewReportResult> GenerateReportAsync(
        string targetTenantCnpj,
        CancellationToken cancellationToken,
        string reportKind = "review_description")
    {
        // The kind and the CNPJ are validated before the key is read, so bad input never touches
        // the disk or the network.
        if (reportKind is not ("review_description" or "divergences"))
        {
            return new MixFiscalReviewReportResult(false, null, null, "Tipo de relatório inválido.");
        }

        var cnpj = OnlyDigits(targetTenantCnpj);
        if (cnpj.Length != 14)
        {
            return new MixFiscalReviewReportResult(
                false,
                null,
                null,
                "CNPJ da filial invalido para gerar o relatorio.");
        }

        var key = TryReadControlKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return new MixFiscalReviewReportResult(
                false,
                null,
                null,
                "A chave local do IntegracaoMix nao esta disponivel para o GarrobexEngine.");
        }

        try
        {
            // reportKind is inserted unescaped because only the two fixed values pass the check
            // above.
            using var request = CreateRequest(
                HttpMethod.Get,
                $"report?branchCnpj={Uri.EscapeDataString(cnpj)}&reportKind={reportKind}",
                key);
            // ResponseHeadersRead lets the declared length be checked before the body is
            // downloaded.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new MixFiscalReviewReportResult(
                    false,
                    null,
                    null,
                    "O IntegracaoMix nao conseguiu gerar o relatorio atual de Rever descricao.");
            }

            // A missing Content-Length is null, and the lifted comparison with null is false, so
            // such bodies are caught only by the check after reading.
            if (response.Content.Headers.ContentLength > MaxReportBytes)
            {
                return new MixFiscalReviewReportResult(
                    false,
                    null,
                    null,
                    "O relatorio excede o limite seguro de 20 MB. Filtre a filial ou gere localmente no IntegracaoMix.");
            }

            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (content.Length > MaxReportBytes)
            {
                return new MixFiscalReviewReportResult(
                    false,
                    null,
                    null,
                    "O relatorio excede o limite seguro de 20 MB. Filtre a filial ou gere localmente no IntegracaoMix.");
            }

            // Prefers the RFC 5987 FileNameStar, then FileName with its surrounding quotes
            // trimmed, then a fixed CSV name.
            var fileName = response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
                "rever-descricao-mixfiscal.csv";
            return new MixFiscalReviewReportResult(true, fileName, content, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout, the caller's cancellation or a read error all map to this same failure
            // result.
            return new MixFiscalReviewReportResult(
                false,
                null,
                null,
                "Nao foi possivel consultar o IntegracaoMix local para gerar o relatorio.");
        }
    }

    /// <summary>
    /// The caller owns and disposes the returned message. Both endpoints get an Accept:
    /// application/json header, including the report download.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string relativePath, string key)
    {
        var request = new HttpRequestMessage(method, $"{ReviewApiBaseUrl}/{relativePath}");
        request.Headers.TryAddWithoutValidation(ControlKeyHeader, key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    /// <summary>
    /// The key file lives in the parent of the service executable's folder. For example,
    /// C:\X\Backends\api\svc.exe gives C:\X\Backends\local-control-api-key.txt. Any exception,
    /// including a failed registry or file read, yields null, and the file contents are trimmed.
    /// </summary>
    internal static string? TryReadControlKey()
    {
        try
        {
            var backend = ReadServiceExecutable("GarrobexIntegracaoMix");
            var backendRoot = string.IsNullOrWhiteSpace(backend)
                ? null
                : Path.GetDirectoryName(backend);
            var parent = string.IsNullOrWhiteSpace(backendRoot)
                ? null
                : Directory.GetParent(backendRoot)?.FullName;
            var keyPath = string.IsNullOrWhiteSpace(parent)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "IntegracaoMix",
                    "Backends",
                    "local-control-api-key.txt")
                : Path.Combine(parent, "local-control-api-key.txt");
            return File.Exists(keyPath) ? File.ReadAllText(keyPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The IntegracaoMix backend folder (the service executable's), which holds
    /// monitor-activity-state.json and logs/. If the service is not registered, the monitor API's
    /// folder under the same ProgramData fallback as the key file.
    /// </summary>
    internal static string ResolveBackendRoot()
    {
        try
        {
            // Path.GetDirectoryName of a null path is null, so an unregistered service falls
            // through to the ProgramData path. Exceptions other than the three caught kinds
            // propagate.
            var backendRoot = Path.GetDirectoryName(ReadServiceExecutable("GarrobexIntegracaoMix"));
            if (!string.IsNullOrWhiteSpace(backendRoot))
            {
                return backendRoot;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IntegracaoMix",
            "Backends",
            "monitor-api");
    }

    /// <summary>
    /// Pulls the executable path out of a service ImagePath, which may contain environment
    /// variables, quotes and arguments. For example, "\"C:\A B\svc.exe\" -run" gives C:\A
    /// B\svc.exe, and C:\A\svc.exe -x is cut just after ".exe".
    /// </summary>
    internal static string? ReadServiceExecutable(string serviceName)
    {
        // Only Windows has the registry; elsewhere the service is treated as not registered.
        if (!OperatingSystem.IsWindows()) return null;
        using var service = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        var imagePath = service?.GetValue("ImagePath")?.ToString();
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        var path = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (path.StartsWith('"'))
        {
            var end = path.IndexOf('"', 1);
            // With no closing quote, IndexOf returns -1; with an empty "" it returns 1. Either way
            // the code falls back to trimming the quotes.
            return end > 1 ? path.Substring(1, end - 1) : path.Trim('"');
        }

        var exeIndex = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Without ".exe", the first space-separated token is taken.
        return exeIndex > 0 ? path[..(exeIndex + 4)] : path.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
    }

    /// <summary>
    /// Any non-null kind is rendered with ToString, so a numeric field comes back as its text.
    /// </summary>
    private static string ReadString(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            ? value.ToString()
            : string.Empty;

    /// <summary>
    /// Negative counts clamp to 0, and non-integer or out-of-range numbers also give 0.
    /// </summary>
    private static int ReadInt(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? Math.Max(0, number)
            : 0;

    /// <summary>
    /// Any value kind is tried as text, parsed with the current culture; JSON null renders as an
    /// empty string and so gives null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) &&
        DateTimeOffset.TryParse(value.ToString(), out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    private static string OnlyDigits(string value) => new(value.Where(char.IsDigit).ToArray());
}
