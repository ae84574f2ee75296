/*
 * Request, response and result records for a users load; the result counts received and imported
 * items, plus skipped users.
 */
namespace TalneLor.Contracts;

/// <summary>
/// Each list is nullable, so any of them may be left out of a request.
/// </summary>
public sealed record GestoresUsersLoadRequest(
    string EngineToken,
    string? EngineVersion,
    string? InstanceId,
    IReadOnlyList<GestoresBranchLoadInfo>? Branches,
    IReadOnlyList<GestoresUserLoadItem>? Users,
    IReadOnlyList<GestoresUserBranchPermissionLoadItem>? BranchPermissions
);

public sealed record GestoresUsersLoadResponse(
    bool Success,
    GestoresUsersLoadResult? Data,
    string? Error
);

public sealed record GestoresUsersLoadResult(
    int UsersReceived,
    int UsersImported,
    int UsersSkipped,
    int BranchPermissionsReceived,
    int BranchPermissionsImported
);
