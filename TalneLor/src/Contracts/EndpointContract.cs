namespace TalneLor.Contracts;

/// <summary>
/// Method, Path and Purpose are kept exactly as given, and nothing here checks their format.
/// </summary>
public sealed record EndpointContract(string Method, string Path, string Purpose);
