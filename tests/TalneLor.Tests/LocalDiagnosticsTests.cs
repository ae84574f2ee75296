using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.Runtime;
using TalneLor.RuntimeUpdates;
using TalneLor.Sync;

namespace TalneLor.Tests;

/// <summary>
/// LocalDiagnosticsReader on this machine, the seeded Gestores, the systemctl stand-in and the
/// IntegracaoMix stand-in (so in its collection).
/// </summary>
[Collection(IntegracaoMixCollection.Name)]
public sealed class LocalDiagnosticsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose removes it with everything
    /// written under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("talnelor-diagnostics-").FullName;

    // Branches 1 (11222333000181) and 2 (11222333000262) are active in the seed, 3 (11222333000343) is not.
    private readonly EngineActivationState _activation = new(true, 1, "11222333000181", ["11222333000181", "11222333000343"],
        "token-de-teste", DateTimeOffset.UtcNow, new SyncOptions(), null);

    private LocalDiagnosticsReader Reader(EngineOptions options)
    {
        // The content root is the temporary folder, so no activation file is found there (see the
        // MixFiscal token assertion).
        var environment = new HostingEnvironment { ContentRootPath = _root };
        return new LocalDiagnosticsReader(options, new MachineIdentity(environment), new BranchRules(new GestoresDatabase(options)),
            new ThirdPartyTokenStore(options, environment), new MixFiscalReviewClient(), new MixFiscalRuntimeClient(),
            new RuntimeUpdateServiceControl(NullLogger<RuntimeUpdateServiceControl>.Instance));
    }

    [Fact]
    public async Task SnapshotComparesGestoresWithTheActivationAndForTenantKeepsOnlyThatTenant()
    {
        await using var env = await TalneLorEnv.StartAsync();
        var units = Path.Combine(_root, "units");
        Directory.CreateDirectory(units);
        File.WriteAllText(Path.Combine(units, "TalneLor"), "active");
        File.WriteAllText(Path.Combine(units, "VallaNix"), "inactive");
        TalneLorEnv.UseSystemctlStandIn(units);
        using var http = new HttpClient();
        // Reviews exist for branches 1 and 2, but ForTenant keeps only the one whose CNPJ matches
        // the tenant.
        foreach (var cnpj in new[] { "11222333000181", "11222333000262" })
            await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches", new { branchId = cnpj[^3..], branchCnpj = cnpj, pendingItems = 2 });
        await new MixFiscalRuntimeClient().ConfigureAsync(JsonSerializer.SerializeToElement(new { targetCnpj = "11222333000181", token = "token-mixfiscal" }), default);
        // Pointing the probe at the local stub yields a 204 without leaving the machine.
        env.Options.Diagnostics.InternetProbeUrl = StubHost.BaseAddress(env.Stubs) + "/generate_204";

        var snapshot = await Reader(env.Options).ReadAsync(_activation, default);

        Assert.True(snapshot.CompanyRead.HasGestoresConnection);
        // Branch 2 is active in Gestores but not in the activation. Branch 3 is in the activation
        // but absent from Gestores, so it has no branch code.
        Assert.Equal(new[] { ("1", "11222333000181", true, true), ("2", "11222333000262", true, false), ("", "11222333000343", false, true) },
            snapshot.Companies.Select(company => (company.BranchCode, company.Cnpj, company.ActiveInGestores, company.AuthorizedInOne)));
        Assert.Equal(new[] { ("TalneLor", "running"), ("VallaNix", "stopped"), ("GarrobexCore", "not_installed"), ("GarrobexIntegracaoMix", "not_installed") },
            snapshot.Services.Select(service => (service.ServiceName, service.Status)));
        Assert.Equal((true, "online", (int?)204), (snapshot.Network.Internet.Reachable, snapshot.Network.Internet.Status, snapshot.Network.Internet.StatusCode));
        // No activation file in this content root: the engine's missing file is reported first.
        Assert.Equal(("not_configured", "Arquivo de ativacao nao encontrado"), (snapshot.MixFiscalToken.Status, snapshot.MixFiscalToken.Message));
        // Stopped VallaNix alone makes the overall status "attention" rather than an error.
        Assert.Equal("attention", snapshot.Status);
        Assert.Contains("Servico VallaNix parado", snapshot.Summary);

        // The formatted CNPJ must select the same tenant as its bare digits.
        var tenant = snapshot.ForTenant("11.222.333/0001-81");
        var other = snapshot.ForTenant("11222333000343");

        Assert.Equal("11222333000181", Assert.Single(tenant.MixFiscalReviews).BranchCnpj);
        Assert.Equal("token-mixfiscal", tenant.Credential?.Token);
        Assert.Equal("11222333000181", tenant.MixFiscalRuntime?.GetProperty("targetCnpj").GetString());
        // The credential token is reachable as a property, yet the serialized tenant must not
        // contain it.
        Assert.DoesNotContain("token-mixfiscal", JsonSerializer.Serialize(tenant));
        Assert.Equal((0, null, null), (other.MixFiscalReviews.Count, other.Credential, other.MixFiscalRuntime));
    }

    [Fact]
    public async Task UnreachableInternetAndGestoresAreReportedNotThrown()
    {
        // Binding port 0 and stopping at once leaves a port that was just free, so both probes get
        // refused connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var options = new EngineOptions
        {
            Gestores = { Host = "127.0.0.1", Port = closedPort, Username = "ninguem" },
            Diagnostics = { InternetProbeUrl = $"http://127.0.0.1:{closedPort}/generate_204", InternetProbeTimeoutSeconds = 2 }
        };

        var snapshot = await Reader(options).ReadAsync(_activation, default);

        Assert.Equal((false, "offline", (int?)null), (snapshot.Network.Internet.Reachable, snapshot.Network.Internet.Status, snapshot.Network.Internet.StatusCode));
        Assert.False(snapshot.CompanyRead.HasGestoresConnection);
        Assert.StartsWith("Nao foi possivel ler as filiais do Gestores", snapshot.CompanyRead.ErrorMessage);
        // With Gestores unreachable the status is "error", and no password is set in these
        // options.
        Assert.Equal(("error", false), (snapshot.Status, snapshot.GestoresConnection.PasswordConfigured));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
