using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Garrobex.Integration;
using Npgsql;
using TalneLor.Contracts;
using TalneLor.RuntimeUpdates;
using TalneLor.Sync;

namespace TalneLor.Runtime;

/// <summary>
/// Collects the health of this machine, of its Gestores and of the local Garrobex services and
/// IntegracaoMix, for the One heartbeat and the "diagnostics" command. Never holds the Gestores
/// password or a token value in what it serializes.
/// </summary>
public sealed class LocalDiagnosticsReader
{
    private readonly EngineOptions _options;
    private readonly MachineIdentity _machineIdentity;
    private readonly BranchRules _branchRules;
    private readonly ThirdPartyTokenStore _tokenStore;
    private readonly MixFiscalReviewClient _reviewClient;
    private readonly MixFiscalRuntimeClient _runtimeClient;
    private readonly RuntimeUpdateServiceControl _serviceControl;

    public LocalDiagnosticsReader(
        EngineOptions options,
        MachineIdentity machineIdentity,
        BranchRules branchRules,
        ThirdPartyTokenStore tokenStore,
        MixFiscalReviewClient reviewClient,
        MixFiscalRuntimeClient runtimeClient,
        RuntimeUpdateServiceControl serviceControl)
    {
        _options = options;
        _machineIdentity = machineIdentity;
        _branchRules = branchRules;
        _tokenStore = tokenStore;
        _reviewClient = reviewClient;
        _runtimeClient = runtimeClient;
        _serviceControl = serviceControl;
    }

    /// <summary>
    /// The services the diagnostics list, which the "service" command may also start and stop.
    /// </summary>
    internal IReadOnlyList<(string Name, string DisplayName)> Services =>
    [
        ("TalneLor", "GarrobexEngine V2"),
        (_options.UpdaterMaintenance.UpdaterServiceName, "VallaNix"),
        (_options.CoreLocal.ServiceName, "Garrobex Core"),
        ("GarrobexIntegracaoMix", "IntegracaoMix")
    ];

    /// <summary>
    /// The authorized tenants are those of the activation; ForTenant then picks one of them.
    /// </summary>
    public async Task<LocalDiagnosticsSnapshot> ReadAsync(EngineActivationState activation, CancellationToken cancellationToken)
    {
        // TenantCnpj is appended so the main tenant counts even when TenantCnpjs is null or leaves
        // it out. Reducing to digits and keeping length 14 drops blank or malformed entries.
        // Distinct stops a CNPJ listed twice from being read twice.
        var tenants = (activation.TenantCnpjs ?? []).Append(activation.TenantCnpj)
            .Select(MixFiscalRuntimeContract.Digits)
            .Where(cnpj => cnpj.Length == 14)
            .Distinct()
            .ToArray();
        var companies = await ReadCompaniesAsync(tenants, cancellationToken);
        var internet = await ProbeInternetAsync(cancellationToken);
        var services = new List<LocalServiceDiagnostic>();
        foreach (var (name, displayName) in Services)
        {
            // Services are read one after another, so a slow service manager call delays the rest.
            services.Add(await ReadServiceAsync(name, displayName, cancellationToken));
        }

        var runtimes = new Dictionary<string, JsonElement>();
        var credentials = new Dictionary<string, MixFiscalCredentialSnapshot>();
        foreach (var tenant in tenants)
        {
            // A tenant with no runtime or credential answer is left out of the map rather than
            // stored as null.
            if (await _runtimeClient.ReadRuntimeAsync(tenant, cancellationToken) is { } runtime) runtimes[tenant] = runtime;
            if (await MixFiscalCredentialClient.ReadAsync(tenant, cancellationToken) is { } credential) credentials[tenant] = credential;
        }

        var token = _tokenStore.ReadMixFiscalStatus();
        var issues = new List<string>();
        if (!companies.HasGestoresConnection) issues.Add("Gestores indisponivel");
        issues.AddRange(companies.Companies.Where(company => !company.ActiveInGestores || !company.AuthorizedInOne)
            .Select(company => $"{company.Cnpj}: {company.Reason}"));
        // A disabled probe also reports Reachable false, so the flag is checked again to keep
        // "disabled" from becoming an issue.
        if (_options.Diagnostics.InternetProbeEnabled && !internet.Reachable) issues.Add(internet.Message);
        // A service that is not installed is not an issue. Only installed services that are
        // stopped are reported.
        issues.AddRange(services.Where(service => service.Installed && !service.Running)
            .Select(service => $"Servico {service.ServiceName} parado"));
        // Any token status other than "ok" or "disabled" adds the token's own message.
        if (token.Status is not ("ok" or "disabled")) issues.Add(token.Message);

        var memory = ReadMemory();
        var gestores = _options.Gestores;
        // Gestores being unreachable makes the status "error" whatever else is found. Any other
        // issue makes it "attention".
        return new LocalDiagnosticsSnapshot(
            DateTimeOffset.UtcNow,
            _machineIdentity.GetOrCreate(),
            Environment.MachineName,
            !companies.HasGestoresConnection ? "error" : issues.Count > 0 ? "attention" : "ok",
            issues.Count > 0 ? string.Join("; ", issues) : "Diagnostico local sem pendencias",
            new LocalSystemInfo(RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(),
                Environment.Is64BitOperatingSystem, Environment.ProcessorCount),
            new LocalResourceInfo(await ReadCpuUsagePercentAsync(cancellationToken),
                memory.TotalBytes, memory.UsedBytes, memory.AvailableBytes, memory.UsedPercent),
            ReadDrives(),
            new LocalNetworkInfo(ReadAdapters(), internet),
            token,
            await _reviewClient.GetSummariesAsync(cancellationToken),
            companies,
            companies.Companies,
            services,
            new LocalDiagnosticsConnectionInfo(gestores.Host, gestores.Port, gestores.Database, gestores.Username,
                !string.IsNullOrEmpty(gestores.Password)))
        {
            MixFiscalRuntimeByTenant = runtimes,
            CredentialsByTenant = credentials
        };
    }

