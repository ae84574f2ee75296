/*
 * Reads branch records and per-branch data-sharing settings from the database, and decides which
 * branch's data a sync should read for a given kind of data. GetActiveBranchesAsync lists branches
 * not marked 'I' whose CNPJ has exactly 14 digits. GetDataBranchAsync resolves the source branch
 * through GetSharingAsync. GetSharingAsync queries the sharing table once per branch and keeps the
 * result for the life of the instance.
 */
using TalneLor.Gestores;

namespace TalneLor.Sync;

public sealed class BranchRules
{
    private readonly GestoresDatabase _database;
    /// <summary>
    /// Keyed by branch code, with no expiry, so later changes to the sharing table are not seen. A
    /// branch with no sharing row is cached too, so it is not queried again.
    /// </summary>
    private readonly Dictionary<int, BranchSharing> _sharingCache = new();

    public BranchRules(GestoresDatabase database)
    {
        _database = database;
    }

    public async Task<IReadOnlyList<BranchInfo>> GetActiveBranchesAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync("""
            select cod_filial, cnpj, razao_social, fantasia
            from cad_filiais
            where (sit is null or sit <> 'I')
              and cnpj is not null
              and trim(cnpj) <> ''
            order by cod_filial
            """, null, cancellationToken);

        return rows
            .Select(row => new BranchInfo(
                ToInt(row["cod_filial"]),
                OnlyDigits(ToStringValue(row["cnpj"])),
                ToStringValue(row["razao_social"]),
                ToStringValue(row["fantasia"])))
            .Where(branch => branch.Cnpj.Length == 14)
            .ToList();
    }

    public async Task<int> GetDataBranchAsync(int codFilial, string dataType, CancellationToken cancellationToken)
    {
        var sharing = await GetSharingAsync(codFilial, cancellationToken);
        if (dataType == "estoque")
        {
            return codFilial;
        }

        if (sharing.FilialPrincipal is null)
        {
            return codFilial;
        }

        // Example: branch 3 shares with principal 1 and preco_diferenciado is 'S'. Then "precos"
        // gives 3, "produtos" gives 1, and any unlisted type gives 3.
        return dataType switch
        {
            "precos" => sharing.PrecoDiferenciado ? codFilial : sharing.FilialPrincipal.Value,
            "produtos" or "formas_pagamento" or "condicoes_pagamento" => sharing.FilialPrincipal.Value,
            _ => codFilial
        };
    }

    private async Task<BranchSharing> GetSharingAsync(int codFilial, CancellationToken cancellationToken)
    {
        if (_sharingCache.TryGetValue(codFilial, out var cached))
        {
            return cached;
        }

        var rows = await _database.QueryAsync("""
            select cod_filial as filial_principal,
                   preco_diferenciado,
                   preco_servico_diferenciado,
                   sincronizar_custos
            from cad_filiais_compartilhar_dados
            where filial_comp = @p0
            limit 1
            """, [codFilial], cancellationToken);

        // With no row there is no principal and all flags are false, so every data type resolves
        // to the branch itself.
        var sharing = rows.Count == 0
            ? new BranchSharing(null, false, false, false)
            : new BranchSharing(
                ToNullableInt(rows[0]["filial_principal"]),
                IsYes(rows[0]["preco_diferenciado"]),
                IsYes(rows[0]["preco_servico_diferenciado"]),
                IsYes(rows[0]["sincronizar_custos"]));

        _sharingCache[codFilial] = sharing;
        return sharing;
    }

    internal static string OnlyDigits(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    internal static string? ToStringValue(object? value)
    {
        return value?.ToString();
    }

    internal static int ToInt(object? value)
    {
        return Convert.ToInt32(value);
    }

    internal static int? ToNullableInt(object? value)
    {
        return value is null ? null : Convert.ToInt32(value);
    }

    internal static bool IsYes(object? value)
    {
        // Only "S", in either case, counts as true. Null or any other text is false.
        return string.Equals(value?.ToString(), "S", StringComparison.OrdinalIgnoreCase);
    }
}
