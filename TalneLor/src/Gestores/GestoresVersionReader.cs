using TalneLor.Contracts;

namespace TalneLor.Gestores;

/// <summary>
/// Reads the ERP version from the Gestores version table (tab_versao, latest update first); a
/// database without it gives a record with no version.
/// </summary>
public sealed class GestoresVersionReader
{
    private const string SourceTable = "tab_versao";
    private readonly GestoresDatabase _database;

    public GestoresVersionReader(GestoresDatabase database)
    {
        _database = database;
    }

    public async Task<GestoresVersionInfo> ReadAsync(CancellationToken cancellationToken)
    {
        if (!await _database.TableExistsAsync(SourceTable, cancellationToken))
        {
            return new GestoresVersionInfo(null, null, DateTimeOffset.UtcNow, null);
        }

        var rows = await _database.QueryAsync(
            "select versao, data_atualizacao from tab_versao order by data_atualizacao desc nulls last limit 1",
            null,
            cancellationToken);
        var fields = rows.FirstOrDefault()?
            .Where(pair => pair.Value is not null)
            .ToDictionary(pair => pair.Key, pair => Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture)!);
        return new GestoresVersionInfo(fields?.GetValueOrDefault("versao")?.Trim(), SourceTable, DateTimeOffset.UtcNow, fields);
    }
}