    /// <summary>
    /// Branches active in Gestores against the CNPJs the activation authorizes, each with its reason.
    /// </summary>
    private async Task<LocalCompanyReadResult> ReadCompaniesAsync(IReadOnlyList<string> authorized, CancellationToken cancellationToken)
    {
        IReadOnlyList<BranchInfo> active;
        try
        {
            active = await _branchRules.GetActiveBranchesAsync(cancellationToken);
        }
        catch (NpgsqlException ex)
        {
            // Only NpgsqlException is caught here. When it happens the company list is empty, so
            // authorized CNPJs are not reported as missing branches.
            return new LocalCompanyReadResult(false, "Nao foi possivel ler as filiais do Gestores: " + ex.Message, []);
        }

        // Active branches come first, then the authorized CNPJs with no active branch. Matching is
        // exact string equality of branch.Cnpj against the digit-only authorized list.
        var companies = active
            .Select(branch => new LocalCompanyDiagnostic(
                branch.CodFilial.ToString(),
                string.IsNullOrWhiteSpace(branch.Fantasia) ? branch.RazaoSocial : branch.Fantasia,
                branch.Cnpj,
                true,
                authorized.Contains(branch.Cnpj),
                authorized.Contains(branch.Cnpj) ? "Filial ativa e autorizada" : "Filial ativa no Gestores sem autorizacao na ativacao"))
            .Concat(authorized.Where(cnpj => active.All(branch => branch.Cnpj != cnpj))
                .Select(cnpj => new LocalCompanyDiagnostic("", "", cnpj, false, true, "CNPJ autorizado sem filial ativa no Gestores")))
            .ToArray();
        return new LocalCompanyReadResult(true, null, companies);
    }

