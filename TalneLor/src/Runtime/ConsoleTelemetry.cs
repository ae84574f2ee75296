/*
 * Writes a monitor view of the engine to standard output. It prints a startup banner, then one
 * timestamped line for each sync cycle, and single status lines for waiting, progress and errors.
 * The class keeps no state, so each call reads the clock itself. In the banner, the remote engine
 * URL stored in the activation state takes precedence over the configured one.
 */
using TalneLor.Contracts;
using TalneLor.Sync;

namespace TalneLor.Runtime;

public sealed class ConsoleTelemetry
{
    public void PrintStartup(EngineActivationState activation, EngineOptions options, IReadOnlyList<string> activeBranchCnpjs)
    {
        Console.WriteLine();
        Console.WriteLine("GarrobexEngine V2 - monitor");
        Console.WriteLine("Status: conectado");
        Console.WriteLine("Loja/cliente One: " + (activation.StoreId?.ToString() ?? "nao informado"));
        Console.WriteLine("CNPJ ativado: " + (activation.TenantCnpj ?? "nao informado"));
        Console.WriteLine("CNPJs ativos no Gestores: " + FormatCnpjs(activeBranchCnpjs));
        Console.WriteLine($"Gestores: {options.Gestores.Host}:{options.Gestores.Port}/{options.Gestores.Database}");
        Console.WriteLine("RemoteEngine: " + ResolveRemoteUrl(options, activation));
        Console.WriteLine($"Sincronizacao: ciclo {options.SyncIntervalMinutes} min, carga geral sob comando, precos {options.SyncPricesIntervalMinutes} min");
        Console.WriteLine("Console em modo monitor: detalhes aparecem somente em avisos/erros.");
        Console.WriteLine();
    }

    public void PrintCycle(SyncCycleSummary summary, int intervalMinutes)
    {
        var now = DateTime.Now;
        // The shown next-cycle time uses at least one minute, so a zero or negative interval still
        // shows a future time; for example, an interval of 0 at 10:00:00 prints 10:01:00.
        var next = now.AddMinutes(Math.Max(1, intervalMinutes));
        // The result depends only on the failure count, so a cycle with zero records and zero
        // failures still prints OK.
        var result = summary.FailedModules == 0 ? "OK" : "ERRO";
        Console.WriteLine($"{now:dd/MM/yyyy HH:mm:ss} | {result} | modulos ok: {summary.SuccessfulModules} | falhas: {summary.FailedModules} | registros: {summary.Records} | proximo ciclo: {next:HH:mm:ss}");
        // The detail line appears only when the error text is not blank.
        if (!string.IsNullOrWhiteSpace(summary.Error))
        {
            Console.WriteLine("  detalhe: " + summary.Error);
        }
    }

    public void PrintWaitingRemoteEngine(string message)
    {
        Console.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} | AGUARDANDO | {message}");
    }

    public void PrintProgress(string message)
    {
        Console.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} | INFO | {message}");
    }

    public void PrintError(string message)
    {
        Console.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss} | ERRO | {message}");
    }

    private static string ResolveRemoteUrl(EngineOptions options, EngineActivationState activation)
    {
        // If RemoteEngine is null or its Url is blank, this falls through to the configured URL.
        // The check also justifies the null-forgiving operators below.
        if (!string.IsNullOrWhiteSpace(activation.RemoteEngine?.Url))
        {
            return activation.RemoteEngine!.Url!;
        }

        if (!string.IsNullOrWhiteSpace(options.RemoteEngine.Url))
        {
            return options.RemoteEngine.Url;
        }

        return "nao configurado";
    }

    private static string FormatCnpjs(IReadOnlyList<string> cnpjs)
    {
        // An empty list prints a placeholder so the banner line never ends blank.
        return cnpjs.Count == 0 ? "nenhum encontrado" : string.Join(", ", cnpjs);
    }
}
