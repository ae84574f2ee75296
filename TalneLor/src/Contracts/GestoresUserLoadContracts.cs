/*
 * Immutable records for a user load: user rows allow null GestoresPersonId and CodFilial, while
 * branch permission rows require all four fields.
 */
namespace TalneLor.Contracts;

public sealed record GestoresUserLoadItem(
    long IdUsuarioGestores,
    long? GestoresPersonId,
    int? CodFilial,
    string CodUsuario,
    string Login,
    string DisplayName,
    string Email,
    string PasswordHash,
    string Status,
    bool Active);

public sealed record GestoresUserBranchPermissionLoadItem(
    long IdUsuFilialGestores,
    long GestoresPersonId,
    int CodFilial,
    int CodFilialPermissao);
