/*
 * Immutable records that carry local diagnostic snapshots: disk capacity per drive, details per
 * network adapter, an internet reachability probe grouped with the adapters, and the status of a
 * token. They only hold values and neither compute nor validate them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;

namespace TalneLor.Runtime;

/// <summary>
/// The byte counts and UsedPercent are stored as given, and nothing here checks that they agree.
/// </summary>
public sealed record LocalDriveDiagnostic(
    string Name,
    string DriveType,
    string Format,
    long TotalBytes,
    long UsedBytes,
    long FreeBytes,
    double UsedPercent
);

/// <summary>
/// A null speed or DHCP flag lets an adapter report an unknown value instead of a default.
/// </summary>
public sealed record LocalNetworkAdapterDiagnostic(
    string Name,
    string InterfaceType,
    string Status,
    double? LinkSpeedMbps,
    IReadOnlyList<string> Ipv4Addresses,
    IReadOnlyList<string> GatewayAddresses,
    bool? DhcpEnabled
);

public sealed record LocalInternetProbe(
    bool Reachable,
    string Status,
    int? StatusCode,
    long? LatencyMs,
    string Message,
    string BandwidthStatus
);

public sealed record LocalNetworkInfo(
    IReadOnlyList<LocalNetworkAdapterDiagnostic> Adapters,
    LocalInternetProbe Internet
);

/// <summary>
/// CheckedAt and Error are nullable and may be absent.
/// </summary>
public sealed record LocalTokenStatus(
    string Status,
    string Message,
    bool IsConfigured,
    bool IsOk,
    DateTimeOffset? CheckedAt,
    string? Error
);
