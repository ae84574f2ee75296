/*
 * Reads data from the Gestores database and sends it module by module to the remote engine for
 * each active branch, on several schedules: a full run, a periodic operational run over prices,
 * payment terms and client links, and a quick run over identity, BI and integrity modules; a
 * further run covers only identity modules for one tenant. Each branch run asks BranchRules for
 * active branches, narrows them with the tenant filters resolved from the activation state, maps
 * each branch to its remote tenant CNPJ and then awaits its modules one after another. Every
 * module step appends to one shared results list, which the run returns after all branches. Loader
 * lambdas capture the branch and token, so the module runners decide when each read happens and,
 * for incremental modules, which "since" value it gets.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalneLor.Gestores;
using TalneLor.Contracts;
using TalneLor.Runtime;
using TalneLor.RemoteEngine;

namespace TalneLor.Sync;

public sealed partial class DownwardNativeSync
{
    private readonly EngineOptions _options;
    private readonly GestoresDatabase _database;
    private readonly GestoresUserLoadReader _userLoadReader;
    /// <summary>
    /// Source of the active-branch list that every run starts from; its static OnlyDigits is also
    /// used to compare CNPJs in RunGestoresUsersAsync.
    /// </summary>
    private readonly BranchRules _branchRules;
    private readonly RemoteEngineClient _remoteEngine;
    private readonly ConsoleTelemetry _consoleTelemetry;
    private readonly ILogger<DownwardNativeSync> _logger;
    /// <summary>
    /// AsyncLocal gives each async flow its own value, so runs awaited concurrently on this one
    /// instance do not see each other's list; it reads null until a value is set in the current
    /// flow or in a flow it was started from.
    /// </summary>
    private readonly AsyncLocal<IReadOnlyList<string>?> _integrityCfops = new();

    /// <summary>
    /// Only stores the injected services; no query or remote call happens until a run method is
    /// invoked.
    /// </summary>
    public DownwardNativeSync(
        EngineOptions options,
        GestoresDatabase database,
        GestoresUserLoadReader userLoadReader,
        BranchRules branchRules,
        RemoteEngineClient remoteEngine,
        ConsoleTelemetry consoleTelemetry,
        ILogger<DownwardNativeSync> logger)
    {
        _options = options;
        _database = database;
        _userLoadReader = userLoadReader;
        _branchRules = branchRules;
        _remoteEngine = remoteEngine;
        _consoleTelemetry = consoleTelemetry;
        _logger = logger;
    }

    /// <summary>
    /// Per branch, 41 entries come from direct Add calls, plus whatever RunIdentityModulesAsync,
    /// RunBiLiveModulesAsync and RunSmartIntegrityAsync append themselves; with two selected
    /// branches that is 82 direct entries, and each module name appears twice.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunAllBranchesAsync(
        EngineActivationState activation,
        CancellationToken cancellationToken)
    {
        // Created before the branch query so both early exits return an empty list rather than
        // null.
        var results = new List<SyncModuleResult>();
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        // With no active branch at all, a warning is logged and the empty list comes back, so an
        // empty result means no module ran.
        if (branches.Count == 0)
        {
            _logger.LogWarning("Nenhuma filial ativa encontrada no Gestores.");
            return results;
        }

        // An empty filter set means no restriction and every active branch is kept; otherwise a
        // branch passes only if its Cnpj is contained as-is, e.g. filters {A} over branches A, B
        // and C keeps only A. No OnlyDigits call is applied on this path.
        var tenantFilters = ResolveTenantFilters(activation);
        var selectedBranches = branches
            .Where(branch => tenantFilters.Count == 0 || tenantFilters.Contains(branch.Cnpj))
            .ToArray();

        // Filters were set but matched no branch; the message formatter receives both the filter
        // set and the activation's own tenant CNPJ.
        if (selectedBranches.Length == 0)
        {
            _logger.LogWarning(
                "Nenhuma filial ativa encontrada no Gestores para os tenants {TenantCnpjs}.",
                FormatTenantFilters(tenantFilters, activation.TenantCnpj));
            return results;
        }

        // Branches run strictly in sequence, and within a branch each module is awaited before the
        // next starts, so a slow module delays every later module and every later branch.
        foreach (var branch in selectedBranches)
        {
            // The remote tenant is resolved per branch from the activation and that branch, not
            // once for the whole run.
            var tenantCnpj = ResolveRemoteTenantCnpj(activation, branch);
            _logger.LogInformation(
                "Sincronizacao descendente V2: filial {CodFilial}, tenant operacional {TenantCnpj}, CNPJ filial {BranchCnpj}.",
                branch.CodFilial,
                tenantCnpj,
                branch.Cnpj);
            // RunModuleAsync gets the module name, the remote target name and a loader lambda that
            // defers the Gestores read until the runner calls it. Loaders with no branch argument
            // (cities, address and phone types, clients and their links, suppliers, price tables,
            // actions) are called again for each selected branch with identical arguments.
            results.Add(await RunModuleAsync("lojas", "app_lojas", () => GetLojasAsync(branch, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("cidades", "app_cidades", () => GetCidadesAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("tipos_endereco", "app_tipos_endereco", () => GetTiposEnderecoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("tipos_telefone", "app_tipos_telefone", () => GetTiposTelefoneAsync(cancellationToken), tenantCnpj, cancellationToken));
            // RunIncrementalModuleAsync supplies the since value; the loader only forwards it with
            // the branch code, so how that checkpoint is stored and advanced belongs to the
            // runner.
            results.Add(await RunIncrementalModuleAsync("formas_pagamento", "app_formas_pagamento", since => GetFormasPagamentoAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunIncrementalModuleAsync("condicoes_pagamento", "app_condicoes_pagamento", since => GetCondicoesPagamentoAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_grupos", "app_grupos", () => GetGruposAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_subgrupos", "app_subgrupos", () => GetSubgruposAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_departamentos", "app_departamentos", () => GetDepartamentosAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_familias", "app_familias", () => GetFamiliasAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_secoes", "app_secoes", () => GetSecoesAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_colecoes", "app_colecoes", () => GetColecoesAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_segmentos", "app_seguimentos", () => GetSegmentosAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_montadoras", "app_montadoras", () => GetMontadorasAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));

            // Identity modules append their own entries to results instead of returning one, and
            // sit ahead of the client modules in this sequence.
            await RunIdentityModulesAsync(results, tenantCnpj, cancellationToken);

            results.Add(await RunIncrementalModuleAsync("clientes", "app_clientes", since => GetClientesAsync(since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_excluidos", "app_clientes_excluidos", () => GetClientesExcluidosAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_fotos", "app_clientes_fotos", () => GetClientesFotosAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_enderecos", "app_clientes_enderecos", () => GetClientesEnderecosAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_telefones", "app_clientes_telefones", () => GetClientesTelefonesAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_emails", "app_clientes_emails", () => GetClientesEmailsAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_responsaveis", "app_clientes_responsaveis", () => GetClientesResponsaveisAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_formas_pagamento", "app_clientes_formas_pagamento", () => GetClientesFormasPagamentoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_condicoes_pagamento", "app_clientes_condicoes_pagamento", () => GetClientesCondicoesPagamentoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_tabelas_preco", "app_clientes_tabelas_preco", () => GetClientesTabelasPrecoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunIncrementalModuleAsync("pedidos", "app_pedidos", since => GetPedidosAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            // Runs right after the pedidos upload, for the same branch and tenant; it adds no
            // entry to results, so the returned list does not reflect its outcome.
            await ReconcilePedidosMissingFromGestoresAsync(branch.CodFilial, tenantCnpj, cancellationToken);
            results.Add(await RunIncrementalModuleAsync("produtos", "app_produtos", since => GetProdutosAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("produtos_exibir_n", "app_produtos_exibir_n", () => GetProdutosNaoExibirAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunIncrementalModuleAsync("produto_embalagens", "app_produto_embalagens", since => GetProdutoEmbalagensAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("fornecedores", "app_fornecedores", () => GetFornecedoresAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("produto_fornecedor", "app_produto_fornecedor", () => GetProdutoFornecedorAsync(cancellationToken), tenantCnpj, cancellationToken));
            // Passes null as the second argument, here and in the operational run, where
            // incremental modules instead receive a since value from their runner.
            results.Add(await RunModuleAsync("produtos_precos_filial", "app_produtos_precos_filial", () => GetProdutosPrecosFilialAsync(branch.CodFilial, null, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("tabelas_preco", "app_tabelas_preco", () => GetTabelasPrecoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunIncrementalModuleAsync("produtos_tabelas_preco", "app_produtos_tabelas_preco", since => GetProdutosTabelasPrecoAsync(since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("seg_acoes", "app_acoes", () => GetSegAcoesAsync(cancellationToken), tenantCnpj, cancellationToken));
            // Stock is read with null as the second argument as well, so the loader gets no since
            // value from this call.
            results.Add(await RunModuleAsync("estoque", "app_produtos_estoque", () => GetEstoqueAsync(branch.CodFilial, null, cancellationToken), tenantCnpj, cancellationToken));
            // The full run reloads the BI month by month (forceFullRefresh); the quick run passes
            // false and sends only what is new.
            await RunBiLiveModulesAsync(results, branch.CodFilial, tenantCnpj, forceFullRefresh: true, cancellationToken);
            // Smart integrity follows the BI live step for the same branch in both the full and
            // the quick run, and appends to results itself.
            await RunSmartIntegrityAsync(results, branch.CodFilial, tenantCnpj, cancellationToken);
            // RunIdPagedModuleAsync hands the loader a batch size and a cursor and is given
            // "id_produto_gestores" as the key column; the loader only forwards both with the
            // branch code, so paging state lives in the runner.
            results.Add(await RunIdPagedModuleAsync("bi_visao_item", "app_bi_visao_item", "id_produto_gestores", (batchSize, cursor) => GetBiVisaoItemAsync(branch.CodFilial, batchSize, cursor, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("bi_item_movimentos_mensais", "app_bi_item_movimento_mensal", () => GetBiItemMovimentosMensaisAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("promocoes", "app_promocao", () => GetPromocoesAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("promocao_produtos", "app_promocao_produtos", () => GetPromocaoProdutosAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("promocao_filiais", "app_promocao_filiais", () => GetPromocaoFiliaisAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            // Product photos close each branch's sequence; the loop then moves on to the next
            // branch with the same results list.
            results.Add(await RunIncrementalModuleAsync("produtos_fotos", "app_produtos_fotos", since => GetProdutosFotosAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
        }
        // Entries from all branches sit in one list in execution order with no grouping by branch
        // here, so a module name repeats once per selected branch.
        return results;
    }

    /// <summary>
    /// Uses the same branch selection and early-exit rules as the full run. Per branch it adds 6
    /// entries, or 8 when refreshBiItemCatalog is true; three branches with the flag off give 18
    /// entries.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunOperationalCatalogBranchesAsync(
        EngineActivationState activation,
        bool refreshBiItemCatalog,
        CancellationToken cancellationToken)
    {
        var results = new List<SyncModuleResult>();
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        if (branches.Count == 0)
        {
            _logger.LogWarning("Nenhuma filial ativa encontrada no Gestores.");
            return results;
        }

        // Same rule as the full run: an empty filter set keeps every active branch, otherwise the
        // raw Cnpj must be contained in the set.
        var tenantFilters = ResolveTenantFilters(activation);
        var selectedBranches = branches
            .Where(branch => tenantFilters.Count == 0 || tenantFilters.Contains(branch.Cnpj))
            .ToArray();

        if (selectedBranches.Length == 0)
        {
            _logger.LogWarning(
                "Nenhuma filial ativa encontrada no Gestores para os tenants {TenantCnpjs}.",
                FormatTenantFilters(tenantFilters, activation.TenantCnpj));
            return results;
        }

        foreach (var branch in selectedBranches)
        {
            var tenantCnpj = ResolveRemoteTenantCnpj(activation, branch);
            _logger.LogInformation(
                "Sincronizacao operacional periodica: catalogo de preco, formas, condicoes e vinculos de clientes da filial {CodFilial}, tenant {TenantCnpj}.",
                branch.CodFilial,
                tenantCnpj);
            results.Add(await RunIncrementalModuleAsync("formas_pagamento", "app_formas_pagamento", since => GetFormasPagamentoAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunIncrementalModuleAsync("condicoes_pagamento", "app_condicoes_pagamento", since => GetCondicoesPagamentoAsync(branch.CodFilial, since, cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("produtos_precos_filial", "app_produtos_precos_filial", () => GetProdutosPrecosFilialAsync(branch.CodFilial, null, cancellationToken), tenantCnpj, cancellationToken));
            // The BI item catalog and monthly item movements are optional here and use the same
            // loaders, key column and paging as in the full run.
            if (refreshBiItemCatalog)
            {
                results.Add(await RunIdPagedModuleAsync("bi_visao_item", "app_bi_visao_item", "id_produto_gestores", (batchSize, cursor) => GetBiVisaoItemAsync(branch.CodFilial, batchSize, cursor, cancellationToken), tenantCnpj, cancellationToken));
                results.Add(await RunModuleAsync("bi_item_movimentos_mensais", "app_bi_item_movimento_mensal", () => GetBiItemMovimentosMensaisAsync(branch.CodFilial, cancellationToken), tenantCnpj, cancellationToken));
            }
            // These three client-link loaders take no branch argument, so every selected branch
            // repeats the same read.
            results.Add(await RunModuleAsync("clientes_formas_pagamento", "app_clientes_formas_pagamento", () => GetClientesFormasPagamentoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_condicoes_pagamento", "app_clientes_condicoes_pagamento", () => GetClientesCondicoesPagamentoAsync(cancellationToken), tenantCnpj, cancellationToken));
            results.Add(await RunModuleAsync("clientes_tabelas_preco", "app_clientes_tabelas_preco", () => GetClientesTabelasPrecoAsync(cancellationToken), tenantCnpj, cancellationToken));
        }

        return results;
    }

    /// <summary>
    /// Runs only identity modules, for branches whose Cnpj equals targetTenantCnpj once both sides
    /// pass through BranchRules.OnlyDigits. Unlike the other runs it does not apply the
    /// activation's tenant filters and logs no warning when nothing matches; it just returns an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunGestoresUsersAsync(
        EngineActivationState activation,
        string targetTenantCnpj,
        CancellationToken cancellationToken)
    {
        // The target is normalized once, and each branch Cnpj goes through the same call inside
        // the filter, so only values equal after OnlyDigits match.
        var target = BranchRules.OnlyDigits(targetTenantCnpj);
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        var results = new List<SyncModuleResult>();
        // Several branches sharing the target CNPJ each run the identity modules, each mapped
        // through ResolveRemoteTenantCnpj, so their entries all land in the same list.
        foreach (var branch in branches.Where(branch => BranchRules.OnlyDigits(branch.Cnpj) == target))
        {
            await RunIdentityModulesAsync(results, ResolveRemoteTenantCnpj(activation, branch), cancellationToken);
        }
        return results;
    }

    /// <summary>
    /// Every entry comes from the three helpers below, which append to results themselves; no
    /// RunModuleAsync call is made directly here.
    /// </summary>
    public async Task<IReadOnlyList<SyncModuleResult>> RunBiLiveBranchesAsync(
        EngineActivationState activation,
        CancellationToken cancellationToken)
    {
        var results = new List<SyncModuleResult>();
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        if (branches.Count == 0)
        {
            _logger.LogWarning("Nenhuma filial ativa encontrada no Gestores.");
            return results;
        }

        // Same filter rule as the other branch runs: an empty set keeps every active branch.
        var tenantFilters = ResolveTenantFilters(activation);
        var selectedBranches = branches
            .Where(branch => tenantFilters.Count == 0 || tenantFilters.Contains(branch.Cnpj))
            .ToArray();

        if (selectedBranches.Length == 0)
        {
            _logger.LogWarning(
                "Nenhuma filial ativa encontrada no Gestores para os tenants {TenantCnpjs}.",
                FormatTenantFilters(tenantFilters, activation.TenantCnpj));
            return results;
        }

        foreach (var branch in selectedBranches)
        {
            var tenantCnpj = ResolveRemoteTenantCnpj(activation, branch);
            _logger.LogInformation(
                "Sincronizacao descendente rapida V2: vendas, notas e financeiro da filial {CodFilial}, tenant operacional {TenantCnpj}, CNPJ filial {BranchCnpj}.",
                branch.CodFilial,
                tenantCnpj,
                branch.Cnpj);
            // Identity runs first here too, ahead of the BI and integrity steps for the branch.
            await RunIdentityModulesAsync(results, tenantCnpj, cancellationToken);
            // This call differs from the full run's BI step only in the forceFullRefresh flag.
            await RunBiLiveModulesAsync(results, branch.CodFilial, tenantCnpj, forceFullRefresh: false, cancellationToken);
            await RunSmartIntegrityAsync(results, branch.CodFilial, tenantCnpj, cancellationToken);
        }
        // Returned even when no helper appended anything, so an empty list can also follow
        // branches that were processed.
        return results;
    }
}
