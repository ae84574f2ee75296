// Stand-in for the One backend under /api/engine/: its activation (the licence) always refuses; it counts the users load and keeps the heartbeats.
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>
/// What the One stand-in received: how many activations it refused, the users loads and the
/// heartbeats with their diagnostics.
/// </summary>
public sealed class OneState
{
    public readonly object Gate = new();
    public int ActivationsRefused;
    public List<JsonObject> UsersLoads { get; } = [];
    public List<JsonObject> Heartbeats { get; } = [];
}

public static class OneStub
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<OneState>();
        var api = app.MapGroup("/api/engine");

        // A licence server is not rebuilt: every activation is refused, whatever it carries.
        api.MapPost("/activate", () =>
        {
            Interlocked.Increment(ref state.ActivationsRefused);
            return Results.Json(new { success = false, error = "ativacao recusada: licenca nao encontrada para este token" }, statusCode: 403);
        });

        // Users with a login are imported once per login; a permission is imported when its person
        // is one of the imported users.
        api.MapPost("/gestores-users", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            if (string.IsNullOrWhiteSpace((string?)body["engineToken"]))
                return Results.Json(new { success = false, error = "engine_token_required" }, statusCode: 401);
            var users = body["users"]?.AsArray() ?? [];
            var permissions = body["branchPermissions"]?.AsArray() ?? [];
            var imported = users
                .Where(user => !string.IsNullOrWhiteSpace((string?)user?["login"]))
                .DistinctBy(user => ((string)user!["login"]!).ToLowerInvariant())
                .ToList();
            var persons = imported.Select(user => (long?)user!["gestoresPersonId"]).ToHashSet();
            lock (state.Gate) state.UsersLoads.Add(body);
            return Results.Json(new
            {
                success = true,
                data = new
                {
                    usersReceived = users.Count,
                    usersImported = imported.Count,
                    usersSkipped = users.Count - imported.Count,
                    branchPermissionsReceived = permissions.Count,
                    branchPermissionsImported = permissions.Count(permission => persons.Contains((long?)permission?["gestoresPersonId"]))
                }
            });
        });

        api.MapPost("/heartbeat", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            lock (state.Gate) state.Heartbeats.Add(body);
            return Results.Json(new { success = true, data = new { } });
        });
    }
}
