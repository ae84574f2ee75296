/*
 * Holds an immutable snapshot of a machine's local diagnostic state and can narrow it to one
 * tenant. Per-tenant runtime data and credentials sit in dictionaries left out of JSON. ForTenant
 * copies the snapshot, moving that tenant's entries into Credential and the serialized
 * MixFiscalRuntime, and filtering reviews by branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneLor.Runtime;

public sealed record LocalDiagnosticsSnapshot(
    DateTimeOffset CollectedAt,
    string MachineId,
    string Hostname,
    string Status,
    string Summary,
    LocalSystemInfo System,
    LocalResourceInfo Resources,
    IReadOnlyList<LocalDriveDiagnostic> Storage,
    LocalNetworkInfo Network,
    LocalTokenStatus MixFiscalToken,
    IReadOnlyList<LocalMixFiscalReviewSummary> MixFiscalReviews,
    LocalCompanyReadResult CompanyRead,
    IReadOnlyList<LocalCompanyDiagnostic> Companies,
    IReadOnlyList<LocalServiceDiagnostic> Services,
    LocalDiagnosticsConnectionInfo GestoresConnection)
{
    /// <summary>
    /// The empty-dictionary defaults let ForTenant call TryGetValue without null checks.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, JsonElement> MixFiscalRuntimeByTenant { get; init; } = new Dictionary<string, JsonElement>();

    [JsonIgnore]
    public IReadOnlyDictionary<string, MixFiscalCredentialSnapshot> CredentialsByTenant { get; init; } = new Dictionary<string, MixFiscalCredentialSnapshot>();

    [JsonIgnore]
    public MixFiscalCredentialSnapshot? Credential { get; init; }

    public JsonElement? MixFiscalRuntime { get; init; }

    public LocalDiagnosticsSnapshot ForTenant(string tenantCnpj)
    {
        // Keeps only digits, so "12.345/6" becomes "123456"; a null argument yields an empty key.
        var normalized = new string((tenantCnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        // The "with" copy leaves other members unchanged; an unknown tenant gets null Credential
        // and MixFiscalRuntime. Reviews match only if BranchCnpj is already digits-only, because
        // the comparison is ordinal.
        return this with
        {
            Credential = CredentialsByTenant.TryGetValue(normalized, out var credential) ? credential : null,
            MixFiscalRuntime = MixFiscalRuntimeByTenant.TryGetValue(normalized, out var runtime) ? runtime : null,
            MixFiscalReviews = MixFiscalReviews.Where(item => string.Equals(item.BranchCnpj, normalized, StringComparison.Ordinal)).ToArray()
        };
    }
}

public sealed record LocalSystemInfo(string OperatingSystem, string Architecture, bool Is64Bit, int ProcessorCount);

public sealed record LocalResourceInfo(
    double CpuUsagePercent,
    long MemoryTotalBytes,
    long MemoryUsedBytes,
    long MemoryAvailableBytes,
    double MemoryUsedPercent);
