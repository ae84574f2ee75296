/*
 * Immutable records pairing an operational branch with its cadastro branch, plus a status that
 * lists the required and missing sequence tables.
 */
namespace Core.Domain.Gestores;

public sealed record GestoresBranchResolution(int OperationalBranch, int CadastroBranch, bool SharedCadastro);

public sealed record GestoresSequenceStatus(
    int OperationalBranch,
    int CadastroBranch,
    bool SharedCadastro,
    bool Ready,
    IReadOnlyList<string> RequiredTables,
    IReadOnlyList<string> MissingTables);
