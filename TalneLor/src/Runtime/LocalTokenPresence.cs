/*
 * Reports whether a local JSON file holds a non-blank string at a nested property path without
 * returning the value, and maps that status to a Portuguese user message.
 */
namespace TalneLor.Runtime;

public static class LocalTokenPresence
{
    private const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// Classifica um token em arquivo JSON local sem expor o valor.
    /// </summary>
    public static TokenFileStatus Inspect(string path, params string[] fields)
    {
        // The not-found handlers come before the IOException handler because both exceptions
        // derive from it. A missing file or folder gives MissingFile, and other I/O or access
        // errors give Unreadable.
        try
        {
            // FileShare.ReadWrite lets the check read a file that another process holds open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length > MaxBytes) return TokenFileStatus.TooLarge;
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            var current = document.RootElement;
            // Each field descends one level: fields ("a","b") on {"a":{"b":"x"}} reach "x". With
            // no fields, the root itself is tested.
            foreach (var field in fields)
            {
                if (current.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return TokenFileStatus.InvalidJson;
                }
                if (!current.TryGetProperty(field, out current))
                {
                    return TokenFileStatus.MissingToken;
                }
            }
            // A JSON null or a blank string counts as MissingToken, and numbers, objects and other
            // kinds count as InvalidJson.
            return current.ValueKind is
                System.Text.Json.JsonValueKind.String or
                System.Text.Json.JsonValueKind.Null
                ? string.IsNullOrWhiteSpace(current.GetString())
                    ? TokenFileStatus.MissingToken
                    : TokenFileStatus.Present
                : TokenFileStatus.InvalidJson;
        }
        catch (FileNotFoundException) { return TokenFileStatus.MissingFile; }
        catch (DirectoryNotFoundException) { return TokenFileStatus.MissingFile; }
        catch (System.Text.Json.JsonException) { return TokenFileStatus.InvalidJson; }
        catch (IOException) { return TokenFileStatus.Unreadable; }
        catch (UnauthorizedAccessException) { return TokenFileStatus.Unreadable; }
    }

    /// <summary>
    /// Present maps to an empty string. engine selects activation-file wording over configuration
    /// wording, TooLarge shares one message, and Unreadable falls to the default arm.
    /// </summary>
    public static string Issue(TokenFileStatus status, bool engine) => status switch
    {
        TokenFileStatus.Present => "",
        TokenFileStatus.MissingFile => engine
            ? "Arquivo de ativacao nao encontrado" : "Configuracao local do CORE nao encontrada",
        TokenFileStatus.MissingToken => engine
            ? "Arquivo de ativacao sem token" : "Token nao encontrado na configuracao do CORE",
        TokenFileStatus.InvalidJson => engine
            ? "Arquivo de ativacao corrompido ou invalido"
            : "Configuracao local do CORE corrompida ou invalida",
        TokenFileStatus.TooLarge => "Arquivo local excede o limite de leitura",
        _ => engine ? "Nao foi possivel ler a ativacao local" : "Nao foi possivel ler a configuracao do CORE"
    };
}
