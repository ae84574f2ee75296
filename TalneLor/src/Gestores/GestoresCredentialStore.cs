using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using TalneLor.Runtime;

namespace TalneLor.Gestores;

/// <summary>
/// Completes EngineOptions.Gestores before any query. A user and password set in the settings win;
/// otherwise the connection comes from the saved credentials (CredentialStorePath) or, failing
/// those, from the Gestores connection XML (ConnectionXmlPath), which is then saved. The XML holds
/// Host, Port, Database, Username and Password elements, at any depth.
/// </summary>
public sealed class GestoresCredentialStore
{
    private readonly EngineOptions _options;
    private readonly ILogger<GestoresCredentialStore> _logger;

    public GestoresCredentialStore(EngineOptions options, ILogger<GestoresCredentialStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task EnsureAsync(CancellationToken cancellationToken)
    {
        var settings = _options.Gestores;
        var storePath = settings.CredentialStorePath;
        // ResetCredentials drops the saved connection, so the XML is read again.
        if (settings.ResetCredentials && storePath.Length > 0 && File.Exists(storePath))
        {
            File.Delete(storePath);
            _logger.LogWarning("Credenciais salvas do Gestores descartadas (ResetCredentials).");
        }

        if (!string.IsNullOrWhiteSpace(settings.Username) && !string.IsNullOrWhiteSpace(settings.Password))
        {
            return;
        }

        StoredConnection? found = null;
        if (storePath.Length > 0 && File.Exists(storePath))
        {
            found = JsonSerializer.Deserialize<StoredConnection>(await File.ReadAllTextAsync(storePath, cancellationToken));
        }

        if (found is null && settings.ConnectionXmlPath.Length > 0 && File.Exists(settings.ConnectionXmlPath))
        {
            var xml = XDocument.Load(settings.ConnectionXmlPath);
            string? Read(string name) => xml.Descendants()
                .FirstOrDefault(element => element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
            found = new StoredConnection(Read("Host"), int.TryParse(Read("Port"), out var port) ? port : null,
                Read("Database"), Read("Username"), Read("Password"));
            if (storePath.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(storePath))!);
                await File.WriteAllTextAsync(storePath, JsonSerializer.Serialize(found), cancellationToken);
            }
        }

        if (found is null)
        {
            _logger.LogWarning("Credenciais do Gestores nao configuradas: informe GarrobexEngine:Gestores (Username/Password), ConnectionXmlPath ou CredentialStorePath.");
            return;
        }

        // Only the values the source holds replace the settings.
        if (!string.IsNullOrWhiteSpace(found.Host)) settings.Host = found.Host;
        if (found.Port is > 0) settings.Port = found.Port.Value;
        if (!string.IsNullOrWhiteSpace(found.Database)) settings.Database = found.Database;
        if (!string.IsNullOrWhiteSpace(found.Username)) settings.Username = found.Username;
        if (!string.IsNullOrWhiteSpace(found.Password)) settings.Password = found.Password;
    }

    private sealed record StoredConnection(string? Host, int? Port, string? Database, string? Username, string? Password);
}
