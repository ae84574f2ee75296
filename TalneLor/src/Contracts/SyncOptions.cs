namespace TalneLor.Contracts;

/// <summary>
/// Sync settings carried in the activation record; no member is read yet.
/// </summary>
public sealed record SyncOptions;
