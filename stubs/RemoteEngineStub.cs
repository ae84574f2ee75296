// Stand-in for the remote engine (the cloud sync server) under /api/v1/: keeps what TalneLor sends and answers from it.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>
/// What the remote engine stand-in holds: the records received per tenant and table, the
/// watermarks, the sale CFOP codes, the full-load queue, the SMART integrity work and the
/// management commands queued per tenant with what the engine answers.
/// </summary>
public sealed class RemoteEngineState
{
    public sealed record Row(string Tenant, string Table, JsonObject Data);
    public sealed record Work(string Tenant, int Branch, string Day, Guid Lease);
    public sealed record Command(int Id, string Type, JsonNode? Payload);

    public readonly object Gate = new();
    public List<Row> Rows { get; } = [];
    public Dictionary<(string Table, string Tenant), string> Watermarks { get; } = [];
    public List<string> CfopVenda { get; } = [];
    public List<string> CargaGeralQueue { get; } = [];
    public List<(string Tenant, bool Success, string? Error)> CargaGeralDone { get; } = [];
    public List<Work> IntegrityQueue { get; } = [];
    public Dictionary<string, string> IntegrityFinished { get; } = [];
    public List<(string Operation, JsonObject Body)> IntegrityReceived { get; } = [];
    public Dictionary<string, List<Command>> Commands { get; } = [];
    public int LastCommandId { get; set; }
    public List<(string Tenant, JsonObject Body)> Heartbeats { get; } = [];
    public List<(string Tenant, JsonObject Body)> CommandResults { get; } = [];
    public List<(string Tenant, JsonObject Body)> Logs { get; } = [];
    /// <summary>Tables whose sync/down answers 500, to try a remote that fails.</summary>
    public HashSet<string> FailingTables { get; } = [];
    /// <summary>Records made in the app, pending for sync/up until confirmed; the confirmation's keys merge into them.</summary>
    public List<UpRecord> Up { get; } = [];
    public long LastUpId { get; set; }

    public sealed record UpRecord(string Tenant, string Table, JsonObject Data)
    {
        public bool Confirmed { get; set; }
    }

    /// <summary>Queues a record made in the app for sync/up under a new id, and answers the id.</summary>
    public long Queue(string tenant, string table, JsonObject record)
    {
        lock (Gate)
        {
            record["id"] = ++LastUpId;
            Up.Add(new(tenant, table, record));
            return LastUpId;
        }
    }

    public int Count(string tenant, string table)
    {
        lock (Gate) return Rows.Count(row => row.Tenant == tenant && row.Table == table);
    }
}

