/*
 * Groups a remote engine's URL, API version and API key into one immutable record.
 */
namespace TalneLor.Contracts;

public sealed record RemoteEngineActivationOptions(
    string Url,
    string ApiVersion,
    string ApiKey
);
