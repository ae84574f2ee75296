/*
 * Immutable positional record; instances with equal CodFilial, Cnpj, RazaoSocial and Fantasia
 * compare equal.
 */
namespace TalneLor.Contracts;

public sealed record GestoresBranchLoadInfo(
    int CodFilial,
    string Cnpj,
    string RazaoSocial,
    string Fantasia);
