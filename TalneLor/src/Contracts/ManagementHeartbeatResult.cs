namespace TalneLor.Contracts;

/// <summary>
/// Answer to the management heartbeat: the commands the remote engine queued for this engine.
/// </summary>
public sealed record ManagementHeartbeatResult(bool Success, IReadOnlyList<Dictionary<string, object?>> PendingCommands);
