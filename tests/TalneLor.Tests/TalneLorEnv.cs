using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Stubs;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;

namespace TalneLor.Tests;

/// <summary>
/// Shared setup for the TalneLor tests: a fresh, uniquely named Gestores database built from
/// stubs/gestores/schema.sql (+ seed.sql) on GARROBEX_TEST_PG, and the stand-in host started
/// in-process on a free loopback port.
/// Use: <c>await using var env = await TalneLorEnv.StartAsync();</c> then env.Options (Gestores
/// points at the new database, RemoteEngine.Url at the stand-in), env.Database, env.Remote (the
/// RemoteEngineClient, configured for env.Activation), env.RemoteState (what the stand-in
/// received), env.ExecAsync(sql) to change the data, env.Stubs.Services for the other stand-ins.
/// Another activation: <c>var a = env.Activation with { TenantCnpj = "..." }; env.Remote.Configure(env.Options, a);</c>
/// Each call makes its own database and host, so tests may run in parallel.
/// </summary>
public sealed class TalneLorEnv : IAsyncDisposable
{
    private static readonly string StubsDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    private readonly string _admin;
    private readonly string _name;

    private TalneLorEnv(string admin, string name, WebApplication stubs, EngineOptions options)
    {
        _admin = admin;
        _name = name;
        Stubs = stubs;
        Options = options;
        Database = new GestoresDatabase(options);
        Remote = new RemoteEngineClient(new HttpClient(), NullLogger<RemoteEngineClient>.Instance);
        Remote.Configure(options, Activation);
    }

    public WebApplication Stubs { get; }
    public EngineOptions Options { get; }
    public GestoresDatabase Database { get; }
    public RemoteEngineClient Remote { get; }
    public RemoteEngineState RemoteState => Stubs.Services.GetRequiredService<RemoteEngineState>();

    /// <summary>
    /// Built here, in the tests' own code (the One activation stays a licence check): no tenant, so
    /// each branch syncs under its own CNPJ.
    /// </summary>
    public EngineActivationState Activation { get; } =
        new(true, 1, null, null, "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(), null);

    /// <summary>
    /// Puts stubs/systemctl first on PATH with its units kept in the given folder (process-wide:
    /// the tests that use it share the IntegracaoMix collection).
    /// </summary>
    public static void UseSystemctlStandIn(string units)
    {
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(StubsDir))
            Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_DIR", units);
    }

    public static async Task<TalneLorEnv> StartAsync(bool seed = true)
    {
        var admin = Environment.GetEnvironmentVariable("GARROBEX_TEST_PG")
            ?? throw new InvalidOperationException("GARROBEX_TEST_PG nao definido.");
        var name = "gestores_" + Guid.NewGuid().ToString("N")[..12];
        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync();
            await new NpgsqlCommand($"create database {name}", connection).ExecuteNonQueryAsync();
        }

        var builder = new NpgsqlConnectionStringBuilder(admin) { Database = name };
        await using (var connection = new NpgsqlConnection(builder.ConnectionString))
        {
            await connection.OpenAsync();
            foreach (var file in seed ? new[] { "schema.sql", "seed.sql" } : ["schema.sql"])
                await new NpgsqlCommand(await File.ReadAllTextAsync(Path.Combine(StubsDir, "gestores", file)), connection).ExecuteNonQueryAsync();
        }

        var stubs = StubHost.Build(["--urls", "http://127.0.0.1:0"]);
        await stubs.StartAsync();
        var options = new EngineOptions
        {
            Gestores = { Host = builder.Host!, Port = builder.Port, Database = name, Username = builder.Username!, Password = builder.Password! },
            RemoteEngine = { Url = StubHost.BaseAddress(stubs), AllowPrivateUrl = true }
        };
        return new TalneLorEnv(admin, name, stubs, options);
    }

    public async Task ExecAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_admin) { Database = _name }.ConnectionString);
        await connection.OpenAsync();
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Stubs.DisposeAsync();
        await using var connection = new NpgsqlConnection(_admin);
        await connection.OpenAsync();
        await new NpgsqlCommand($"drop database if exists {_name} with (force)", connection).ExecuteNonQueryAsync();
    }
}
