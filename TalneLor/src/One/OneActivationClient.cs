using System.Net.Http.Json;
using System.Text.Json;
using Core.Domain.One;
using TalneLor.Contracts;
using TalneLor.Runtime;

namespace TalneLor.One;

/// <summary>
/// The One backend (OneBackendUrl): the activation, which is the engine's licence, the heartbeat
/// with the local diagnostics, and the initial load of the Gestores users. Every answer is
/// {success, data, error}; a refusal or failure throws OneIntegrationException.
/// </summary>
public sealed class OneActivationClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly EngineOptions _options;

    public OneActivationClient(HttpClient httpClient, EngineOptions options)
    {
        _httpClient = httpClient;
        _options = options;
        // Relative paths such as "api/engine/activate" resolve against this base. HttpClient
        // rejects a BaseAddress change once it has sent a request, so it is set here, before any
        // call.
        _httpClient.BaseAddress = EnginePublicEndpoints.ResolveOne(options.OneBackendUrl);
    }

    /// <summary>
    /// The activation record comes only from One's answer; the caller saves it with MachineId set.
    /// </summary>
    public async Task<EngineActivationState> ActivateAsync(
        string machineId,
        string instanceId,
        IReadOnlyList<string> cnpjs,
        GestoresVersionInfo gestoresVersion,
        CancellationToken cancellationToken)
    {
        var body = await PostAsync("api/engine/activate", "ativacao", new
        {
            activationToken = _options.ActivationToken,
            machineId,
            instanceId,
            hostname = Environment.MachineName,
            engineVersion = EngineVersion,
            cnpjs,
            gestoresVersion
        }, cancellationToken);
        // If data is missing, or IsActivated is not true, the answer counts as a refusal even
        // though HTTP and success were fine. That is why the exception carries status 200.
        var state = body.TryGetProperty("data", out var data) ? data.Deserialize<EngineActivationState>(Json) : null;
        if (state is not { IsActivated: true })
        {
            throw new OneIntegrationException(200, "ativacao", "O One nao confirmou a ativacao.", body.GetRawText());
        }

        // The caller's machineId replaces whatever MachineId One returned.
        return state with { MachineId = machineId };
    }

    /// <summary>
    /// Returns the sync server settings when One sends them (data.remoteEngine), else null.
    /// </summary>
    public async Task<RemoteEngineActivationOptions?> SendHeartbeatAsync(
        EngineActivationState activation,
        string instanceId,
        string machineId,
        LocalDiagnosticsSnapshot? diagnostics,
        CancellationToken cancellationToken)
    {
        var body = await PostAsync("api/engine/heartbeat", "heartbeat", new
        {
            engineToken = activation.EngineToken,
            tenantCnpj = activation.TenantCnpj,
            instanceId,
            machineId,
            engineVersion = EngineVersion,
            diagnostics
        }, cancellationToken);
        // If data or remoteEngine is absent or not an object, the result is null rather than an
        // exception. The heartbeat itself has already succeeded at that point.
        return body.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("remoteEngine", out var remote)
            && remote.ValueKind == JsonValueKind.Object
                ? remote.Deserialize<RemoteEngineActivationOptions>(Json)
                : null;
    }

    public async Task<GestoresUsersLoadResponse> SendGestoresUsersLoadAsync(
        GestoresUsersLoadRequest request,
        CancellationToken cancellationToken)
    {
        var body = await PostAsync("api/engine/gestores-users", "carga_usuarios", request, cancellationToken);
        // The whole body is deserialized, not only data. PostAsync only returns JSON objects, so
        // the result here is not null.
        return body.Deserialize<GestoresUsersLoadResponse>(Json)!;
    }

    /// <summary>
    /// Used when the assembly carries no version.
    /// </summary>
    private static string EngineVersion => typeof(Program).Assembly.GetName().Version?.ToString() ?? "2.0.0";

    private async Task<JsonElement> PostAsync(string path, string operation, object payload, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(path, payload, Json, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonElement body;
        try
        {
            // An empty or non-JSON body, such as an HTML error page, throws here and leaves body
            // as default. Its ValueKind is then Undefined, so the checks below fail and the raw
            // text goes into the exception.
            body = JsonSerializer.Deserialize<JsonElement>(text);
        }
        catch (JsonException)
        {
            body = default;
        }

        // Success needs all three: a 2xx status, an object body, and success equal to the JSON
        // literal true. The string "true" or the number 1 does not count.
        if (response.IsSuccessStatusCode
            && body.ValueKind == JsonValueKind.Object
            && body.TryGetProperty("success", out var success)
            && success.ValueKind == JsonValueKind.True)
        {
            return body;
        }

        // A missing or non-string error falls back to the status name in the message.
        var error = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
        throw new OneIntegrationException(
            (int)response.StatusCode,
            operation,
            $"One recusou {operation}: {error ?? response.StatusCode.ToString()}",
            text);
    }
}
