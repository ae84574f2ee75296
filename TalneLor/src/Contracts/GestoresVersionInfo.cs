/*
 * Version record with every field nullable, so missing data stays representable.
 */
namespace TalneLor.Contracts;

using System;
using System.Collections.Generic;

public sealed record GestoresVersionInfo(
    string? Version,
    string? SourceTable,
    DateTimeOffset? CollectedAt,
    IReadOnlyDictionary<string, string>? Fields);
