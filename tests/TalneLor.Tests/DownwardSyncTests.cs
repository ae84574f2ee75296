using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using TalneLor.Gestores;
using TalneLor.Runtime;
using TalneLor.Sync;

namespace TalneLor.Tests;

/// <summary>
/// The downward sync (Gestores to the remote engine) as the orchestrator calls it, on the seed of
/// stubs/gestores and the remote engine stand-in.
/// </summary>
public sealed class DownwardSyncTests : IAsyncLifetime
{
    /// <summary>
    /// CNPJs of the seeded branches; branches 1 and 2 map to Tenant1 and Tenant2, and Tenant3 must
    /// never receive a row.
    /// </summary>
    private const string Tenant1 = "11222333000181", Tenant2 = "11222333000262", Tenant3 = "11222333000343";
    private TalneLorEnv _env = null!;
    private DownwardNativeSync _sync = null!;

    public async Task InitializeAsync()
    {
        _env = await TalneLorEnv.StartAsync();
        _env.RemoteState.CfopVenda.Add("5102");
        var database = _env.Database;
        _sync = new DownwardNativeSync(_env.Options, database, new GestoresUserLoadReader(database), new BranchRules(database),
            _env.Remote, new ConsoleTelemetry(), NullLogger<DownwardNativeSync>.Instance);
    }

    public async Task DisposeAsync() => await _env.DisposeAsync();

    private int Count(string tenant, string table) => _env.RemoteState.Count(tenant, table);

    /// <summary>
    /// The cast unboxes, so the stored id must be a boxed long; the result is sorted so asserts can
    /// compare against ordered literals.
    /// </summary>
    private long[] Ids(string tenant, string table, string key)
    {
        // Rows is read under the remote state's Gate lock, as every direct read of it in this
        // class is.
        lock (_env.RemoteState.Gate)
            return _env.RemoteState.Rows.Where(row => row.Tenant == tenant && row.Table == table)
                .Select(row => (long)row.Data[key]!).Order().ToArray();
    }

    [Fact]
    public async Task OperationalCatalogAndLiveBiSendTheSeededRowsOfEachActiveBranch()
    {
        // Both runs are concatenated so one Assert.All checks every module of every branch.
        var results = (await _sync.RunOperationalCatalogBranchesAsync(_env.Activation, true, default))
            .Concat(await _sync.RunBiLiveBranchesAsync(_env.Activation, default)).ToList();

        Assert.All(results, result => Assert.True(result.Success, result.Error));
        // Branch 2 takes payment forms from branch 1 (sharing table) but keeps its own prices.
        Assert.Equal((3, 3), (Count(Tenant1, "app_formas_pagamento"), Count(Tenant2, "app_formas_pagamento")));
        // Branch 2 keeps its own prices: 2 rows against branch 1's 3.
        Assert.Equal((3, 2), (Count(Tenant1, "app_produtos_precos_filial"), Count(Tenant2, "app_produtos_precos_filial")));
        Assert.Equal((3, 3), (Count(Tenant1, "app_bi_visao_item"), Count(Tenant2, "app_bi_visao_item")));
        Assert.Equal([101, 102, 103], Ids(Tenant1, "app_vendas", "id_venda_gestores"));
        Assert.Equal([201], Ids(Tenant2, "app_vendas", "id_venda_gestores"));
        Assert.Equal((4, 1), (Count(Tenant1, "app_vendas_itens"), Count(Tenant2, "app_vendas_itens")));
        Assert.Equal((3, 1), (Count(Tenant1, "app_vendas_pagamentos"), Count(Tenant2, "app_vendas_pagamentos")));
        Assert.Equal((1, 2, 1), (Count(Tenant1, "app_nota_saida"), Count(Tenant1, "app_nota_saida_itens"), Count(Tenant1, "app_nota_entrada")));
        Assert.Equal((2, 1, 1), (Count(Tenant1, "app_contas_pagar"), Count(Tenant1, "app_contas_receber"), Count(Tenant2, "app_contas_receber")));
        Assert.Equal((2, 1), (Count(Tenant1, "app_produtos_estoque"), Count(Tenant2, "app_produtos_estoque")));
        // The check that Tenant3 received no row runs under the Gate lock.
        lock (_env.RemoteState.Gate) Assert.DoesNotContain(_env.RemoteState.Rows, row => row.Tenant == Tenant3);
    }

