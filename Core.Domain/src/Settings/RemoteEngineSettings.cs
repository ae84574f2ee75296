namespace Core.Domain.Settings;

/// <summary>
/// The remote processing engine's settings, handed to each IRemoteEngineJobClient call; its
/// implementation, in the local Core host, reads them.
/// </summary>
public sealed record RemoteEngineSettings;
