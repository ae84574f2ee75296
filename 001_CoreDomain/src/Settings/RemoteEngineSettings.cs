namespace Core.Domain.Settings;

/// <summary>
/// Address and credentials of the remote processing engine.
/// </summary>
public sealed record RemoteEngineSettings
{
    public string Url { get; init; } = string.Empty;
    public string ApiVersion { get; init; } = "v1";
    public string ApiKey { get; init; } = string.Empty;
}