    /// <summary>
    /// Only the probe's 204 proves open internet; any other answer comes from a captive portal or a
    /// filter on the way.
    /// </summary>
    private async Task<LocalInternetProbe> ProbeInternetAsync(CancellationToken cancellationToken)
    {
        var diagnostics = _options.Diagnostics;
        if (!diagnostics.InternetProbeEnabled)
        {
            return new LocalInternetProbe(false, "disabled", null, null, "Teste de internet desativado", "unknown");
        }

        var watch = Stopwatch.StartNew();
        try
        {
            // The timeout is never under 1 second, so a zero or negative setting cannot make every
            // probe fail at once.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, diagnostics.InternetProbeTimeoutSeconds)) };
            // Only the status code is used, so the body is never downloaded.
            using var response = await http.GetAsync(diagnostics.InternetProbeUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var latency = watch.ElapsedMilliseconds;
            // A latency of up to 1000 ms counts as normal. For example, 850 ms is "normal" and
            // 1200 ms is "slow".
            return response.StatusCode == HttpStatusCode.NoContent
                ? new LocalInternetProbe(true, "online", 204, latency, "Internet disponivel", latency <= 1000 ? "normal" : "slow")
                : new LocalInternetProbe(false, "restricted", (int)response.StatusCode, latency,
                    "Resposta inesperada no teste de internet: possivel portal cativo ou rede bloqueada", "unknown");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException &&
                                   !cancellationToken.IsCancellationRequested)
        {
            // Reached only while the caller's token is not cancelled. The HttpClient timeout
            // surfaces as TaskCanceledException and is reported as offline, while the caller's own
            // cancellation propagates.
            return new LocalInternetProbe(false, "offline", null, null, "Sem acesso a internet: " + ex.Message, "unknown");
        }
    }

    private async Task<LocalServiceDiagnostic> ReadServiceAsync(string serviceName, string displayName, CancellationToken cancellationToken)
    {
        try
        {
            var installed = await _serviceControl.ExistsAsync(serviceName, cancellationToken);
            // IsRunningAsync is only asked for installed services.
            var running = installed && await _serviceControl.IsRunningAsync(serviceName, cancellationToken);
            return new LocalServiceDiagnostic(serviceName, displayName, installed, running,
                !installed ? "not_installed" : running ? "running" : "stopped",
                installed ? ReadVersion(serviceName) : "");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No service manager to ask (sc.exe or systemctl is missing).
            return new LocalServiceDiagnostic(serviceName, displayName, false, false, "unknown", "");
        }
    }

    /// <summary>
    /// The product version of the registered executable; empty where the registry does not tell it.
    /// </summary>
    private static string ReadVersion(string serviceName)
    {
        try
        {
            var executable = MixFiscalReviewClient.ReadServiceExecutable(serviceName);
            // A missing executable and a null ProductVersion both give "".
            return File.Exists(executable) ? FileVersionInfo.GetVersionInfo(executable).ProductVersion ?? "" : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }

    /// <summary>
    /// Only fixed drives that are ready are listed, because size queries on a drive that is not
    /// ready throw. Used space is total minus free: 500 GB total with 120 GB free gives 380 GB
    /// used, which is 76.0%.
    /// </summary>
    private static IReadOnlyList<LocalDriveDiagnostic> ReadDrives() => DriveInfo.GetDrives()
        .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
        .Select(drive => new LocalDriveDiagnostic(drive.Name, drive.DriveType.ToString(), drive.DriveFormat,
            drive.TotalSize, drive.TotalSize - drive.TotalFreeSpace, drive.TotalFreeSpace,
            Percent(drive.TotalSize - drive.TotalFreeSpace, drive.TotalSize)))
        .ToArray();

    internal static IReadOnlyList<LocalNetworkAdapterDiagnostic> ReadAdapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(adapter =>
        {
            var properties = adapter.GetIPProperties();
            // Only IPv4 addresses are kept. Speed is in bits per second and becomes Mbit/s, so
            // 1_000_000_000 gives 1000. A zero or unknown speed becomes null.
            return new LocalNetworkAdapterDiagnostic(
                adapter.Name,
                adapter.NetworkInterfaceType.ToString(),
                adapter.OperationalStatus.ToString(),
                adapter.Speed > 0 ? adapter.Speed / 1_000_000d : null,
                properties.UnicastAddresses.Select(item => item.Address)
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.ToString()).ToArray(),
                properties.GatewayAddresses.Select(item => item.Address)
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.ToString()).ToArray(),
                // Only Windows reports DHCP.
                OperatingSystem.IsWindows() && adapter.Supports(NetworkInterfaceComponent.IPv4)
                    ? properties.GetIPv4Properties().IsDhcpEnabled
                    : null);
        })
        .ToArray();

    /// <summary>
    /// Busy share of all processors over half a second.
    /// </summary>
    private static async Task<double> ReadCpuUsagePercentAsync(CancellationToken cancellationToken)
    {
        // Busy share is the CPU time over the interval minus the idle time. For example, a total
        // delta of 4000 with an idle delta of 3000 gives 25.0%. A cancellation during the delay
        // throws instead of returning a value.
        var first = ReadCpuTimes();
        await Task.Delay(500, cancellationToken);
        var second = ReadCpuTimes();
        var total = second.Total - first.Total;
        return Percent(total - (second.Idle - first.Idle), total);
    }

    private static (long Idle, long Total) ReadCpuTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            // Kernel time includes idle time.
            GetSystemTimes(out var idle, out var kernel, out var user);
            return (idle, kernel + user);
        }

        // First line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ...".
        var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(long.Parse).ToArray();
        // Idle counts both idle and iowait. Total sums the first eight fields, user through steal.
        return (ticks[3] + ticks[4], ticks.Sum());
    }

    private static LocalMemoryValues ReadMemory()
    {
        long total, available;
        if (OperatingSystem.IsWindows())
        {
            // GlobalMemoryStatusEx requires Length to hold the struct size before the call.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            GlobalMemoryStatusEx(ref status);
            (total, available) = ((long)status.TotalPhys, (long)status.AvailPhys);
        }
        else
        {
            // /proc/meminfo gives kB.
            var values = File.ReadLines("/proc/meminfo").Select(line => line.Split(':'))
                .ToDictionary(parts => parts[0], parts => long.Parse(parts[1].Trim().Split(' ')[0]) * 1024);
            (total, available) = (values["MemTotal"], values["MemAvailable"]);
        }

        // Used memory is total minus available, not total minus free.
        return new LocalMemoryValues(total, total - available, available, Percent(total - available, total));
    }

    /// <summary>
    /// A total of zero or less gives 0 instead of dividing. The result has one decimal, so 380 of
    /// 500 gives 76.0.
    /// </summary>
    private static double Percent(long part, long total) => total <= 0 ? 0 : Math.Round(100d * part / total, 1);

    /// <summary>
    /// The field order and types must match the native MEMORYSTATUSEX layout exactly, because the
    /// struct is marshalled field by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
}