    [Fact]
    public async Task LiveBiSendsOnlyWhatIsPastTheLastRecordOnTheNextRun()
    {
        // The first run records each branch's last sent sale; the inserts then add sale 105 with
        // one item and one payment.
        await _sync.RunBiLiveBranchesAsync(_env.Activation, default);
        await _env.ExecAsync("""
            insert into mv_venda (id_venda, cod_filial, id_caixa, id_vendedor, id_operacao, data, hora, total, situacao, cfop)
                values (105, 1, 1, 20, 1, current_date, '08:00:00', 2.50, 1, 5102);
            insert into mv_venda_produto (id_vd_prod, id_venda, cod_filial, id_produto, item, situacao, quantidade, total)
                values (1005, 105, 1, 12, 1, 1, 1, 2.50);
            insert into mv_venda_pagamento values (5005, 105, 1, 1, 2.50);
            """);
        // Snapshot after the first run, so the assertion below counts only what the second run
        // adds.
        var before = (Count(Tenant1, "app_vendas"), Count(Tenant1, "app_vendas_itens"), Count(Tenant1, "app_vendas_pagamentos"), Count(Tenant2, "app_vendas"));

        var results = await _sync.RunBiLiveBranchesAsync(_env.Activation, default);

        // Sale 103 is at 09:00:30 and branch 2's last sale has no hora: neither is sent again.
        Assert.All(results, result => Assert.True(result.Success, result.Error));
        // Exactly one more sale, item and payment for Tenant1 and none for Tenant2; sale 105 at
        // 08:00 is earlier than sale 103's 09:00:30 yet is still sent.
        Assert.Equal((before.Item1 + 1, before.Item2 + 1, before.Item3 + 1, before.Item4),
            (Count(Tenant1, "app_vendas"), Count(Tenant1, "app_vendas_itens"), Count(Tenant1, "app_vendas_pagamentos"), Count(Tenant2, "app_vendas")));
    }

    [Fact]
    public async Task LiveBiPagesADayByIdWhateverTheHour()
    {
        // A full page of today's 08:00 sale, then a 09:00 sale whose item and payment have lower ids.
        await _env.ExecAsync("""
            insert into mv_venda (id_venda, cod_filial, id_caixa, id_vendedor, id_operacao, data, hora, total, situacao, cfop)
                values (106, 1, 1, 20, 1, current_date, '08:00:00', 1, 1, 5102), (107, 1, 1, 20, 1, current_date, '09:00:00', 1, 1, 5102);
            insert into mv_venda_produto (id_vd_prod, id_venda, cod_filial, id_produto, item, situacao, quantidade, total)
                select id, 106, 1, 12, 1, 1, 1, 1 from generate_series(20001, 24996) id union all select 20000, 107, 1, 12, 1, 1, 1, 1;
            insert into mv_venda_pagamento select id, 106, 1, 1, 1 from generate_series(20001, 24997) id union all select 20000, 107, 1, 1, 1;
            """);

        // Sale 106 has 4996 items and 4997 payments, sale 107 one of each at id 20000, below all
        // of 106's ids.
        var results = await _sync.RunBiLiveBranchesAsync(_env.Activation, default);

        Assert.All(results, result => Assert.True(result.Success, result.Error));
        var items = Ids(Tenant1, "app_vendas_itens", "id_vd_prod_gestores");
        var payments = Ids(Tenant1, "app_vendas_pagamentos", "id_vd_pgto_gestores");
        // Seed 4 items plus 4997 new gives 5001, seed 3 payments plus 4998 gives 5001; length
        // equal to distinct count means no id crossed two pages twice.
        Assert.Equal((5001, 5001, 5001, 5001), (items.Length, items.Distinct().Count(), payments.Length, payments.Distinct().Count()));
        // Id 20000 of the later-hour sale still arrives, so paging within the day follows id, not
        // hour.
        Assert.Equal((true, true), (items.Contains(20000), payments.Contains(20000)));
    }

    [Fact]
    public async Task IncrementalModuleResumesFromItsWatermark()
    {
        // The first incremental run sets the watermark; form 1 is then stamped today at 07:00 and
        // the recorded rows are cleared so only the second run's output is seen.
        await _sync.RunOperationalCatalogBranchesAsync(_env.Activation, false, default);
        await _env.ExecAsync("update cad_forma_pagamento set data_al = current_date, hora_al = '07:00' where id_forma = 1");
        lock (_env.RemoteState.Gate) _env.RemoteState.Rows.Clear();

        await _sync.RunOperationalCatalogBranchesAsync(_env.Activation, false, default);

        // Form 1 changed; form 3 is the last one sent and is read again (two minutes back); form 2 is not.
        Assert.Equal([1, 3], Ids(Tenant1, "app_formas_pagamento", "id_forma_gestores"));
    }

