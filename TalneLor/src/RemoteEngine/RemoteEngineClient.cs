/*
 * Wraps the HTTP API of a remote sync server. The caller must call Configure first: it resolves
 * the URL, API version and key from runtime options and activation data, refuses private addresses
 * unless they are allowed, and sets the base address and default headers. Every other public
 * method checks the configured flag, builds a request with a per-request tenant header through
 * CreateTenantRequest, and sends it through the shared HttpClient. The methods cover sync up and
 * down, confirmations, reconciliation, full-load lifecycle, management heartbeats and integrity
 * work. Static helpers unwrap the server's success/data envelope from JsonElement-backed
 * dictionaries.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalneLor.Contracts;
using TalneLor.Runtime;

namespace TalneLor.RemoteEngine;

/// <summary>
/// Each call builds its URL from the base address that Configure stores. The tenant header is set
/// per request, while the other identity headers are set once as defaults on the HttpClient.
/// </summary>
public sealed class RemoteEngineClient
{
    /// <summary>
    /// Configure changes the default headers of this client, so they apply to every request sent
    /// through it.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<RemoteEngineClient> _logger;
    /// <summary>
    /// Base URI ending in the api/{version}/ segment. Endpoint resolves relative paths against it,
    /// and it stays null until Configure succeeds.
    /// </summary>
    private Uri? _baseAddress;
    /// <summary>
    /// Holds the 14-digit tenant, or null. Status calls that take no tenant argument use it, and
    /// CreateTenantRequest throws when it is null.
    /// </summary>
    private string? _defaultTenantCnpj;
    /// <summary>
    /// Every public call checks this flag first and returns its not-configured result. It is false
    /// before Configure and after any Configure call that refuses the URL.
    /// </summary>
    private bool _isConfigured;

    public RemoteEngineClient(HttpClient httpClient, ILogger<RemoteEngineClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns false and clears the flag when no URL is resolved, or when a private URL is resolved
    /// without AllowPrivateUrl. Otherwise it stores the base address and default tenant, resets the
    /// identity headers and returns true. It can be called again to reconfigure.
    /// </summary>
    public bool Configure(EngineOptions options, EngineActivationState activation)
    {
        var remote = ResolveRemoteOptions(options, activation);
        if (string.IsNullOrWhiteSpace(remote.Url))
        {
            _isConfigured = false;
            _logger.LogWarning("RemoteEngine.Url nao configurado pela ativacao nem pelo appsettings. O V2 ficara ativo e enviando heartbeat ao One, mas o ciclo de sincronizacao sera pausado ate receber a URL do servidor de sincronizacao.");
            return false;
        }

        // ResolveRemoteOptions already drops private URLs when they are not allowed. This check
        // therefore only fails when every candidate was private, because the resolver then yields
        // an empty string and the previous branch returns.
        if (!options.RemoteEngine.AllowPrivateUrl && IsPrivateRemoteUrl(remote.Url))
        {
            _isConfigured = false;
            _logger.LogError("RemoteEngine.Url privado/local ({RemoteEngineUrl}) recusado. Configure GarrobexEngine:RemoteEngine:Url com a URL publica ou habilite GarrobexEngine:RemoteEngine:AllowPrivateUrl somente em desenvolvimento controlado.", remote.Url);
            return false;
        }

        // The trailing slash after the version matters for Uri resolution. A relative path such as
        // engine/status becomes .../api/v1/engine/status instead of replacing the v1 segment.
        // Trim('/') turns "/v1/" into "v1", so no double slash appears.
        _baseAddress = new Uri(EnginePublicEndpoints.ResolveRemote(remote.Url), $"api/{remote.ApiVersion.Trim('/')}/");
        _defaultTenantCnpj = NormalizeTenant(activation.TenantCnpj);

        // Each header is removed before it is added again, so a second Configure call does not
        // leave duplicate values. X-Tenant-ID is only removed here, because CreateTenantRequest
        // adds it to each request.
        _httpClient.DefaultRequestHeaders.Remove("X-API-Key");
        _httpClient.DefaultRequestHeaders.Remove("X-Tenant-ID");
        _httpClient.DefaultRequestHeaders.Remove("X-Engine-ID");
        _httpClient.DefaultRequestHeaders.Remove("X-Garrobex-Instance-Id");
        _httpClient.DefaultRequestHeaders.Remove("X-Garrobex-Version");
        _httpClient.DefaultRequestHeaders.Remove("X-Garrobex-Sync-Interval-Minutes");
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", remote.ApiKey);
        _httpClient.DefaultRequestHeaders.Add("X-Engine-ID", "garrobexengine");
        // A missing store id is sent as "unknown", and a missing assembly version falls back to
        // "2.0.0".
        _httpClient.DefaultRequestHeaders.Add("X-Garrobex-Instance-Id", activation.StoreId?.ToString() ?? "unknown");
        _httpClient.DefaultRequestHeaders.Add("X-Garrobex-Version", typeof(Program).Assembly.GetName().Version?.ToString() ?? "2.0.0");
        _httpClient.DefaultRequestHeaders.Add("X-Garrobex-Sync-Interval-Minutes", options.SyncIntervalMinutes.ToString());
        _isConfigured = true;
        return true;
    }

    public bool IsConfigured => _isConfigured;

    /// <summary>
    /// Any exception becomes false, including network errors, cancellation and the throw from
    /// CreateTenantRequest when the default tenant is invalid. A non-success status is logged and
    /// also returns false.
    /// </summary>
    public async Task<bool> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        if (!_isConfigured) return false;
        try
        {
            using var request = CreateTenantRequest(HttpMethod.Get, "engine/status", _defaultTenantCnpj);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("RemoteEngine respondeu {StatusCode}.", response.StatusCode);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RemoteEngine indisponivel.");
            return false;
        }
    }

    /// <summary>
    /// Convenience overload that sends no source watermark.
    /// </summary>
    public Task<Dictionary<string, object?>?> SyncDownAsync(
        string table,
        IReadOnlyList<Dictionary<string, object?>> records,
        string tenantCnpj,
        CancellationToken cancellationToken)
        => SyncDownAsync(table, records, tenantCnpj, sourceWatermark: null, cancellationToken);

    /// <summary>
    /// Posts one batch of records for a table as a single chunk with index 1 and no branch. When
    /// the client is not configured it returns the NotConfigured envelope instead of throwing.
    /// </summary>
    public async Task<Dictionary<string, object?>?> SyncDownAsync(
        string table,
        IReadOnlyList<Dictionary<string, object?>> records,
        string tenantCnpj,
        string? sourceWatermark,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            table,
            operation = "Sync",
            records,
            chunkIndex = 1,
            tenantCNPJ = tenantCnpj,
            codFilial = (int?)null,
            sourceWatermark
        };
        using var response = await SendTenantJsonAsync("engine/sync/down", tenantCnpj, payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read and logged before EnsureSuccessStatusCode throws, so the server's
            // error text is kept even though the caller only sees the HttpRequestException.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogError(
                "RemoteEngine sync/down falhou para {Table}. Status: {StatusCode}. Resposta: {ResponseBody}",
                table,
                (int)response.StatusCode,
                responseBody);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Returns null when the client is not configured, on a 404, or when the envelope's success is
    /// not true. Other error statuses throw. Only the inner data object is returned.
    /// </summary>
    public async Task<Dictionary<string, object?>?> GetSyncDownStateAsync(
        string table,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return null;

        // Table and tenant go in the query string as well as the tenant header. EscapeDataString
        // keeps characters such as & or spaces from breaking the query.
        var endpoint = $"engine/sync/down/state?table={Uri.EscapeDataString(table)}&tenantCNPJ={Uri.EscapeDataString(tenantCnpj)}";
        using var request = CreateTenantRequest(HttpMethod.Get, endpoint, tenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return ExtractDataObject(await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken));
    }

    /// <summary>
    /// Requests up to limit pending records for a table. It returns the whole response envelope,
    /// not just its data, and throws on any non-success status.
    /// </summary>
    public async Task<Dictionary<string, object?>?> SyncUpAsync(string table, int limit, string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var endpoint = $"engine/sync/up?table={Uri.EscapeDataString(table)}&limit={limit}&tenantCNPJ={Uri.EscapeDataString(tenantCnpj)}";
        using var request = CreateTenantRequest(HttpMethod.Get, endpoint, tenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Posts the records the caller has processed back to the server. It returns the raw envelope
    /// and throws on failure.
    /// </summary>
    public async Task<Dictionary<string, object?>?> ConfirmAsync(
        string table,
        IReadOnlyList<Dictionary<string, object?>> records,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            table,
            records,
            tenantCNPJ = tenantCnpj
        };
        using var response = await SendTenantJsonAsync("engine/sync/confirm", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Sends one order snapshot keyed by appPedidoId for server-side reconciliation and returns the
    /// raw envelope.
    /// </summary>
    public async Task<Dictionary<string, object?>?> ReconcilePedidoGestoresSnapshotAsync(
        int appPedidoId,
        Dictionary<string, object?> snapshot,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            tenantCNPJ = tenantCnpj,
            appPedidoId,
            snapshot
        };
        using var response = await SendTenantJsonAsync("engine/sync/pedidos/reconciliar-gestores", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Sends the ids still active locally for a branch, so the server can reconcile orders that are
    /// absent from that list.
    /// </summary>
    public async Task<Dictionary<string, object?>?> ReconcilePedidosMissingFromGestoresAsync(
        int codFilial,
        IReadOnlyList<int> activeGestoresIds,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            tenantCNPJ = tenantCnpj,
            codFilial,
            activeGestoresIds
        };
        using var response = await SendTenantJsonAsync("engine/sync/pedidos/reconciliar-ausentes-gestores", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Same shape as the order reconciliation, but for the nota-saida endpoint.
    /// </summary>
    public async Task<Dictionary<string, object?>?> ReconcileNotasSaidaMissingFromGestoresAsync(
        int codFilial,
        IReadOnlyList<int> activeGestoresIds,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            tenantCNPJ = tenantCnpj,
            codFilial,
            activeGestoresIds
        };
        using var response = await SendTenantJsonAsync("engine/sync/nota-saida/reconciliar-ausentes-gestores", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// The time of day is removed from both bounds, so a value at 15:30 is sent as midnight of the
    /// same day. Whether the end date is inclusive is left to the server.
    /// </summary>
    public async Task<Dictionary<string, object?>?> ClearBiPeriodAsync(
        int codFilial,
        DateTime startDate,
        DateTime endDate,
        string tenantCnpj,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();
        var payload = new
        {
            tenantCNPJ = tenantCnpj,
            codFilial,
            startDate = startDate.Date,
            endDate = endDate.Date
        };
        using var response = await SendTenantJsonAsync("engine/sync/bi-period/clear", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }


    /// <summary>
    /// A 404 on this endpoint is logged and returned as null, which the log message treats as a
    /// first load. Other errors throw. Success yields only the data object.
    /// </summary>
    public async Task<Dictionary<string, object?>?> GetLastVendaAsync(int codFilial, string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return null;

        var endpoint = $"engine/sync/last-venda?tenantCNPJ={Uri.EscapeDataString(tenantCnpj)}&codFilial={codFilial}";
        using var request = CreateTenantRequest(HttpMethod.Get, endpoint, tenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _logger.LogWarning("Endpoint engine/sync/last-venda nao encontrado; tratando como primeira carga.");
            return null;
        }

        response.EnsureSuccessStatusCode();
        return ExtractDataObject(await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken));
    }

    /// <summary>
    /// GetLastSaleChildAsync shares the 404-as-null handling and data unwrapping for both child
    /// endpoints.
    /// </summary>
    public Task<Dictionary<string, object?>?> GetLastVendaItemAsync(int codFilial, string tenantCnpj, CancellationToken cancellationToken)
        => GetLastSaleChildAsync("engine/sync/last-venda-item", codFilial, tenantCnpj, cancellationToken);

    public Task<Dictionary<string, object?>?> GetLastVendaPagamentoAsync(int codFilial, string tenantCnpj, CancellationToken cancellationToken)
        => GetLastSaleChildAsync("engine/sync/last-venda-pagamento", codFilial, tenantCnpj, cancellationToken);

    /// <summary>
    /// Has the same flow as GetLastVendaAsync, parameterised by endpoint. The endpoint without its
    /// query string is what gets logged.
    /// </summary>
    private async Task<Dictionary<string, object?>?> GetLastSaleChildAsync(string endpoint, int codFilial, string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return null;

        var fullEndpoint = $"{endpoint}?tenantCNPJ={Uri.EscapeDataString(tenantCnpj)}&codFilial={codFilial}";
        using var request = CreateTenantRequest(HttpMethod.Get, fullEndpoint, tenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _logger.LogWarning("Endpoint {Endpoint} nao encontrado; tratando como primeira carga.", endpoint);
            return null;
        }

        response.EnsureSuccessStatusCode();
        return ExtractDataObject(await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken));
    }

    /// <summary>
    /// Starts a full load for the tenant. It throws on a non-success status and returns the raw
    /// envelope.
    /// </summary>
    public async Task<Dictionary<string, object?>?> StartCargaGeralAsync(string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return NotConfigured();

        var payload = new { tenantCNPJ = tenantCnpj };
        using var response = await SendTenantJsonAsync("engine/carga-geral/start", tenantCnpj, payload, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
    }

    /// <summary>
    /// Uses the default tenant stored by Configure. A non-success status returns null, but an
    /// invalid default tenant makes CreateTenantRequest throw, and that throw is not caught here.
    /// </summary>
    public async Task<CargaGeralStatus?> GetCargaGeralStatusAsync(CancellationToken cancellationToken)
    {
        if (!_isConfigured) return null;

        using var request = CreateTenantRequest(HttpMethod.Get, "engine/carga-geral/status", _defaultTenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;

        return await response.Content.ReadFromJsonAsync<CargaGeralStatus>(cancellationToken);
    }

    /// <summary>
    /// Makes up to three attempts. Only 502, 503 and 504 are retried, after 2 s and then 4 s
    /// (attempt * 2). A transient status on the third attempt, or any other failure status, returns
    /// an empty list. Exceptions from SendAsync are not caught.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetCfopVendaCodigosAsync(string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return Array.Empty<string>();

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            using var request = CreateTenantRequest(HttpMethod.Get, "engine/cfop-venda/codigos", tenantCnpj);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                if (IsTransientStatus(response.StatusCode) && attempt < 3)
                {
                    _logger.LogWarning("RemoteEngine retornou {StatusCode} ao buscar CFOPs de venda. Tentativa {Attempt}/3; tentando novamente.", response.StatusCode, attempt);
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken);
                    continue;
                }

                _logger.LogWarning("RemoteEngine retornou {StatusCode} ao buscar CFOPs de venda.", response.StatusCode);
                return Array.Empty<string>();
            }

            var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // Codes are trimmed, blanks dropped and duplicates removed with ordinal comparison.
            // For example, [" 5102", "5102", ""] yields ["5102"].
            return ExtractCfopCodes(body)
                .Select(NormalizeCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }

        // Only reached if the loop ends without returning. Every path inside the loop already
        // returns or continues.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Posts with no body. Success is reported only by status code, and failures return false
    /// instead of throwing.
    /// </summary>
    public async Task<bool> CompleteCargaGeralAsync(string tenantCnpj, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return false;

        using var request = CreateTenantRequest(HttpMethod.Post, "engine/carga-geral/complete", tenantCnpj);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Reports the error message to the server. The result is only whether the status code was a
    /// success.
    /// </summary>
    public async Task<bool> FailCargaGeralAsync(string tenantCnpj, string errorMessage, CancellationToken cancellationToken)
    {
        if (!_isConfigured) return false;

        var payload = new { error = errorMessage };
        using var response = await SendTenantJsonAsync("engine/carga-geral/fail", tenantCnpj, payload, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Returns success false with no commands when the client is not configured, on a non-success
    /// status, or when the envelope's success is not true. Otherwise it returns the pending
    /// commands from data.pendingCommands.
    /// </summary>
    public async Task<ManagementHeartbeatResult> SendManagementHeartbeatAsync(
        string tenantCnpj,
        string instanceId,
        string machineId,
        string hostname,
        string ipAddress,
        string syncStatus,
        string syncError,
        string? configHash,
        int syncIntervalMinutes,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured)
        {
            return new ManagementHeartbeatResult(false, Array.Empty<Dictionary<string, object?>>());
        }

        var payload = new
        {
            instanceId,
            machineId,
            hostname,
            ipAddress,
            version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "2.0.0",
            syncStatus,
            syncError,
            configHash,
            syncIntervalMinutes
        };

        using var response = await SendTenantJsonAsync("management/garrobex/heartbeat", tenantCnpj, payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return new ManagementHeartbeatResult(false, Array.Empty<Dictionary<string, object?>>());
        }

        var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(cancellationToken);
        if (!IsSuccess(body))
        {
            return new ManagementHeartbeatResult(false, Array.Empty<Dictionary<string, object?>>());
        }

        return new ManagementHeartbeatResult(true, ExtractPendingCommands(body));
    }

    /// <summary>
    /// Sends a batch of log entries for the instance and returns whether the status code was a
    /// success.
    /// </summary>
    public async Task<bool> SendManagementLogsAsync(
        string tenantCnpj,
        string instanceId,
        IReadOnlyList<Dictionary<string, object?>> logs,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return false;

        var payload = new { instanceId, logs };
        using var response = await SendTenantJsonAsync("management/garrobex/logs", tenantCnpj, payload, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Reports the outcome of one management command, identified by commandId, back to the server.
    /// </summary>
    public async Task<bool> SendManagementCommandResultAsync(
        string tenantCnpj,
        int commandId,
        bool success,
        Dictionary<string, object?>? result,
        string? error,
        CancellationToken cancellationToken)
    {
        if (!_isConfigured) return false;

        var payload = new
        {
            commandId,
            success,
            result,
            error
        };
        using var response = await SendTenantJsonAsync("management/garrobex/command/result", tenantCnpj, payload, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// The URL source order depends on AllowPrivateUrl. When allowed, the activation URL wins over
    /// the runtime URL, and either may be private. When not allowed, private candidates become null
    /// and the runtime URL wins. For example, a runtime URL on a 10.x address is dropped, so a
    /// public activation URL is used. The API version prefers runtime, then activation, then "v1".
    /// The key prefers the activation key, then the engine token, then the runtime key.
    /// </summary>
    public static RemoteEngineActivationOptions ResolveRemoteOptions(EngineOptions options, EngineActivationState activation)
    {
        var remote = activation.RemoteEngine;
        var runtime = options.RemoteEngine;

        var url = runtime.AllowPrivateUrl
            ? FirstNonBlank(remote?.Url, runtime.Url)
            : FirstNonBlank(PublicUrlOrNull(runtime.Url), PublicUrlOrNull(remote?.Url));

        return new RemoteEngineActivationOptions(
            url,
            FirstNonBlank(runtime.ApiVersion, remote?.ApiVersion, "v1"),
            FirstNonBlank(remote?.ApiKey, activation.EngineToken, runtime.ApiKey));
    }

    /// <summary>
    /// Returns the trimmed value only when it is non-blank and not classified as private.
    /// </summary>
    private static string? PublicUrlOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : IsPrivateRemoteUrl(value!) ? null : value!.Trim();

    /// <summary>
    /// Blank text or text that cannot be parsed as an absolute URI counts as not private. Host
    /// names other than localhost are not resolved, so they always count as public. IP literals are
    /// checked for loopback, the IPv4 ranges 10/8, 172.16/12 and 192.168/16, and IPv6 link-local or
    /// site-local addresses.
    /// </summary>
    private static bool IsPrivateRemoteUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host.Trim().ToLowerInvariant();
        if (host is "localhost" or "127.0.0.1" or "::1")
        {
            return true;
        }

        if (!System.Net.IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        if (System.Net.IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            // 172 matches only when the second byte is 16 to 31. For example, 172.20.x.x is
            // private but 172.32.x.x is not.
            return bytes[0] == 10 ||
                   (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                   (bytes[0] == 192 && bytes[1] == 168);
        }

        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;
    }

    /// <summary>
    /// Returns the first non-blank candidate, trimmed, or an empty string when all are blank.
    /// Configure then treats the empty string as "no URL".
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) is { } value
            ? value.Trim()
            : string.Empty;

    /// <summary>
    /// Returns a fresh failure envelope, in the server's success/error shape, for calls made before
    /// configuration.
    /// </summary>
    private static Dictionary<string, object?> NotConfigured()
        => new()
        {
            ["success"] = false,
            ["error"] = "remote_engine_url_not_configured"
        };

    /// <summary>
    /// Throws if Configure never succeeded. The public methods avoid this by checking the
    /// configured flag first.
    /// </summary>
    private Uri Endpoint(string relativePath)
    {
        if (_baseAddress is null)
        {
            throw new InvalidOperationException("RemoteEngineClient nao configurado.");
        }

        return new Uri(_baseAddress, relativePath);
    }

    /// <summary>
    /// The tenant is normalized before use. Anything that does not reduce to exactly 14 digits
    /// throws before any network call.
    /// </summary>
    private HttpRequestMessage CreateTenantRequest(HttpMethod method, string relativePath, string? tenantCnpj)
    {
        var normalizedTenant = NormalizeTenant(tenantCnpj);
        if (string.IsNullOrWhiteSpace(normalizedTenant))
        {
            throw new InvalidOperationException("Tenant CNPJ nao informado para chamada ao RemoteEngine.");
        }

        return new HttpRequestMessage(method, Endpoint(relativePath))
        {
            Headers = { { "X-Tenant-ID", normalizedTenant } }
        };
    }

    /// <summary>
    /// The caller owns and disposes the returned response. The payload is serialized as the JSON
    /// body of a POST.
    /// </summary>
    private async Task<HttpResponseMessage> SendTenantJsonAsync(
        string relativePath,
        string? tenantCnpj,
        object payload,
        CancellationToken cancellationToken)
    {
        var request = CreateTenantRequest(HttpMethod.Post, relativePath, tenantCnpj);
        request.Content = JsonContent.Create(payload);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Keeps only digits, so punctuation such as dots, a slash or a dash is removed. The result is
    /// returned only if exactly 14 digits remain; 13 digits yields null.
    /// </summary>
    private static string NormalizeTenant(string? tenantCnpj)
    {
        var digits = new string((tenantCnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length == 14 ? digits : null!;
    }

    /// <summary>
    /// Values deserialized into object come back as JsonElement, so both JSON booleans and CLR
    /// bools are accepted. Other values are parsed from text, so a JSON string "true" counts as
    /// success while the number 1 does not.
    /// </summary>
    private static bool IsSuccess(Dictionary<string, object?>? payload)
    {
        if (payload == null || !payload.TryGetValue("success", out var value))
        {
            return false;
        }

        return value switch
        {
            bool boolValue => boolValue,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            _ => bool.TryParse(value?.ToString(), out var parsed) && parsed
        };
    }

    /// <summary>
    /// Requires success to be true and data to be a JSON object. A data value that is null, an
    /// array or a scalar yields null.
    /// </summary>
    private static Dictionary<string, object?>? ExtractDataObject(Dictionary<string, object?>? payload)
    {
        if (!IsSuccess(payload) ||
            payload == null ||
            !payload.TryGetValue("data", out var data) ||
            data is null)
        {
            return null;
        }

        return data switch
        {
            Dictionary<string, object?> dictionary => dictionary,
            JsonElement { ValueKind: JsonValueKind.Object } element => JsonSerializer.Deserialize<Dictionary<string, object?>>(element.GetRawText()),
            JsonElement { ValueKind: JsonValueKind.Null } => null,
            _ => null
        };
    }

    /// <summary>
    /// Accepts pendingCommands either as already-typed dictionaries or as a JSON array. A missing
    /// or null value, or any other shape, yields an empty list.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> ExtractPendingCommands(Dictionary<string, object?>? payload)
    {
        var data = ExtractDataObject(payload);
        if (data == null || !data.TryGetValue("pendingCommands", out var commands) || commands is null)
        {
            return Array.Empty<Dictionary<string, object?>>();
        }

        if (commands is IEnumerable<Dictionary<string, object?>> dictionaries)
        {
            return dictionaries.ToArray();
        }

        if (commands is JsonElement { ValueKind: JsonValueKind.Array } element)
        {
            return JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(element.GetRawText()) ?? new List<Dictionary<string, object?>>();
        }

        return Array.Empty<Dictionary<string, object?>>();
    }

    /// <summary>
    /// A 404 returns no work, and other errors throw. The body must have data.work, because
    /// GetProperty throws if either is absent. Web defaults make the property-name match
    /// case-insensitive with camelCase.
    /// </summary>
    public async Task<Garrobex.Integrity.IntegrityWork[]> GetIntegrityWorkAsync(string tenant, int branch, DateOnly today, CancellationToken ct)
    {
        if (!_isConfigured) return Array.Empty<Garrobex.Integrity.IntegrityWork>();
        using var request = CreateTenantRequest(HttpMethod.Get, $"engine/smart-integrity/plan?tenantCNPJ={Uri.EscapeDataString(tenant)}&codFilial={branch}&today={today:yyyy-MM-dd}", tenant);
        using var response = await _httpClient.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return Array.Empty<Garrobex.Integrity.IntegrityWork>();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var data = document.RootElement.GetProperty("data");
        return JsonSerializer.Deserialize<Garrobex.Integrity.IntegrityWork[]>(data.GetProperty("work"), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? Array.Empty<Garrobex.Integrity.IntegrityWork>();
    }

    /// <summary>
    /// Unlike most methods here, this one throws when the client is not configured, instead of
    /// returning a failure value. The operation name becomes the last path segment.
    /// </summary>
    public async Task<JsonElement> SendIntegrityAsync(string operation, string tenant, object payload, CancellationToken ct)
    {
        if (!_isConfigured) throw new InvalidOperationException("RemoteEngineClient nao configurado.");
        using var request = CreateTenantRequest(HttpMethod.Post, $"engine/smart-integrity/{operation}", tenant);
        request.Content = JsonContent.Create(payload);
        using var response = await _httpClient.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Clone copies the root out of the JsonDocument, which is disposed at the end of this
        // method, so the returned element stays usable.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Accepts a bare array, a single string, or an object that wraps the codes under data, codigos
    /// or cfops, checked in that order and unwrapped recursively. For example,
    /// {"data":{"codigos":["5102"]}} yields "5102". An object with none of these keys yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> ExtractCfopCodes(JsonElement payload)
    {
        switch (payload.ValueKind)
        {
            case JsonValueKind.Array:
                return ExtractStringArray(payload);
            case JsonValueKind.Object:
                if (payload.TryGetProperty("data", out var data))
                {
                    return ExtractCfopCodes(data);
                }
                if (payload.TryGetProperty("codigos", out var codigos))
                {
                    return ExtractCfopCodes(codigos);
                }
                if (payload.TryGetProperty("cfops", out var cfops))
                {
                    return ExtractCfopCodes(cfops);
                }
                break;
            case JsonValueKind.String:
                return new[] { payload.GetString()! };
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Strings are yielded as they are, and numbers and booleans through their text form, so 5102
    /// becomes "5102". Nulls, objects and nested arrays are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractStringArray(JsonElement array)
    {
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                yield return item.GetString()!;
                continue;
            }

            if (item.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                yield return item.ToString();
            }
        }
    }

    /// <summary>
    /// Returns null for blank input. The Where filter in GetCfopVendaCodigosAsync then removes
    /// those entries.
    /// </summary>
    private static string NormalizeCode(string value)
        => value?.Trim() is { Length: > 0 } text ? text : null!;

    /// <summary>
    /// Limits the retry set to 502, 503 and 504. All other failures end the CFOP lookup at once.
    /// </summary>
    private static bool IsTransientStatus(System.Net.HttpStatusCode statusCode)
        => statusCode is System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;
}
