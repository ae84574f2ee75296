/*
 * Immutable records that carry local diagnostic results: memory figures, per-company checks
 * against Gestores and One, Windows service state, database connection details and the outcome of
 * a service command. They hold data only; any reading or computing of these values happens
 * elsewhere.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using Npgsql;

namespace TalneLor.Runtime;

internal sealed record LocalMemoryValues(
    long TotalBytes,
    long UsedBytes,
    long AvailableBytes,
    double UsedPercent);

/// <summary>
/// ErrorMessage is nullable, so a successful read can leave it null while Companies still holds the
/// per-company rows.
/// </summary>
public sealed record LocalCompanyReadResult(
    bool HasGestoresConnection,
    string? ErrorMessage,
    IReadOnlyList<LocalCompanyDiagnostic> Companies);

public sealed record LocalCompanyDiagnostic(
    string BranchCode,
    string DisplayName,
    string Cnpj,
    bool ActiveInGestores,
    bool AuthorizedInOne,
    string Reason);

public sealed record LocalServiceDiagnostic(
    string ServiceName,
    string DisplayName,
    bool Installed,
    bool Running,
    string Status,
    string Version);

/// <summary>
/// Only a flag records whether a password is set, so the password itself is never held in this
/// record.
/// </summary>
public sealed record LocalDiagnosticsConnectionInfo(
    string Host,
    int Port,
    string Database,
    string Username,
    bool PasswordConfigured);

public sealed record ServiceCommandResult(
    bool Success,
    string ServiceName,
    string Status,
    string Message);
