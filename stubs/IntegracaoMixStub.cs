// Stand-in for the local IntegracaoMix API (http://127.0.0.1:5038): checks the control key file and answers from what it was given.
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>
/// What the IntegracaoMix stand-in holds: the review data per branch CNPJ, the MixFiscal runtime
/// configuration, token and operations per target CNPJ, and the events the diagnostics read.
/// </summary>
public sealed class IntegracaoMixState
{
    public static readonly string[] Flags =
    [
        "branchEnabled", "pricingEnabled", "pricingSkipFiscalDocumentsWithoutAccessKey",
        "pricingApplyReleasedProductPrices", "pricingRequireProductPriceApproval", "fiscalEntryEnabled",
        "fiscalEntryAutomaticMode", "fiscalDocumentsMonitoringEnabled",
        "fiscalDocumentsStoreInGestoresManifestTables", "productReturnsApplyTaxCorrectionsToItems"
    ];

    /// <summary>
    /// The key file TalneLor reads when the IntegracaoMix service is not registered (no registry).
    /// </summary>
    public static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "IntegracaoMix", "Backends", "local-control-api-key.txt");

    /// <summary>
    /// The key it answers to: the key file's content when the host started, as IntegracaoMix keeps
    /// the key it wrote; none when there was no file.
    /// </summary>
    public string? Key { get; set; }

    public readonly object Gate = new();
    public Dictionary<string, JsonObject> Branches { get; } = [];
    public Dictionary<string, JsonObject> Runtime { get; } = [];
    public Dictionary<string, string> Tokens { get; } = [];
    public List<(string Target, JsonObject Row)> Events { get; } = [];
}

