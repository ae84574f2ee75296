namespace TalneLor.Gestores;

/// <summary>
/// Gestores users (people of pes_pessoa with a login in seg_usuarios) and the branches each may
/// use (seg_usuario_filial), in the keys the identity modules and the One users load read.
/// </summary>
public sealed class GestoresUserLoadReader
{
    private readonly GestoresDatabase _database;
    // One hash per user and password, so each cycle sends the same hash and pays BCrypt once.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(object?, string), string> _hashes = new();

    public GestoresUserLoadReader(GestoresDatabase database)
    {
        _database = database;
    }

    public async Task<List<Dictionary<string, object?>>> GetUsersAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select u.id_usuario, u.id_pessoa, u.cod_filial, u.cod_usuario, u.login,
       u.desc_usuario, p.email, u.senha, u.sit
from seg_usuarios u
left join pes_pessoa p on p.id_pessoa = u.id_pessoa
where u.login is not null and trim(u.login) <> ''
order by u.id_usuario", null, cancellationToken);

        // Only a hash of the password leaves the machine.
        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_usuario_gestores"] = row["id_usuario"],
            ["id_pessoa"] = row["id_pessoa"],
            ["cod_filial"] = row["cod_filial"],
            ["cod_usuario"] = row["cod_usuario"]?.ToString(),
            ["login"] = row["login"]?.ToString()?.Trim(),
            ["desc_usuario"] = row["desc_usuario"],
            ["email"] = row["email"],
            ["senha_hash"] = string.IsNullOrEmpty(row["senha"]?.ToString()) ? null
                : _hashes.GetOrAdd((row["id_usuario"], row["senha"]!.ToString()!), key => BCrypt.Net.BCrypt.HashPassword(key.Item2)),
            ["sit"] = row["sit"] ?? "A",
            ["ativo"] = !string.Equals(row["sit"]?.ToString(), "I", StringComparison.OrdinalIgnoreCase)
        }).ToList();
    }

    public async Task<List<Dictionary<string, object?>>> GetUserBranchPermissionsAsync(CancellationToken cancellationToken)
    {
        var rows = await _database.QueryAsync(@"select id_usu_filial, id_pessoa, cod_filial, cod_filial_permissao
from seg_usuario_filial
order by id_usu_filial", null, cancellationToken);

        return rows.Select(row => new Dictionary<string, object?>
        {
            ["id_usu_filial_gestores"] = row["id_usu_filial"],
            ["id_pessoa"] = row["id_pessoa"],
            ["cod_filial"] = row["cod_filial"],
            ["cod_filial_permissao"] = row["cod_filial_permissao"]
        }).ToList();
    }
}
