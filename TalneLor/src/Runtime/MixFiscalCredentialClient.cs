/*
 * Fetches a credential snapshot for one CNPJ from the local monitor service over loopback HTTP,
 * sending the control key found by MixFiscalReviewClient.TryReadControlKey. A missing key, a
 * failed call or a reply that fails its checks all give null. Only the caller's own cancellation
 * escapes as an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalneLor.Runtime;

public static class MixFiscalCredentialClient
{
    public static async Task<MixFiscalCredentialSnapshot?> ReadAsync(string cnpj, CancellationToken cancellationToken)
    {
        var key = MixFiscalReviewClient.TryReadControlKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:5038/api/monitor/mixfiscal/runtime/credential?targetCnpj={cnpj}");
            request.Headers.TryAddWithoutValidation("X-IntegracaoMix-Control-Key", key);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // Buffers at most 16 KB of body before parsing; a larger body raises an exception that
            // is caught below and turns into null.
            await response.Content.LoadIntoBufferAsync(16 * 1024L, cancellationToken);
            var parsed = await response.Content.ReadFromJsonAsync<MixFiscalCredentialSnapshot>(cancellationToken);
            // The snapshot is accepted only if it echoes the requested CNPJ and carries a non-null
            // token of at most 4096 characters with no control characters.
            return parsed?.TargetCnpj == cnpj
                && parsed.Token != null
                && parsed.Token.Length <= 4096
                && !parsed.Token.Any(char.IsControl)
                ? parsed : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
        {
            // Separates the caller's cancellation from the 3-second timeout: both arrive as
            // TaskCanceledException, but only the caller's token rethrows, while the timeout
            // returns null.
            if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
    }
}
