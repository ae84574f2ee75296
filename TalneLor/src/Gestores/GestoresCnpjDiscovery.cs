using TalneLor.Sync;

namespace TalneLor.Gestores;

/// <summary>
/// The CNPJs of the active Gestores branches, as the activation and the banner show them.
/// </summary>
public sealed class GestoresCnpjDiscovery
{
    private readonly BranchRules _branchRules;

    public GestoresCnpjDiscovery(BranchRules branchRules)
    {
        _branchRules = branchRules;
    }

    public async Task<IReadOnlyList<string>> GetActiveCnpjsAsync(CancellationToken cancellationToken)
    {
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        return branches.Select(branch => branch.Cnpj).Distinct().ToList();
    }
}
