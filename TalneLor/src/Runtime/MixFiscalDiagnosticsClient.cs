/*
 * Posts a normalized diagnostics request to a fixed loopback port with a control key header and
 * projects the JSON reply into a result. It returns null on a non-success status, an oversized or
 * unparseable body, or a failed projection.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garrobex.Integration;

namespace TalneLor.Runtime;

/// <summary>
/// Reads MixFiscal diagnostics from the local IntegracaoMix API over the
/// loopback endpoint, without retrying.
/// </summary>
public static class MixFiscalDiagnosticsClient
{
    public static async Task<MixFiscalDiagnosticResult?> ReadAsync(
        HttpClient http,
        MixFiscalDiagnosticRequest request,
        string key,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post,
            "http://127.0.0.1:5038/api/monitor/mixfiscal/diagnostics/read")
        {
            Content = JsonContent.Create(
                MixFiscalDiagnosticsContract.Normalize(request))
        };
        message.Headers.TryAddWithoutValidation(
            "X-IntegracaoMix-Control-Key", key);

        // Headers-only completion lets the body be streamed and capped below instead of being
        // buffered whole; exceptions from sending or reading are not caught here.
        using var response = await http.SendAsync(message,
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) return null;

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var bytes = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(bytes, ct)) > 0)
        {
            // The cap is 65536 bytes in total: sixteen full 4096-byte chunks fit, and one more
            // byte returns null.
            if (buffer.Length + read > 65536)
            {
                return null;
            }
            buffer.Write(bytes, 0, read);
        }

        try
        {
            using var document = JsonDocument.Parse(buffer.ToArray());
            return MixFiscalDiagnosticsContract.TryProject(document.RootElement,
                request, out var result) ? result : null;
        }
        catch (JsonException) { return null; }
    }
}
