/*
 * Deserialized credential pair; JsonRequired makes deserialization fail when TargetCnpj or Token
 * is absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace TalneLor.Runtime;

public sealed class MixFiscalCredentialSnapshot
{
    [JsonRequired]
    public string TargetCnpj { get; init; } = "";

    [JsonRequired]
    public string Token { get; init; } = "";
}
