using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garrobex.Integration;

namespace TalneLor.Runtime;

/// <summary>
/// Runtime is the IntegracaoMix state after the call, as ProjectTelemetry projects it.
/// </summary>
public sealed record MixFiscalRuntimeResult(bool Success, JsonElement? Runtime, string? Error);

/// <summary>
/// Applies MixFiscal configurations and operations on the local IntegracaoMix API and reads its
/// runtime state, always through MixFiscalRuntimeContract.
/// </summary>
public sealed class MixFiscalRuntimeClient
{
    private const string RuntimeApiBaseUrl = "http://127.0.0.1:5038/api/monitor/mixfiscal/runtime";
    private const string ControlKeyHeader = "X-IntegracaoMix-Control-Key";
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// A payload TryNormalize rejects is never sent and comes back with the contract's error.
    /// </summary>
    public Task<MixFiscalRuntimeResult> ConfigureAsync(JsonElement input, CancellationToken cancellationToken) =>
        MixFiscalRuntimeContract.TryNormalize(input, out var payload, out var error)
            ? SendAsync("configuration", payload, cancellationToken)
            : Task.FromResult(new MixFiscalRuntimeResult(false, null, error));

    public Task<MixFiscalRuntimeResult> RunOperationAsync(JsonElement input, CancellationToken cancellationToken) =>
        MixFiscalRuntimeContract.TryNormalizeOperation(input, out var payload, out var error)
            ? SendAsync("operations", payload, cancellationToken)
            : Task.FromResult(new MixFiscalRuntimeResult(false, null, error));

    /// <summary>
    /// Null when the key is missing, the service fails or its answer is not this target's runtime.
    /// </summary>
    public async Task<JsonElement?> ReadRuntimeAsync(string targetCnpj, CancellationToken cancellationToken)
    {
        var target = MixFiscalRuntimeContract.Digits(targetCnpj);
        var result = await ExchangeAsync(HttpMethod.Get, $"state?targetCnpj={target}", null, target, cancellationToken);
        return result.Runtime;
    }

    private Task<MixFiscalRuntimeResult> SendAsync(string relativePath, JsonObject payload, CancellationToken cancellationToken) =>
        ExchangeAsync(HttpMethod.Post, relativePath, payload, (string)payload["targetCnpj"]!, cancellationToken);

    private async Task<MixFiscalRuntimeResult> ExchangeAsync(
        HttpMethod method,
        string relativePath,
        JsonObject? payload,
        string target,
        CancellationToken cancellationToken)
    {
        var key = MixFiscalReviewClient.TryReadControlKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return new(false, null, "A chave local do IntegracaoMix nao esta disponivel para o GarrobexEngine.");
        }

        try
        {
            using var request = new HttpRequestMessage(method, $"{RuntimeApiBaseUrl}/{relativePath}")
            {
                Content = payload is null ? null : JsonContent.Create(payload)
            };
            request.Headers.TryAddWithoutValidation(ControlKeyHeader, key);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new(false, null, $"O IntegracaoMix recusou a solicitacao MixFiscal (HTTP {(int)response.StatusCode}).");
            }

            // The state is small; a larger body throws and is reported as a failed read.
            await response.Content.LoadIntoBufferAsync(64 * 1024L, cancellationToken);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancellationToken));
            return new(true, MixFiscalRuntimeContract.ProjectTelemetry(document.RootElement, target), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or IOException)
        {
            // Cancellation by the caller propagates; a timeout of the client is a failed call.
            cancellationToken.ThrowIfCancellationRequested();
            return new(false, null, "Nao foi possivel consultar o IntegracaoMix local.");
        }
    }
}
