using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Garrobex.Integration;
using TalneLor.Runtime;

namespace TalneLor.Tests;

/// <summary>
/// The MixFiscal clients against the IntegracaoMix stand-in, each reaching it through the key file.
/// </summary>
[Collection(IntegracaoMixCollection.Name)]
public sealed class MixFiscalTests(IntegracaoMixHost host)
{
    /// <summary>
    /// Target has the same digits as the punctuated target in the configuration test, so both reach
    /// the same branch.
    /// </summary>
    private const string Target = "11222333000262";

    /// <summary>
    /// Turns an anonymous object into a JsonElement, the payload shape the runtime client methods
    /// accept.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// The window runs from one hour ago to one minute ahead, so events written just before the
    /// call fall inside it.
    /// </summary>
    private static MixFiscalDiagnosticRequest Window(string target) =>
        new(target, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMinutes(1));

    /// <summary>
    /// Four branches are seeded to cover the edge cases: a punctuated full CNPJ, a three-digit
    /// CNPJ, a null pending count and a pending count given as a string.
    /// </summary>
    [Fact]
    public async Task ReviewSummariesKeepBranchesWithAFullCnpjAndTheReportComesAsAFile()
    {
        using var http = new HttpClient();
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches",
            new { branchId = "7", branchName = "Loja Sete", branchCnpj = "11.222.333/0007-77", pendingItems = 3, taxStatus = new { icms = "ok" } });
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches",
            new { branchId = "8", branchName = "Sem CNPJ", branchCnpj = "123", pendingItems = 1 });
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches",
            new { branchId = "9", branchName = "Loja Nove", branchCnpj = "11222333000939", pendingItems = (int?)null });
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches",
            new { branchId = "10", branchName = "Loja Dez", branchCnpj = "11222333001004", pendingItems = "4" });
        // The client is created without arguments; it reaches the host only through the key file
        // the fixture wrote.
        var client = new MixFiscalReviewClient();

        var summaries = await client.GetSummariesAsync(default);
        // The report is asked for with branch 7's CNPJ in digits-only form.
        var report = await client.GenerateReportAsync("11222333000777", default, "divergences");

        // Branches 7 and 8 are both seeded, so requiring exactly one of them proves the branch
        // with CNPJ "123" was dropped.
        var branch = Assert.Single(summaries, item => item.BranchId is "7" or "8");
        // The CNPJ comes back as digits only (11.222.333/0007-77 becomes 11222333000777) and
        // taxStatus stays a JSON object.
        Assert.Equal(("11222333000777", 3, "ok"), (branch.BranchCnpj, branch.PendingItems, branch.TaxStatus?.GetProperty("icms").GetString()));
        // A pending count that is null or a string counts as none.
        Assert.Equal([0, 0], summaries.Where(item => item.BranchId is "9" or "10").Select(item => item.PendingItems));
        Assert.True(report.Success, report.Error);
        // The file name is the report kind followed by the digits-only CNPJ, with a .csv
        // extension.
        Assert.Equal("divergences-11222333000777.csv", report.FileName);
        Assert.Contains("Loja Sete", Encoding.UTF8.GetString(report.Content!));
    }

    /// <summary>
    /// One configuration and one operation are sent; their effects are then read back through
    /// runtime state, credential and diagnostics.
    /// </summary>
    [Fact]
    public async Task RuntimeConfigurationOperationCredentialAndDiagnosticsGoThroughTheContract()
    {
        var client = new MixFiscalRuntimeClient();

        // The token is sent with spaces around it; the credential read later must give it back
        // trimmed.
        var configured = await client.ConfigureAsync(Json(new { targetCnpj = "11.222.333/0002-62", branchEnabled = true, sendAt = "07:30", token = " segredo " }), default);
        var operation = await client.RunOperationAsync(Json(new
        {
            targetCnpj = Target, action = "check_returns", operationId = Guid.NewGuid().ToString("N"),
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
        }), default);
        var state = await client.ReadRuntimeAsync(Target, default);
        var credential = await MixFiscalCredentialClient.ReadAsync(Target, default);
        using var http = new HttpClient();
        // Diagnostics take the key explicitly, so the fixture's Key is passed instead of the key
        // file.
        var diagnostics = await MixFiscalDiagnosticsClient.ReadAsync(http, Window(Target), host.Key, default);

        Assert.True(configured.Success, configured.Error);
        var runtime = configured.Runtime!.Value;
        // pricingEnabled was not in the payload and comes back false; tokenConfigured is true
        // although the token itself is not echoed.
        Assert.Equal((true, false, "07:30", true), (runtime.GetProperty("branchEnabled").GetBoolean(),
            runtime.GetProperty("pricingEnabled").GetBoolean(), runtime.GetProperty("sendAt").GetString(), runtime.GetProperty("tokenConfigured").GetBoolean()));
        Assert.True(operation.Success, operation.Error);
        var checkReturns = state!.Value.GetProperty("operations").GetProperty("checkReturns");
        // check_returns is reported as sent and busy, because the operation was only started.
        Assert.Equal(("sent", true), (checkReturns.GetProperty("status").GetString(), checkReturns.GetProperty("isBusy").GetBoolean()));
        Assert.Equal("segredo", credential?.Token);
        Assert.NotNull(diagnostics);
        // The same operation shows as running in diagnostics, listed before the configuration
        // event.
        Assert.Equal(new[] { ("check_returns", "running"), ("configuration", "success") },
            diagnostics.Rows.Select(row => (row.Operation, row.Status)));
        Assert.All(diagnostics.Rows, row => Assert.Equal("integracaomix_api", row.Source));
    }

    /// <summary>
    /// Payloads with no setting to change, or with an operation that has already expired, must fail
    /// before any request reaches the host.
    /// </summary>
    [Fact]
    public async Task APayloadTheContractRejectsIsRefusedWithItsErrorAndNeverSent()
    {
        var client = new MixFiscalRuntimeClient();
        // The host's event count is taken first; an unchanged count at the end shows nothing was
        // sent.
        var before = host.State.Events.Count;

        var noChange = await client.ConfigureAsync(Json(new { targetCnpj = Target }), default);
        // expiresAt is one minute in the past, compared with five minutes ahead in the accepted
        // case.
        var expired = await client.RunOperationAsync(Json(new
        {
            targetCnpj = Target, action = "send_products", operationId = Guid.NewGuid().ToString("N"),
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(-1)
        }), default);

        Assert.Equal((false, "Parametros da configuracao MixFiscal invalidos."), (noChange.Success, noChange.Error));
        Assert.Equal((false, "Operacao MixFiscal invalida ou expirada."), (expired.Success, expired.Error));
        Assert.Equal(before, host.State.Events.Count);
    }

    /// <summary>
    /// With the wrong key, reads return empty or null and writes fail, instead of throwing.
    /// </summary>
    [Fact]
    public async Task AWrongKeyGivesNothing()
    {
        const string other = "99888777000166";
        var client = new MixFiscalRuntimeClient();
        using var http = new HttpClient();
        await http.PostAsJsonAsync("http://127.0.0.1:5038/stub/integracaomix/branches", new { branchId = "3", branchCnpj = other });
        // Seeding is done while the correct key is still in place, so branch 3 and its token do
        // exist on the host.
        await client.ConfigureAsync(Json(new { targetCnpj = other, token = "segredo" }), default);
        // The key file is overwritten with a wrong key; the finally block has to restore it,
        // because the other tests in the collection read the same file.
        host.WriteKey("chave-errada");
        try
        {
            Assert.Empty(await new MixFiscalReviewClient().GetSummariesAsync(default));
            Assert.Null(await MixFiscalCredentialClient.ReadAsync(other, default));
            Assert.Null(await client.ReadRuntimeAsync(other, default));
            Assert.False((await client.ConfigureAsync(Json(new { targetCnpj = other, branchEnabled = true }), default)).Success);
            // The explicit wrong key is also rejected when it is passed directly instead of read
            // from the file.
            Assert.Null(await MixFiscalDiagnosticsClient.ReadAsync(http, Window(other), "chave-errada", default));
        }
        finally
        {
            host.WriteKey(host.Key);
        }
    }

    /// <summary>
    /// Local evidence is built from two files under BackendRoot: the activity state JSON and the
    /// monitor output log.
    /// </summary>
    [Fact]
    public async Task LocalEvidenceReadsTheActivityAndTheFailuresOfTheBackendLogs()
    {
        // Log lines are stamped in local time, matching how they are written; activity times use
        // UTC offsets.
        var now = DateTime.Now;
        var utc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(Path.Combine(host.BackendRoot, "logs"));
        // The success entry spans three to two minutes ago, which gives DurationMs 60_000. The
        // failed entry is two days old, outside the one-hour window, so the test expects no row
        // for it.
        await File.WriteAllTextAsync(Path.Combine(host.BackendRoot, "monitor-activity-state.json"), JsonSerializer.Serialize(new object[]
        {
            new { key = "mixfiscal-returns", status = "success", title = "Retornos PIS/COFINS", startedAt = utc.AddMinutes(-3), updatedAt = utc.AddMinutes(-2), productsAnalyzed = 40 },
            new { key = "mixfiscal-returns", status = "running", title = "Retornos NCM", updatedAt = utc.AddMinutes(-4), productsAnalyzed = (int?)null },
            new { key = "mixfiscal-returns", status = "failed", title = "Retornos ICMS", updatedAt = utc.AddDays(-2) }
        }));
        // Only the log line one minute ago falls inside the window; the test expects code 57014
        // and column ncm to be taken from it.
        await File.WriteAllTextAsync(Path.Combine(host.BackendRoot, "logs", "monitor-api.out.log"),
            $"[{now.AddMinutes(-1):yyyy-MM-ddTHH:mm:ss}] MixFiscal return polling failed. Npgsql.PostgresException (0x80004005): 57014: canceling statement on column \"ncm\"\n" +
            "   at IntegracaoMix.Fiscal.ProductTaxNormalizationService.ApplyAsync() relation \"segredo_do_cliente\"\n");

        var evidence = await MixFiscalLocalEvidenceReader.ReadAsync(Window(Target), default);

        Assert.True(evidence.Available);
        Assert.False(evidence.Truncated);
        // The rows must come in this order: the log failure first, then the success activity, then
        // the running activity, whose null product count stays null.
        Assert.Collection(evidence.Rows,
            log => Assert.Equal(("monitor_log", "failed", "apply", "normalize", "database", "57014", "ncm", "PostgresException"),
                (log.Source, log.Status, log.Phase, log.Operation, log.Code, log.SqlState, log.Identifier, log.ExceptionType)),
            activity => Assert.Equal(("monitor_activity", "pis_cofins", "activity_success", 60_000, 40),
                (activity.Source, activity.Subject, activity.Code, activity.DurationMs ?? 0, activity.ProductsAnalyzed ?? 0)),
            running => Assert.Equal(("ncm_cest", "activity_running", null), (running.Subject, running.Code, running.ProductsAnalyzed)));
    }

    [Fact]
    public async Task AnEarlierWindowIsFoundInALargeLogWhoseNewestLinesComeAfterIt()
    {
        var now = DateTime.Now;
        Directory.CreateDirectory(Path.Combine(host.BackendRoot, "logs"));
        // One failure inside the window, then more than the 6.5 MiB read limit of lines after it.
        var later = $"[{now.AddMinutes(-30):yyyy-MM-ddTHH:mm:ss}] Monitor ativo, nenhuma pendencia nova.\n";
        // 7_340_032 bytes is 7 MiB. At 61 ASCII bytes per line, integer division gives 120,328
        // lines, about 7,340,008 bytes, all after the early failure.
        await File.WriteAllTextAsync(Path.Combine(host.BackendRoot, "logs", "monitor-api.out.log"),
            $"[{now.AddMinutes(-90):yyyy-MM-ddTHH:mm:ss}] MixFiscal return polling failed. System.TimeoutException: tempo esgotado\n" +
            string.Concat(Enumerable.Repeat(later, 7_340_032 / later.Length)));

        // The window runs from two hours ago to one hour ago: the failure at ninety minutes ago
        // falls inside it, and the lines at thirty minutes ago fall after it.
        var evidence = await MixFiscalLocalEvidenceReader.ReadAsync(
            new(Target, DateTimeOffset.UtcNow.AddHours(-2), DateTimeOffset.UtcNow.AddHours(-1)), default);

        var row = Assert.Single(evidence.Rows, row => row.Source == "monitor_log");
        // The test expects a TimeoutException message to map to code timeout under operation
        // return_polling.
        Assert.Equal(("failed", "return_polling", "timeout"), (row.Status, row.Operation, row.Code));
    }
}
