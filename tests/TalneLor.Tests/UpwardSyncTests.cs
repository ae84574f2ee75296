/*
 * Runs the upward sync from the remote engine into the Gestores database, and the whole sync
 * cycle, against a test environment that queues records on the remote and exposes its state. Each
 * test queues JSON records through Queue and then runs either a full cycle through
 * NativeSyncOrchestrator or one UpwardNativeSync entry point. It then checks two sides: the rows
 * written in Gestores, read with RowsAsync, and the confirmations the remote got back, read with
 * Confirmed. Full-load tests also inspect the rows sent down, through Sent, and the CargaGeralDone
 * report. InitializeAsync must run first: it starts the environment, points the remote at Tenant1
 * and builds the service container that the helpers resolve from.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.RemoteEngine;
using TalneLor.Runtime;
using TalneLor.Sync;

namespace TalneLor.Tests;

/// <summary>
/// The upward sync (remote engine to Gestores) and the sync cycle, joined as Program.cs registers
/// them, on the seed of stubs/gestores and the remote engine stand-in.
/// </summary>
public sealed class UpwardSyncTests : IAsyncLifetime
{
    private const string Tenant1 = "11222333000181";
    private TalneLorEnv _env = null!;
    private EngineActivationState _activation = null!;
    private ServiceProvider _services = null!;

    public async Task InitializeAsync()
    {
        _env = await TalneLorEnv.StartAsync();
        _env.RemoteState.CfopVenda.Add("5102");
        // The with expression makes a copy of the environment's activation that carries this
        // tenant, leaving the environment's own value as it was.
        _activation = _env.Activation with { TenantCnpj = Tenant1 };
        _env.Remote.Configure(_env.Options, _activation);
        // Every service is registered as a singleton, so repeated GetRequiredService calls within
        // a test return the same objects.
        _services = new ServiceCollection().AddLogging()
            .AddSingleton(_env.Options).AddSingleton<GestoresDatabase>().AddSingleton<GestoresUserLoadReader>()
            .AddSingleton<BranchRules>().AddSingleton<ConsoleTelemetry>().AddSingleton(_env.Remote)
            .AddSingleton<DownwardNativeSync>().AddSingleton<UpwardOrdersNativeSync>().AddSingleton<UpwardPromotionsNativeSync>()
            .AddSingleton<UpwardNativeSync>().AddSingleton<NativeSyncOrchestrator>()
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        await _env.DisposeAsync();
    }

    private Task<SyncCycleSummary> CycleAsync() => _services.GetRequiredService<NativeSyncOrchestrator>().RunCycleAsync(_activation, default);

    private UpwardNativeSync Upward => _services.GetRequiredService<UpwardNativeSync>();

    /// <summary>
    /// Adds a record to the remote's upward queue for Tenant1 and returns its id, which Confirmed
    /// later looks up.
    /// </summary>
    private long Queue(string table, string json) => _env.RemoteState.Queue(Tenant1, table, JsonNode.Parse(json)!.AsObject());

    private JsonObject? Confirmed(long id)
    {
        // Reads under the remote state's Gate lock. Single throws unless exactly one queued record
        // has this id. The data is returned only once that record is marked confirmed, otherwise
        // null, so Confirmed(x)! fails the test on a record that is still pending.
        lock (_env.RemoteState.Gate)
            return _env.RemoteState.Up.Single(up => (long?)up.Data["id"] == id) is { Confirmed: true } up ? up.Data : null;
    }

    /// <summary>
    /// Columns are joined with commas and rows with " | ". Invariant culture keeps decimals such as
    /// 19.80 written with a dot on any host, and a null column becomes an empty string, as in "Rua
    /// Nova,,18010-100".
    /// </summary>
    private async Task<string> RowsAsync(string sql, params object?[] args)
        => string.Join(" | ", (await _env.Database.QueryAsync(sql, args))
            .Select(row => string.Join(",", row.Values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)))));

    /// <summary>
    /// Returns the rows the sync sent down to the remote for Tenant1 and one table, copied out
    /// under the lock.
    /// </summary>
    private JsonObject[] Sent(string table)
    {
        lock (_env.RemoteState.Gate)
            return _env.RemoteState.Rows.Where(row => row.Tenant == Tenant1 && row.Table == table).Select(row => row.Data).ToArray();
    }

    [Fact]
    public async Task CycleAppliesANewCustomerWithDocumentAddressPhoneAndEmailAndNothingTwice()
    {
        const string customer = """
            "razaoSocial": "Padaria Sol Ltda", "codFilial": 1, "cnpj": "33.444.555/0001-10", "email": "contato@padariasol.com",
            "endereco": "Rua das Flores", "numero": "045", "bairro": "Centro", "cidade": "Campinas", "uf": "SP", "cep": "13010-100",
            "telefone": "(19) 3232-4545"
            """;
        var first = Queue("clientes", "{" + customer + "}");

        var summary = await CycleAsync();

        // If a module fails, the summary's Error becomes the assertion message.
        Assert.True(summary.FailedModules == 0, summary.Error);
        var confirmation = Confirmed(first)!;
        var idPessoa = (long)confirmation["idPessoaGestores"]!;
        Assert.Equal("synced", (string?)confirmation["status"]);
        const string gestores = """
            select p.razao_social, p.email, p.sit,
                   (select string_agg(d.num_doc || '/' || d.id_tip_documento, ';') from pes_documento d where d.id_pessoa = p.id_pessoa) as docs,
                   (select string_agg(e.endereco || '/' || e.cep || '/' || e.padrao, ';') from pes_endereco e where e.id_pessoa = p.id_pessoa) as addresses,
                   (select string_agg(t.num_tel || '/' || t.flg_def, ';') from pes_telefone t where t.id_pessoa = p.id_pessoa) as phones
            from pes_pessoa p where p.id_pessoa = @p0
            """;
        // The document is stored as digits only with type 2, the address as the default S with its
        // postal code, and the phone "(19) 3232-4545" as 1932324545, also marked default.
        const string expected = "Padaria Sol Ltda,contato@padariasol.com,A,33444555000110/2,Rua das Flores/13010-100/S,1932324545/S";
        Assert.Equal(expected, await RowsAsync(gestores, idPessoa));

        // The app edits the customer: it comes back with its Gestores id and the person is not added twice.
        var again = Queue("clientes", "{" + customer + $""", "idPessoaGestores": {idPessoa}, "nomeFantasia": "Sol" """ + "}");
        // The second cycle must report updated and leave a single person with that name.
        await CycleAsync();

        Assert.Equal("updated", (string?)Confirmed(again)!["status"]);
        Assert.Equal("1", await RowsAsync("select count(*) from pes_pessoa where razao_social = 'Padaria Sol Ltda'"));
    }

    [Fact]
    public async Task CustomerPhoneTakesTheRequestedTypeWhenTheTypeTableHasNoStatus()
    {
        // With the sit column gone from the phone type table, the requested idTipoTelefone 1 must
        // still be stored on the phone.
        await _env.ExecAsync("alter table tab_tipo_telefone drop column sit");
        var customer = Queue("clientes", """{"razaoSocial": "Bar Lua", "codFilial": 1, "telefone": "(19) 3030-1010", "idTipoTelefone": 1}""");

        // RunAllAsync runs only the upward modules, outside the orchestrator's cycle.
        await Upward.RunAllAsync(_activation, default);

        var idPessoa = (long)Confirmed(customer)!["idPessoaGestores"]!;
        Assert.Equal("1930301010,1", await RowsAsync("select num_tel, id_tip_telefone from pes_telefone where id_pessoa = @p0", idPessoa));
    }

    [Fact]
    public async Task AddressSentAgainIsFoundAsStoredAndNotAddedTwice()
    {
        // Branch 2 has no address types, so only the match by value keeps the second from a new row.
        const string address = """{"idPessoaGestores": 21, "endereco": "Rua Nova", "numero": "12A", "bairro": "Centro", "cidade": "Sorocaba", "uf": "SP", "cep": "18010100"}""";
        var first = Queue("clientes_enderecos", address);
        // The same address is queued twice for one run, and both confirmations must carry the same
        // stored id.
        var again = Queue("clientes_enderecos", address);

        await Upward.RunAllAsync(_activation, default);

        Assert.Equal((long?)Confirmed(first)!["idPesEndGestores"], (long?)Confirmed(again)!["idPesEndGestores"]);
        // The stored row has an empty number, and the postal code 18010100 is written as
        // 18010-100.
        Assert.Equal("Rua Nova,,18010-100", await RowsAsync("select endereco, numero, cep from pes_endereco where id_pessoa = 21"));
    }

    [Fact]
    public async Task PricesOnlyUpdatesTheProductPriceKeepingThePreviousOne()
    {
        // Product 11 at branch 1 starts at 9.90, and after the update that price moves to
        // preco_venda_anterior.
        var price = Queue("produtos_precos", """{"idProdutoGestores": 11, "codFilial": 1, "precoVenda": 10.90}""");

        var results = await Upward.RunPricesOnlyAsync(_activation, default);

        // The prices-only run reports two modules: the price module with its one record and
        // promocoes with none.
        Assert.Equal("produtos_precos:True:1,promocoes:True:0", string.Join(",", results.Select(r => $"{r.Module}:{r.Success}:{r.Records}")));
        Assert.Equal("10.90,9.90", await RowsAsync("select preco_venda, preco_venda_anterior from est_produto_preco where id_produto = 11 and cod_filial = 1"));
        // The confirmation sent back carries the replaced price, 9.90, as precoVendaAnterior.
        Assert.Equal(9.90m, (decimal)Confirmed(price)!["precoVendaAnterior"]!);
    }

    [Fact]
    public async Task PriceSentAsTextReadsItsDotAsDecimalsOnACommaHost()
    {
        var culture = CultureInfo.CurrentCulture;
        // pt-BR uses a comma for decimals, so a culture-dependent parse of "10.90" would not give
        // 10.90. The finally block restores the culture so later code on this thread is
        // unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            Queue("produtos_precos", """{"idProdutoGestores": 11, "codFilial": 1, "precoVenda": "10.90"}""");
            await Upward.RunPricesOnlyAsync(_activation, default);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal("10.90", await RowsAsync("select preco_venda from est_produto_preco where id_produto = 11 and cod_filial = 1"));
    }

    [Fact]
    public async Task OrderAndPromotionLandInGestoresAndComeBackInTheFullLoad()
    {
        const string order = """
            {"id_pedido_app": "APP-7", "cod_filial": 1, "id_pessoa_gestores": 2, "id_vendedor": 20, "tipo": "VENDA",
             "subtotal": 19.80, "valor_total": 19.80, "observacoes": "entregar cedo",
             "itens": [{"id_produto_gestores": 11, "quantidade": 2, "preco_unitario": 9.90, "preco_negociado": 9.90, "valor_total": 19.80, "ordem": 1}]}
            """;
        var pedido = Queue("pedidos", order);
        var promocao = Queue("promocoes", """
            {"cod_filial": 1, "desc_promocao": "Agua em dobro", "sem_validade": "S", "desconto_per": 5,
             "produtos": [{"id_produto_gestores": 12, "preco_promocao": 2.20}], "filiais": [{"cod_filial_pro": 2, "ativo": "S"}]}
            """);

        // A whole cycle, not just the upward modules, must finish with no failed module.
        Assert.Equal(0, (await CycleAsync()).FailedModules);

        var idPedVenda = (long)Confirmed(pedido)!["idPedVendaGestores"]!;
        var idPro = (long)Confirmed(promocao)!["idProGestores"]!;
        // The order row keeps the app id APP-7 in xped, with bonificacao N and sit A. Its single
        // item has quantity 2 and total 19.80.
        Assert.Equal("2,19.80,APP-7,N,A", await RowsAsync("select id_pessoa, total, xped, bonificacao, sit from mv_pedido_venda where id_ped_venda = @p0", idPedVenda));
        Assert.Equal("11,2,19.80,1", await RowsAsync("select id_produto, quantidade, total, item from mv_pedido_venda_produto where id_ped_venda = @p0", idPedVenda));
        Assert.Equal("Agua em dobro,S,A,12,2.20,2", await RowsAsync("""
            select p.desc_promocao, p.sem_validade, p.sit, pp.id_produto, pp.preco_promocao, pf.cod_filial_pro
            from est_promocao p join est_promocao_produtos pp on pp.id_pro = p.id_pro join est_promocao_filiais pf on pf.id_pro = p.id_pro
            where p.id_pro = @p0
            """, idPro));

        // The order comes again (its confirmation lost): Gestores keeps one copy and the app gets it.
        var repeated = Queue("pedidos", order);
        // A full load is started so that the next cycle also sends Gestores data down to the app.
        await _env.Remote.StartCargaGeralAsync(Tenant1, default);
        Assert.Equal(0, (await CycleAsync()).FailedModules);

        // The repeated order resolves to the existing Gestores order instead of creating a second
        // one.
        Assert.Equal((long?)idPedVenda, (long?)Confirmed(repeated)!["idPedVendaGestores"]);
        Assert.Equal("1", await RowsAsync("select count(*) from mv_pedido_venda where xped = 'APP-7'"));
        lock (_env.RemoteState.Gate)
        {
            Assert.Equal((long?)idPedVenda, (long?)_env.RemoteState.Up.Single(up => (long?)up.Data["id"] == repeated).Data["gestores"]!["id_ped_venda_gestores"]);
            // The full load finished exactly once, successfully and with no error.
            Assert.Equal((Tenant1, true, (string?)null), Assert.Single(_env.RemoteState.CargaGeralDone));
        }
        Assert.Contains(Sent("app_pedidos"), row => (string?)row["id_pedido_app"] == "APP-7" && (long?)row["id_ped_venda_gestores"] == idPedVenda);
        Assert.Contains(Sent("app_promocao"), row => (long?)row["id_pro_gestores"] == idPro);
        Assert.Contains(Sent("app_promocao_produtos"), row => (long?)row["id_pro_gestores"] == idPro && (long?)row["id_produto_gestores"] == 12);
    }

    [Fact]
    public async Task FullLoadWithAFailingModuleIsFailed()
    {
        // Every send to app_produtos fails during the full load.
        _env.RemoteState.FailingTables.Add("app_produtos");
        await _env.Remote.StartCargaGeralAsync(Tenant1, default);

        var summary = await CycleAsync();

        Assert.True(summary.FailedModules > 0);
        lock (_env.RemoteState.Gate)
            Assert.Collection(_env.RemoteState.CargaGeralDone, done => Assert.Equal((Tenant1, false, true), (done.Tenant, done.Success, done.Error!.Contains("produtos:"))));
    }

    [Fact]
    public async Task AppHubImmediateSetsTheCountedStockThenAnswersTheLookup()
    {
        var adjustment = Queue("apphub_inventory_adjustments", """{"idProdutoGestores": 11, "codFilial": 1, "confirmedQuantity": 35}""");
        var lookup = Queue("apphub_product_lookup_requests", """{"search": "7890000000011", "codFilial": 1}""");
        // A product branch 2 has no stock row for gets one, its code drawn from the sequence of branch 1, whose data it shares.
        Queue("apphub_inventory_adjustments", """{"idProdutoGestores": 12, "codFilial": 2, "confirmedQuantity": 7}""");

        var result = await Upward.RunAppHubInventoryImmediateAsync(_activation, default);

        // All three queued records are handled in one immediate run.
        Assert.Equal((true, 3), (result.Success, result.Records));
        Assert.Equal("3,7", await RowsAsync("select cod_estoque, saldo_atual from est_estoque where cod_filial = 2 and id_produto = 12"));
        Assert.Equal("35", await RowsAsync("select saldo_atual from est_estoque where cod_filial = 1 and id_produto = 11 and id_local = 1"));
        Assert.Equal("S,5", await RowsAsync("select tipo, quantidade from est_movimentacao where id_produto = 11 and data = current_date"));
        var applied = Confirmed(adjustment)!;
        // The counted 35 against a previous 40 gives a movement of -5 with type S in the
        // confirmation, while est_movimentacao stores quantity 5 with type S.
        Assert.Equal(("S", -5m, 40m), ((string?)applied["movementType"], (decimal)applied["movementQuantity"]!, (decimal)applied["previousQuantity"]!));
        var answer = Confirmed(lookup)!;
        // The lookup, queued after the adjustment, already sees the counted 35 for product 11.
        Assert.Equal(("found", 11L, 35m), ((string?)answer["status"], (long)answer["idProdutoGestores"]!, (decimal)answer["currentStock"]!));
    }

    [Fact]
    public async Task AnAddressEmailOrPhoneCarryingAnotherCustomersKeysGetsTheKeysOfTheRowItMatched()
    {
        // Customer 1's own address, e-mail and phone, sent with the id of customer 2's row and a code of neither.
        var address = Queue("clientes_enderecos", """{"idPessoaGestores": 1, "idPesEndGestores": 2, "codPesEnd": 9, "endereco": "Rua A", "numero": "10", "bairro": "Centro", "cidade": "Campinas", "uf": "SP", "cep": "13010-000"}""");
        var email = Queue("clientes_emails", """{"idPessoaGestores": 1, "idEmailGestores": 2, "codEmail": 9, "email": "maria@exemplo.com"}""");
        var phone = Queue("clientes_telefones", """{"idPessoaGestores": 1, "idTelefoneGestores": 2, "codTelefone": 9, "telefone": "(19) 99999-0001"}""");

        await Upward.SyncClientesEnderecosAsync(Tenant1, default);
        await Upward.SyncClientesEmailsAsync(Tenant1, default);
        await Upward.SyncClientesTelefonesAsync(Tenant1, default);

        // Each record is matched by value to customer 1's own row, so its keys come back as 1 and
        // 1 rather than the 2 and 9 that were sent.
        Assert.Equal((1L, 1L), ((long)Confirmed(address)!["idPesEndGestores"]!, (long)Confirmed(address)!["codPesEnd"]!));
        Assert.Equal((1L, 1L), ((long)Confirmed(email)!["idEmailGestores"]!, (long)Confirmed(email)!["codEmail"]!));
        Assert.Equal((1L, 1L), ((long)Confirmed(phone)!["idTelefoneGestores"]!, (long)Confirmed(phone)!["codTelefone"]!));
    }

    [Fact]
    public async Task RecordsGestoresCannotTakeStayPending()
    {
        var phone = Queue("clientes_telefones", """{"idPessoaGestores": 1, "telefone": "(19) 98888-7777", "padrao": true}""");
        // Person 999 does not exist, so this phone and the order below must stay unconfirmed.
        var strayPhone = Queue("clientes_telefones", """{"idPessoaGestores": 999, "telefone": "(19) 97777-6666"}""");
        var strayOrder = Queue("pedidos", """{"id_pedido_app": "APP-9", "cod_filial": 1, "id_pessoa_gestores": 999, "itens": [{"id_produto_gestores": 11, "quantidade": 1}]}""");

        var results = await Upward.RunAllAsync(_activation, default);

        Assert.NotNull(Confirmed(phone));
        Assert.Null(Confirmed(strayPhone));
        Assert.Null(Confirmed(strayOrder));
        // Rows are listed newest first. The new phone, sent as padrao true, is stored with digits
        // only as default S, and the phone that was already there is now N.
        Assert.Equal("19988887777,S | (19) 99999-0001,N", await RowsAsync("select num_tel, flg_def from pes_telefone where id_pessoa = 1 order by id_tel_pes desc"));
        // The order module reports failure, and no APP-9 order is created.
        Assert.False(results.Single(result => result.Module.StartsWith("pedidos")).Success);
        Assert.Equal("0", await RowsAsync("select count(*) from mv_pedido_venda where xped = 'APP-9'"));
    }
}