public static class RemoteEngineStub
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<RemoteEngineState>();
        var api = app.MapGroup("/api/v1");

        api.MapGet("/engine/status", () => Results.Ok(new { success = true }));

        api.MapPost("/engine/sync/down", async (HttpRequest request) =>
        {
            var tenant = Tenant(request);
            var body = await ReadAsync(request);
            var table = (string)body["table"]!;
            if (state.FailingTables.Contains(table)) return Results.Problem("falha simulada", statusCode: 500);
            var records = body["records"]!.AsArray();
            lock (state.Gate)
            {
                foreach (var record in records) state.Rows.Add(new(tenant, table, record!.DeepClone().AsObject()));
                if (body["sourceWatermark"]?.GetValue<string>() is { } watermark) state.Watermarks[(table, tenant)] = watermark;
            }
            return Ok(new { recordsProcessed = records.Count });
        });

        api.MapGet("/engine/sync/down/state", (HttpRequest request, string table) =>
        {
            lock (state.Gate)
                return state.Watermarks.TryGetValue((table, Tenant(request)), out var watermark)
                    ? Ok(new { source_watermark = watermark })
                    : Results.NotFound();
        });

        // The last sale, item and payment received for the branch, in the order the engine pages them.
        MapLast("last-venda", "app_vendas", "id_venda_gestores", withHora: true);
        MapLast("last-venda-item", "app_vendas_itens", "id_vd_prod_gestores", withHora: false);
        MapLast("last-venda-pagamento", "app_vendas_pagamentos", "id_vd_pgto_gestores", withHora: false);

        // Records of the branch that are not in the engine's active list are marked cancelled.
        MapReconcile("pedidos/reconciliar-ausentes-gestores", "app_pedidos", "id_ped_venda_gestores");
        MapReconcile("nota-saida/reconciliar-ausentes-gestores", "app_nota_saida", "id_nota_saida_gestores");

        // Upward: the pending records of the table and tenant, oldest first; a confirmation (by id)
        // ends its record's wait and keeps the keys Gestores gave it.
        api.MapGet("/engine/sync/up", (HttpRequest request, string table, int limit) =>
        {
            lock (state.Gate)
                return Ok(new { records = state.Up.Where(up => up.Tenant == Tenant(request) && up.Table == table && !up.Confirmed)
                    .Take(limit).Select(up => up.Data.DeepClone()).ToArray() });
        });
        api.MapPost("/engine/sync/confirm", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (state.Gate)
            {
                var confirmed = 0;
                foreach (var confirmation in body["records"]!.AsArray().Select(record => record!.AsObject()))
                {
                    var up = state.Up.FirstOrDefault(up => up.Tenant == Tenant(request) && up.Table == (string?)body["table"]
                        && !up.Confirmed && (long?)up.Data["id"] == (long?)confirmation["id"]);
                    if (up is null) continue;
                    up.Confirmed = true;
                    foreach (var (key, value) in confirmation) up.Data[key] = value?.DeepClone();
                    confirmed++;
                }
                return Ok(new { confirmed });
            }
        });

        // An app order gets the copy Gestores holds of it.
        api.MapPost("/engine/sync/pedidos/reconciliar-gestores", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (state.Gate)
            {
                var orders = state.Up.Where(up => up.Tenant == Tenant(request) && up.Table == "pedidos"
                    && (long?)up.Data["id"] == (long?)body["appPedidoId"]).ToList();
                orders.ForEach(order => order.Data["gestores"] = body["snapshot"]?.DeepClone());
                return Ok(new { updated = orders.Count });
            }
        });

        api.MapPost("/engine/sync/bi-period/clear", async (HttpRequest request) =>
        {
            var tenant = Tenant(request);
            var body = await ReadAsync(request);
            var branch = (int)body["codFilial"]!;
            var start = DateOnly.FromDateTime(body["startDate"]!.GetValue<DateTime>());
            var end = DateOnly.FromDateTime(body["endDate"]!.GetValue<DateTime>());
            lock (state.Gate)
            {
                var removed = state.Rows.Where(row => row.Tenant == tenant && Branch(row) == branch
                    && FirstDate(row.Data) is { } day && day >= start && day <= end).ToList();
                // Note items carry no date: they go with their note.
                var notes = removed.Where(row => row.Table == "app_nota_saida").Select(row => Id(row, "id_nota_saida_gestores")).ToHashSet();
                removed.AddRange(state.Rows.Where(row => row.Tenant == tenant && row.Table == "app_nota_saida_itens"
                    && notes.Contains(Id(row, "id_nota_saida_gestores"))));
                state.Rows.RemoveAll(removed.Contains);
                return Ok(new { deleted = removed.Count });
            }
        });

        api.MapGet("/engine/cfop-venda/codigos", () => { lock (state.Gate) return Ok(state.CfopVenda.ToArray()); });

        // Full load: a queue of tenants; the first is the one in progress.
        api.MapPost("/engine/carga-geral/start", (HttpRequest request) =>
        {
            lock (state.Gate)
            {
                if (!state.CargaGeralQueue.Contains(Tenant(request))) state.CargaGeralQueue.Add(Tenant(request));
                return Ok(new { position = state.CargaGeralQueue.IndexOf(Tenant(request)) + 1 });
            }
        });
        api.MapGet("/engine/carga-geral/status", () =>
        {
            lock (state.Gate)
                return Results.Ok(new { success = true, inProgress = state.CargaGeralQueue.Count > 0, currentTenantCnpj = state.CargaGeralQueue.FirstOrDefault() });
        });
        api.MapPost("/engine/carga-geral/complete", (HttpRequest request) => EndCargaGeral(Tenant(request), null));
        api.MapPost("/engine/carga-geral/fail", async (HttpRequest request) =>
            EndCargaGeral(Tenant(request), (string?)(await ReadAsync(request))["error"] ?? string.Empty));

        // SMART integrity: the plan hands out the queued days of the branch; a probe matches when
        // the hash is the one last finished for that tenant, branch and day.
        api.MapGet("/engine/smart-integrity/plan", (HttpRequest request, int codFilial) =>
        {
            lock (state.Gate)
            {
                var work = state.IntegrityQueue.Where(item => item.Tenant == Tenant(request) && item.Branch == codFilial).ToList();
                if (work.Count == 0) return Results.NotFound();
                state.IntegrityQueue.RemoveAll(work.Contains);
                return Ok(new { work = work.Select(item => new { day = item.Day, lease = item.Lease }) });
            }
        });
        api.MapPost("/engine/smart-integrity/{operation}", async (HttpRequest request, string operation) =>
        {
            var body = await ReadAsync(request);
            var key = $"{Tenant(request)}|{body["codFilial"]}|{body["day"]}";
            lock (state.Gate)
            {
                state.IntegrityReceived.Add((operation, body));
                if (operation == "finish") state.IntegrityFinished[key] = (string)body["hash"]!;
                return operation == "probe"
                    ? Results.Ok(new { matches = state.IntegrityFinished.GetValueOrDefault(key) == (string?)body["hash"] })
                    : Results.Ok(new { success = true });
            }
        });

        // Management: the heartbeat hands out (and drops) the commands queued for its tenant; the
        // results and logs are kept as received.
        api.MapPost("/management/garrobex/heartbeat", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (state.Gate)
            {
                state.Heartbeats.Add((Tenant(request), body));
                var commands = state.Commands.Remove(Tenant(request), out var queued) ? queued : [];
                return Ok(new { pendingCommands = commands.Select(command => new { id = command.Id, type = command.Type, payload = command.Payload }) });
            }
        });
        api.MapPost("/management/garrobex/command/result", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (state.Gate) state.CommandResults.Add((Tenant(request), body));
            return Ok(new { received = true });
        });
        api.MapPost("/management/garrobex/logs", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            lock (state.Gate) state.Logs.Add((Tenant(request), body));
            return Ok(new { received = body["logs"]?.AsArray().Count ?? 0 });
        });

        // Stand-in only: queue a management command {tenantCnpj, type, payload}; answers its id.
        app.MapPost("/stub/remote/management/command", async (HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            var tenant = new string(((string?)body["tenantCnpj"] ?? string.Empty).Where(char.IsDigit).ToArray());
            lock (state.Gate)
            {
                var command = new RemoteEngineState.Command(++state.LastCommandId, (string)body["type"]!, body["payload"]?.DeepClone());
                if (!state.Commands.TryGetValue(tenant, out var queue)) state.Commands[tenant] = queue = [];
                queue.Add(command);
                return Results.Ok(new { id = command.Id });
            }
        });

        // Stand-in only: queue records made in the app, [{...}] for ?tenantCnpj&table; answers their ids.
        app.MapPost("/stub/remote/sync/up", async (HttpRequest request, string tenantCnpj, string table) =>
            Results.Ok((await JsonNode.ParseAsync(request.Body))!.AsArray()
                .Select(record => state.Queue(tenantCnpj, table, record!.DeepClone().AsObject())).ToArray()));

        // Stand-in only: give the sale CFOP codes and queue integrity days for a try.
        app.MapPut("/stub/remote/cfop-venda", (string[] codes) =>
        {
            lock (state.Gate) { state.CfopVenda.Clear(); state.CfopVenda.AddRange(codes); }
        });
        app.MapPost("/stub/remote/smart-integrity", (string tenantCnpj, int codFilial, string day) =>
        {
            lock (state.Gate) state.IntegrityQueue.Add(new(tenantCnpj, codFilial, day, Guid.NewGuid()));
        });

        void MapLast(string route, string table, string idField, bool withHora) =>
            api.MapGet($"/engine/sync/{route}", (HttpRequest request, int codFilial) =>
            {
                lock (state.Gate)
                {
                    var last = state.Rows.Where(row => row.Tenant == Tenant(request) && row.Table == table && Branch(row) == codFilial)
                        .OrderBy(row => (string?)row.Data["data"], StringComparer.Ordinal)
                        .ThenBy(row => withHora ? (string?)row.Data["hora"] : null, StringComparer.Ordinal)
                        .ThenBy(row => Id(row, idField))
                        .LastOrDefault();
                    return last is null ? Results.NotFound() : Ok(last.Data);
                }
            });

        void MapReconcile(string route, string table, string idField) =>
            api.MapPost($"/engine/sync/{route}", async (HttpRequest request) =>
            {
                var body = await ReadAsync(request);
                var branch = (int)body["codFilial"]!;
                var active = body["activeGestoresIds"]!.AsArray().Select(id => (long)id!).ToHashSet();
                lock (state.Gate)
                {
                    var missing = state.Rows.Where(row => row.Tenant == Tenant(request) && row.Table == table && Branch(row) == branch
                        && !active.Contains(Id(row, idField)) && row.Data["cancelado"] is null).ToList();
                    missing.ForEach(row => row.Data["cancelado"] = true);
                    return Ok(new { updated = missing.Count });
                }
            });

        IResult EndCargaGeral(string tenant, string? error)
        {
            lock (state.Gate)
            {
                if (!state.CargaGeralQueue.Remove(tenant)) return Results.NotFound();
                state.CargaGeralDone.Add((tenant, error is null, error));
                return Ok(new { tenant });
            }
        }
    }

    private static IResult Ok(object data) => Results.Ok(new { success = true, data });

    private static string Tenant(HttpRequest request) => request.Headers["X-Tenant-ID"].ToString();

    private static async Task<JsonObject> ReadAsync(HttpRequest request)
        => (await JsonNode.ParseAsync(request.Body))!.AsObject();

    private static int? Branch(RemoteEngineState.Row row)
        => row.Data["cod_filial"] is JsonValue value && value.TryGetValue<int>(out var branch) ? branch : null;

    private static long Id(RemoteEngineState.Row row, string field)
        => row.Data[field] is JsonValue value && value.TryGetValue<long>(out var id) ? id : 0;

    /// <summary>The date a BI period is cut by: due date, entry date, sale date, issue date.</summary>
    private static DateOnly? FirstDate(JsonObject data)
    {
        foreach (var field in new[] { "data_vencimento", "data_lancamento", "data", "data_emissao" })
        {
            if (data[field] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length >= 10
                && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd", out var day))
                return day;
        }

        return null;
    }
}
