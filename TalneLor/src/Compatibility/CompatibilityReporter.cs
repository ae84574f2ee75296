/*
 * Writes the frozen legacy engine contract to two files in a docs folder under the host's content
 * root: a JSON snapshot and a Markdown summary. WriteReportAsync reads the same three static lists
 * for both outputs, so the two files describe the same endpoints and tables. The JSON also carries
 * a UTC generation timestamp. The lists are built once by static initializers and shared by every
 * reporter instance. Each call overwrites both files.
 */
using System.Text;
using System.Text.Json;
using TalneLor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TalneLor.Compatibility;

/// <summary>
/// Uses the host environment only for ContentRootPath, and the logger only for a completion
/// message.
/// </summary>
public sealed class CompatibilityReporter
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger<CompatibilityReporter> _logger;

    public CompatibilityReporter(
        IHostEnvironment environment,
        ILogger<CompatibilityReporter> logger)
    {
        _environment = environment;
        _logger = logger;
    }

    public async Task WriteReportAsync(CancellationToken cancellationToken)
    {
        // The folder is resolved against ContentRootPath, not the process working directory.
        // CreateDirectory does nothing if the folder exists and creates missing parents, so the
        // writes below work on a fresh tree.
        var docsPath = Path.Combine(_environment.ContentRootPath, "docs");
        Directory.CreateDirectory(docsPath);

        // The file names are fixed, so each run replaces the previous snapshot instead of adding a
        // new one.
        var jsonPath = Path.Combine(docsPath, "legacy-contract.snapshot.json");
        var markdownPath = Path.Combine(docsPath, "legacy-contract.snapshot.md");

        // The anonymous type's property names become the JSON keys, kept in PascalCase because no
        // naming policy is set. GeneratedAtUtc changes on every run, so two snapshots of an
        // unchanged contract still differ in that field.
        var snapshot = new
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            EngineEndpoints = LegacyEngineContract.EngineEndpoints,
            DownTables = LegacyEngineContract.DownTables,
            UpTables = LegacyEngineContract.UpTables
        };

        // The JSON is written before the Markdown is built. If cancellation or an IO error happens
        // after this write, the JSON is new and the Markdown is stale.
        await File.WriteAllTextAsync(
            jsonPath,
            JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }),
            cancellationToken);

        var markdown = new StringBuilder();
        markdown.AppendLine("# GarrobexEngine v2 - contrato legado congelado");
        markdown.AppendLine();
        markdown.AppendLine("Este arquivo e gerado pelo v2 para deixar explicito o contrato que nao pode quebrar programas legados.");
        markdown.AppendLine();
        markdown.AppendLine("## Endpoints engine");

        foreach (var endpoint in LegacyEngineContract.EngineEndpoints)
        {
            // Each endpoint becomes one bullet in list order, for example "- `GET
            // /api/v1/engine/status` - RemoteEngine health/status".
            markdown.AppendLine($"- `{endpoint.Method} {endpoint.Path}` - {endpoint.Purpose}");
        }

        markdown.AppendLine();
        markdown.AppendLine("## Tabelas descendentes");
        foreach (var table in LegacyEngineContract.DownTables)
        {
            // Table names appear in declaration order. The grouping comments in the list
            // initializer are not data and do not reach the output.
            markdown.AppendLine($"- `{table}`");
        }

        markdown.AppendLine();
        markdown.AppendLine("## Tabelas ascendentes");
        foreach (var table in LegacyEngineContract.UpTables)
        {
            markdown.AppendLine($"- `{table}`");
        }

        await File.WriteAllTextAsync(markdownPath, markdown.ToString(), cancellationToken);
        // This logs only after both writes finish, and it reports the Markdown path, not the JSON
        // path.
        _logger.LogInformation("Contrato legado escrito em {Path}.", markdownPath);
    }
}

public static class LegacyEngineContract
{
    /// <summary>
    /// The order here is the order both files list endpoints in. The arguments are method, path and
    /// purpose, matching how the Markdown bullet reads them.
    /// </summary>
    public static IReadOnlyList<EndpointContract> EngineEndpoints { get; } =
    [
        new EndpointContract("POST", "/api/v1/engine/sync/down", "Gestores to remote tenant store"),
        new EndpointContract("GET", "/api/v1/engine/sync/up", "Remote tenant store to Gestores"),
        new EndpointContract("POST", "/api/v1/engine/sync/confirm", "Confirm records applied in Gestores"),
        new EndpointContract("POST", "/api/v1/engine/sync/pedidos/reconciliar-gestores", "Apply Gestores order snapshot"),
        new EndpointContract("GET", "/api/v1/engine/sync/last-venda", "Read last sale imported by branch"),
        new EndpointContract("GET", "/api/v1/engine/status", "RemoteEngine health/status"),
        new EndpointContract("POST", "/api/v1/engine/carga-geral/start", "Start or queue full load"),
        new EndpointContract("GET", "/api/v1/engine/carga-geral/status", "Read full load queue/status"),
        new EndpointContract("POST", "/api/v1/engine/carga-geral/complete", "Mark full load as completed"),
        new EndpointContract("POST", "/api/v1/engine/carga-geral/fail", "Mark full load as failed"),
        new EndpointContract("GET", "/api/v1/engine/cfop-venda/codigos", "Read active sale CFOP codes")
    ];

    /// <summary>
    /// These are the down-direction tables. Reordering or renaming entries changes both snapshot
    /// files.
    /// </summary>
    public static IReadOnlyList<string> DownTables { get; } =
    [
        // Cadastros principais
        "app_clientes",
        "app_clientes_excluidos",
        "app_produtos",
        "app_produtos_exibir_n",
        "app_produto_embalagens",
        "app_vendedores",
        "app_fornecedores",
        "app_produto_fornecedor",
        "app_usuarios",
        "app_acoes",
        "app_usuario_filial",
        "app_formas_pagamento",
        "app_condicoes_pagamento",
        "app_produtos_precos_filial",
        "app_tabelas_preco",
        "app_produtos_tabelas_preco",
        "app_clientes_fotos",
        "app_clientes_enderecos",
        "app_clientes_telefones",
        "app_clientes_emails",
        "app_clientes_responsaveis",
        "app_clientes_formas_pagamento",
        "app_clientes_condicoes_pagamento",
        "app_clientes_tabelas_preco",
        "app_produtos_estoque",
        "app_lojas",
        "app_cidades",
        "app_tipos_endereco",
        "app_tipos_telefone",
        "app_produtos_fotos",
        "app_grupos",
        "app_subgrupos",
        "app_departamentos",
        "app_familias",
        "app_secoes",
        "app_colecoes",
        "app_seguimentos",
        "app_montadoras",
        // Fiscal
        "app_vendas",
        "app_vendas_itens",
        "app_vendas_pagamentos",
        "app_nota_saida",
        "app_nota_saida_itens",
        // Promoções
        "app_promocao",
        "app_promocao_produtos",
        "app_promocao_filiais",
        // Financeiro
        "app_contas_pagar",
        "app_contas_receber"
    ];

    /// <summary>
    /// Unlike DownTables, these up-direction names have no app_ prefix.
    /// </summary>
    public static IReadOnlyList<string> UpTables { get; } =
    [
        "pedidos",
        "clientes",
        "clientes_enderecos",
        "clientes_emails",
        "produtos_precos",
        "promocoes"
    ];
}
