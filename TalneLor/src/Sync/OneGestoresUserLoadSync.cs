/*
 * Sends the initial load of Gestores users to One. It needs an engine token, reads the active
 * branches, users and user-branch permissions, maps the rows into typed load items and sends them
 * in one request. The request also carries the assembly version and the instance id. User and
 * permission rows missing a required value are dropped rather than failing the load. The Read
 * helpers accept missing keys and values stored as text.
 */
using Microsoft.Extensions.Logging;
using TalneLor.Contracts;
using TalneLor.Gestores;
using TalneLor.One;

namespace TalneLor.Sync;

public sealed class OneGestoresUserLoadSync
{
    private readonly GestoresUserLoadReader _userLoadReader;
    private readonly BranchRules _branchRules;
    private readonly OneActivationClient _oneActivationClient;
    private readonly ILogger<OneGestoresUserLoadSync> _logger;

    public OneGestoresUserLoadSync(
        GestoresUserLoadReader userLoadReader,
        BranchRules branchRules,
        OneActivationClient oneActivationClient,
        ILogger<OneGestoresUserLoadSync> logger)
    {
        _userLoadReader = userLoadReader;
        _branchRules = branchRules;
        _oneActivationClient = oneActivationClient;
        _logger = logger;
    }

    public async Task<GestoresUsersLoadResponse> RunAsync(
        EngineActivationState activation,
        string instanceId,
        CancellationToken cancellationToken)
    {
        // A missing token returns a failure response before any database read.
        if (string.IsNullOrWhiteSpace(activation.EngineToken))
        {
            return new GestoresUsersLoadResponse(false, null, "engine_token_required");
        }

        // The three reads run one after another, and any exception they throw propagates to the
        // caller.
        var branches = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        var users = await _userLoadReader.GetUsersAsync(cancellationToken);
        var permissions = await _userLoadReader.GetUserBranchPermissionsAsync(cancellationToken);

        var request = new GestoresUsersLoadRequest(
            activation.EngineToken,
            typeof(Program).Assembly.GetName().Version?.ToString() ?? "2.0.0",
            instanceId,
            branches.Select(branch => new GestoresBranchLoadInfo(branch.CodFilial, branch.Cnpj, branch.RazaoSocial, branch.Fantasia)).ToList(),
            users.Select(ToUserLoadItem).Where(item => item is not null).Select(item => item!).ToList(),
            permissions.Select(ToBranchPermissionLoadItem).Where(item => item is not null).Select(item => item!).ToList());

        _logger.LogInformation(
            "Enviando carga inicial de usuarios do Gestores para o One: {Users} usuario(s), {Permissions} permissao(oes).",
            request.Users.Count,
            request.BranchPermissions.Count);

        return await _oneActivationClient.SendGestoresUsersLoadAsync(request, cancellationToken);
    }

    private static GestoresUserLoadItem? ToUserLoadItem(Dictionary<string, object?> row)
    {
        var sourceId = ReadLong(row, "id_usuario_gestores");
        var login = ReadString(row, "login");
        // A row needs a numeric id_usuario_gestores and a non-blank login.
        if (sourceId is null || string.IsNullOrWhiteSpace(login))
        {
            return null;
        }

        // The display name is desc_usuario when it is not blank, otherwise the login. For example,
        // a blank description with login "ana" gives "ana".
        var displayName = FirstNonBlank(ReadString(row, "desc_usuario"), login, sourceId.Value.ToString());
        return new GestoresUserLoadItem(
            sourceId.Value,
            ReadLong(row, "id_pessoa"),
            ReadInt(row, "cod_filial"),
            ReadString(row, "cod_usuario"),
            login,
            displayName,
            ReadString(row, "email"),
            ReadString(row, "senha_hash"),
            ReadString(row, "sit"),
            ReadBool(row, "ativo") ?? true);
    }

    private static GestoresUserBranchPermissionLoadItem? ToBranchPermissionLoadItem(Dictionary<string, object?> row)
    {
        var id = ReadLong(row, "id_usu_filial_gestores");
        var userSourceId = ReadLong(row, "id_pessoa");
        var codFilial = ReadInt(row, "cod_filial");
        var permissionCodFilial = ReadInt(row, "cod_filial_permissao");
        // All four numeric fields are required. The user link is read from id_pessoa.
        if (id is null || userSourceId is null || codFilial is null || permissionCodFilial is null)
        {
            return null;
        }

        return new GestoresUserBranchPermissionLoadItem(id.Value, userSourceId.Value, codFilial.Value, permissionCodFilial.Value);
    }

    /// <summary>
    /// Returns the value's text trimmed. A missing key or null value gives null, while a blank
    /// value gives "".
    /// </summary>
    private static string? ReadString(IReadOnlyDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) && value is not null
            ? Convert.ToString(value)?.Trim()
            : null;

    /// <summary>
    /// Parsing goes through the value's text, so a text such as "1.5" or a missing key gives null.
    /// </summary>
    private static long? ReadLong(IReadOnlyDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) && long.TryParse(Convert.ToString(value), out var parsed)
            ? parsed
            : null;

    private static int? ReadInt(IReadOnlyDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) && int.TryParse(Convert.ToString(value), out var parsed)
            ? parsed
            : null;

    private static bool? ReadBool(IReadOnlyDictionary<string, object?> row, string key)
    {
        if (!row.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        var text = Convert.ToString(value);
        // "true" and "false" parse in any case. Otherwise only "S" or "A" (any case) count as
        // true, so "N" or "1" give false.
        return bool.TryParse(text, out var parsed) ? parsed : text?.Equals("S", StringComparison.OrdinalIgnoreCase) == true || text?.Equals("A", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "" when all values are blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