    [Fact]
    public async Task GestoresUsersRunSendsUsersForTheTargetTenantOnly()
    {
        // The target tenant is given with CNPJ punctuation and must still match Tenant2's bare
        // digits.
        var results = await _sync.RunGestoresUsersAsync(_env.Activation, "11.222.333/0002-62", default);

        // Results come back in this fixed module order.
        Assert.Equal(["vendedores", "seg_usuarios", "seg_usuario_filial"], results.Select(result => result.Module));
        Assert.All(results, result => Assert.True(result.Success, result.Error));
        // Nothing goes to Tenant1: 2 users and 3 user-branch links, all for Tenant2.
        Assert.Equal((0, 2, 3), (Count(Tenant1, "app_usuarios"), Count(Tenant2, "app_usuarios"), Count(Tenant2, "app_usuario_filial")));
        lock (_env.RemoteState.Gate)
        {
            var bruno = _env.RemoteState.Rows.Single(row => row.Table == "app_usuarios" && (string?)row.Data["login"] == "bruno").Data;
            // The user row must carry the Gestores user id, person 21, branch 2, the e-mail and an
            // active flag as true.
            Assert.Equal((2, 21, 2, "bruno@exemplo.com", true), ((int)bruno["id_usuario_gestores"]!, (int)bruno["id_pessoa"]!,
                (int)bruno["cod_filial"]!, (string?)bruno["email"], (bool)bruno["ativo"]!));
            // The password goes out only as a BCrypt hash that verifies against "abcd".
            Assert.True(BCrypt.Net.BCrypt.Verify("abcd", (string)bruno["senha_hash"]!));
        }
    }

    [Fact]
    public async Task BiPeriodRunClearsAndReloadsThePeriod()
    {
        // Dates that go out as text must not follow the machine's culture.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        // The period spans two days back to today; the first run loads it for Tenant1 only, then
        // sale 103 is deleted with its payments and items.
        var start = DateTime.Today.AddDays(-2);
        await _sync.RunBiPeriodBranchesAsync(_env.Activation, start, DateTime.Today, [Tenant1], default);
        // Payables count after the first load, before the reload below changes it.
        var payables = Count(Tenant1, "app_contas_pagar");
        await _env.ExecAsync("delete from mv_venda_pagamento where id_venda = 103; delete from mv_venda_produto where id_venda = 103; delete from mv_venda where id_venda = 103");

        var results = await _sync.RunBiPeriodBranchesAsync(_env.Activation, start, DateTime.Today, [Tenant1], default);

        Assert.All(results, result => Assert.True(result.Success, result.Error));
        // Sale 103 disappears from the remote after the second run, so the period is cleared
        // before it is reloaded, not merely topped up.
        Assert.Equal([101, 102], Ids(Tenant1, "app_vendas", "id_venda_gestores"));
        Assert.Equal([5001, 5002], Ids(Tenant1, "app_vendas_pagamentos", "id_vd_pgto_gestores"));
        Assert.Equal([3011, 3012], Ids(Tenant1, "app_nota_saida_itens", "id_ns_itens_gestores"));
        // The payable due yesterday is cleared with the period; the one due later stays and comes again.
        Assert.Equal(payables + 1, Count(Tenant1, "app_contas_pagar"));
        // Tenant2 was not in the tenant list, so it gets no sales.
        Assert.Equal(0, Count(Tenant2, "app_vendas"));
        // A tenant the activation does not hold selects no branch: nothing is cleared.
        Assert.Empty(await _sync.RunBiPeriodBranchesAsync(_env.Activation with { TenantCnpjs = [Tenant1, Tenant2] }, start, DateTime.Today, ["99999999000199"], default));
        // The empty run above left Tenant1's reloaded sales untouched.
        Assert.Equal([101, 102], Ids(Tenant1, "app_vendas", "id_venda_gestores"));
    }

    [Fact]
    public async Task FullLoadRunsEveryModuleWithTheIntegrityCheck()
    {
        // An integrity request for Tenant1, branch 1, two days back, is queued before the full
        // load.
        var day = DateOnly.FromDateTime(DateTime.Today.AddDays(-2)).ToString("yyyy-MM-dd");
        _env.RemoteState.IntegrityQueue.Add(new(Tenant1, 1, day, Guid.NewGuid()));

        var results = await _sync.RunAllBranchesAsync(_env.Activation, default);

        Assert.All(results, result => Assert.True(result.Success, result.Error));
        // The reconciliation module reports 8 records for that day.
        Assert.Equal(8, results.Single(result => result.Module == "smart_reconciliation").Records);
        Assert.Equal((1, 1, 2, 1, 3, 1), (Count(Tenant1, "app_lojas"), Count(Tenant2, "app_lojas"), Count(Tenant1, "app_clientes"),
            Count(Tenant1, "app_pedidos"), Count(Tenant2, "app_produtos"), Count(Tenant1, "app_promocao")));
        Assert.Equal([101, 102, 103], Ids(Tenant1, "app_vendas", "id_venda_gestores"));

        // The same day again: the hash matches the finished one, so no rows go out.
        _env.RemoteState.IntegrityQueue.Add(new(Tenant1, 1, day, Guid.NewGuid()));
        // The second request for the same day is handled by a live BI run.
        await _sync.RunBiLiveBranchesAsync(_env.Activation, default);
        // The first request runs probe, four chunks and finish; the second stops after its probe.
        Assert.Equal(["probe", "chunk", "chunk", "chunk", "chunk", "finish", "probe"], _env.RemoteState.IntegrityReceived.Select(item => item.Operation));
    }