public static class IntegracaoMixStub
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<IntegracaoMixState>();
        app.Lifetime.ApplicationStarted.Register(() =>
            state.Key = File.Exists(IntegracaoMixState.KeyPath) ? File.ReadAllText(IntegracaoMixState.KeyPath).Trim() : null);

        // Stand-in-only: gives it a branch of the review ({branchId, branchName, branchCnpj,
        // pendingItems, lastCompletedAt, taxStatus}).
        app.MapPost("/stub/integracaomix/branches", async (HttpRequest request) =>
        {
            var branch = (await request.ReadFromJsonAsync<JsonObject>())!;
            lock (state.Gate) state.Branches[Digits((string?)branch["branchCnpj"])] = branch;
            return Results.Ok();
        });

        var api = app.MapGroup("/api/monitor").AddEndpointFilter(async (context, next) =>
            state.Key is { Length: > 0 } key && context.HttpContext.Request.Headers["X-IntegracaoMix-Control-Key"] == key
                ? await next(context)
                : Results.Unauthorized());

        api.MapGet("/review-description/summary", () =>
        {
            lock (state.Gate) return Results.Ok(new { branches = state.Branches.Values.Select(branch => branch.DeepClone()).ToArray() });
        });

        api.MapGet("/review-description/report", (string branchCnpj, string reportKind) =>
        {
            JsonObject? branch;
            lock (state.Gate) branch = state.Branches.GetValueOrDefault(Digits(branchCnpj))?.DeepClone().AsObject();
            if (branch is null) return Results.NotFound();
            var csv = $"relatorio;filial;cnpj;itens_pendentes;ultima_conclusao\n{reportKind};{branch["branchName"]};{Digits(branchCnpj)};{branch["pendingItems"]};{branch["lastCompletedAt"]}\n";
            return Results.File(Encoding.UTF8.GetBytes(csv), "text/csv", $"{reportKind}-{Digits(branchCnpj)}.csv");
        });

        var runtime = api.MapGroup("/mixfiscal/runtime");
        runtime.MapGet("/credential", (string targetCnpj) =>
        {
            lock (state.Gate)
                return state.Tokens.TryGetValue(targetCnpj, out var token)
                    ? Results.Ok(new { targetCnpj, token })
                    : Results.NotFound();
        });

        runtime.MapPost("/configuration", async (HttpRequest request) =>
        {
            var body = (await request.ReadFromJsonAsync<JsonObject>())!;
            var target = Digits((string?)body["targetCnpj"]);
            var now = DateTimeOffset.UtcNow.ToString("O");
            lock (state.Gate)
            {
                if (!state.Runtime.TryGetValue(target, out var config))
                {
                    config = new JsonObject { ["flags"] = new JsonObject(IntegracaoMixState.Flags.Select(flag => KeyValuePair.Create(flag, (JsonNode?)false))) };
                    state.Runtime[target] = config;
                }
                foreach (var flag in IntegracaoMixState.Flags.Where(flag => body[flag] is not null)) config["flags"]![flag] = (bool)body[flag]!;
                foreach (var key in new[] { "sendAt", "sendAt2", "returnAt" }.Where(key => body[key] is not null)) config[key] = (string)body[key]!;
                if ((bool?)body["clearToken"] == true) state.Tokens.Remove(target);
                if ((string?)body["token"] is { } token) state.Tokens[target] = token;
                if (body["token"] is not null || (bool?)body["clearToken"] == true) config["tokenUpdatedAt"] = now;
                config["lastAppliedAt"] = now;
                state.Events.Add((target, Event(now, "success", "apply", "configuration", "configuration_applied")));
                return Results.Ok(Snapshot(state, target));
            }
        });

        runtime.MapPost("/operations", async (HttpRequest request) =>
        {
            var body = (await request.ReadFromJsonAsync<JsonObject>())!;
            var target = Digits((string?)body["targetCnpj"]);
            var action = (string?)body["action"] == "send_products" ? "sendProducts" : "checkReturns";
            if (!DateTimeOffset.TryParse((string?)body["expiresAt"], out var expires) || expires <= DateTimeOffset.UtcNow)
                return Results.BadRequest(new { error = "Operacao expirada." });
            var now = DateTimeOffset.UtcNow.ToString("O");
            lock (state.Gate)
            {
                if (!state.Runtime.TryGetValue(target, out var config)) return Results.NotFound();
                config[action] = new JsonObject { ["isBusy"] = true, ["status"] = "sent", ["startedAt"] = now, ["updatedAt"] = now };
                state.Events.Add((target, Event(now, "running", "unknown", (string)body["action"]!, "operation_requested")));
                return Results.Ok(Snapshot(state, target));
            }
        });

        runtime.MapGet("/state", (string targetCnpj) =>
        {
            lock (state.Gate) return state.Runtime.ContainsKey(targetCnpj) ? Results.Ok(Snapshot(state, targetCnpj)) : Results.NotFound();
        });

        api.MapPost("/mixfiscal/diagnostics/read", async (HttpRequest request) =>
        {
            var body = (await request.ReadFromJsonAsync<JsonObject>())!;
            var target = Digits((string?)body["targetCnpj"]);
            var from = DateTimeOffset.Parse((string)body["fromUtc"]!);
            var to = DateTimeOffset.Parse((string)body["toUtc"]!);
            lock (state.Gate)
            {
                var rows = state.Events
                    .Where(item => item.Target == target &&
                        DateTimeOffset.Parse((string)item.Row["occurredAt"]!) is var at && at >= from && at < to)
                    .Select(item => item.Row.DeepClone())
                    .ToArray();
                return Results.Ok(new { capability = "mixfiscal-diagnostics-v1", targetCnpj = target, rows });
            }
        });
    }

    /// <summary>
    /// The runtime state of a target as IntegracaoMix reports it; the caller holds the gate.
    /// </summary>
    private static JsonObject Snapshot(IntegracaoMixState state, string target)
    {
        var config = state.Runtime[target];
        var branch = state.Branches.GetValueOrDefault(target);
        var operations = new JsonObject { ["capability"] = "mixfiscal-operations-v1", ["capturedAt"] = DateTimeOffset.UtcNow.ToString("O") };
        foreach (var action in new[] { "sendProducts", "checkReturns" })
            operations[action] = config[action]?.DeepClone() ?? new JsonObject { ["isBusy"] = false, ["status"] = "idle" };
        var runtime = new JsonObject
        {
            ["capability"] = "mixfiscal-runtime-v1",
            ["targetCnpj"] = target,
            ["configurationScope"] = "branch",
            ["flags"] = config["flags"]!.DeepClone(),
            ["tokenConfigured"] = state.Tokens.ContainsKey(target),
            ["branchId"] = branch?["branchId"]?.DeepClone(),
            ["branchName"] = branch?["branchName"]?.DeepClone(),
            ["review"] = new JsonObject
            {
                ["pendingItems"] = branch?["pendingItems"]?.DeepClone() ?? 0,
                ["lastCompletedAt"] = branch?["lastCompletedAt"]?.DeepClone()
            },
            ["operations"] = operations
        };
        foreach (var key in new[] { "sendAt", "sendAt2", "returnAt", "lastAppliedAt", "tokenUpdatedAt" })
            runtime[key] = config[key]?.DeepClone();
        return new JsonObject { ["mixFiscalRuntime"] = runtime };
    }

    private static JsonObject Event(string at, string status, string phase, string operation, string code) => new()
    {
        ["occurredAt"] = at, ["status"] = status, ["phase"] = phase, ["subject"] = "unknown",
        ["operation"] = operation, ["code"] = code
    };

    private static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());
}