    [Fact]
    public async Task ProductWithNoStatusIsSyncedAsActive()
    {
        // Product 15 has a null sit; the full load must still send it to products, prices and the
        // BI item view.
        await _env.ExecAsync("""
            insert into est_produto (id_produto, cod_produto, cod_filial, desc_produto, inativo, sit, exibir_forca_venda, data_in, hora_in)
                values (15, 15, 1, 'Sem Situacao', 'N', null, 'S', current_date - 1, '08:00');
            insert into est_produto_preco (id_produto, cod_filial, preco_venda) values (15, 1, 3.00);
            """);

        await _sync.RunAllBranchesAsync(_env.Activation, default);

        // 15L because Ids returns longs.
        Assert.All(new[] { "app_produtos", "app_produtos_precos_filial", "app_bi_visao_item" },
            table => Assert.Contains(15L, Ids(Tenant1, table, "id_produto_gestores")));
    }

    [Fact]
    public async Task FullLoadIsNotCompletedWhileDownSyncIsOff()
    {
        (_env.Options.SyncDownEnabled, _env.Options.SyncUpEnabled) = (false, false);
        var activation = _env.Activation with { TenantCnpj = Tenant1 };
        _env.Remote.Configure(_env.Options, activation);
        var upward = new UpwardNativeSync(_env.Options, _env.Database, _env.Remote,
            new UpwardOrdersNativeSync(_env.Options, _env.Remote, NullLogger<UpwardOrdersNativeSync>.Instance),
            new UpwardPromotionsNativeSync(_env.Options, _env.Remote, NullLogger<UpwardPromotionsNativeSync>.Instance), NullLogger<UpwardNativeSync>.Instance);
        await _env.Remote.StartCargaGeralAsync(Tenant1, default);

        // The orchestrator gets the same downward sync plus an upward sync built from the same
        // options and remote client.
        await new NativeSyncOrchestrator(NullLogger<NativeSyncOrchestrator>.Instance, _env.Options, _sync, upward, _env.Remote).RunCycleAsync(activation, default);

        // The full load never ran, so it goes back failed, not completed.
        lock (_env.RemoteState.Gate) Assert.False(Assert.Single(_env.RemoteState.CargaGeralDone).Success);
    }

    [Fact]
    public async Task RemoteThatFailsFailsThatModuleWhileTheOthersGoOn()
    {
        _env.RemoteState.FailingTables.Add("app_formas_pagamento");

        var results = await _sync.RunOperationalCatalogBranchesAsync(_env.Activation, false, default);

        // One failure per active branch, and only for this module.
        Assert.Equal(["formas_pagamento", "formas_pagamento"], results.Where(result => !result.Success).Select(result => result.Module));
        // The 12 results show the other modules still ran on both branches.
        Assert.Equal(12, results.Count);
        // Modules after the failing one still wrote their rows.
        Assert.Equal((1, 1), (Count(Tenant1, "app_condicoes_pagamento"), Count(Tenant2, "app_clientes_tabelas_preco")));
    }

    [Fact]
    public async Task BranchRulesKeepActiveBranchesWithValidCnpjAndFindTheDataBranch()
    {
        // Branch 4 has a 13-digit CNPJ and branch 5 none; neither may be returned as active.
        await _env.ExecAsync("insert into cad_filiais values (4, '1122233300019', 'CNPJ Curto', 'Curto', 'A', 0), (5, null, 'Sem CNPJ', null, null, 0)");
        var rules = new BranchRules(_env.Database);

        var branches = await rules.GetActiveBranchesAsync(default);

        // Only branches 1 and 2 come back, in order, with their CNPJs.
        Assert.Equal([(1, Tenant1), (2, Tenant2)], branches.Select(branch => (branch.CodFilial, branch.Cnpj)));
        // Branch 2 takes products and payment forms from branch 1 but keeps its own prices and
        // stock; branch 1 uses its own products.
        Assert.Equal((1, 2, 2, 1, 1), (await rules.GetDataBranchAsync(2, "produtos", default), await rules.GetDataBranchAsync(2, "precos", default),
            await rules.GetDataBranchAsync(2, "estoque", default), await rules.GetDataBranchAsync(2, "formas_pagamento", default),
            await rules.GetDataBranchAsync(1, "produtos", default)));
    }
}
