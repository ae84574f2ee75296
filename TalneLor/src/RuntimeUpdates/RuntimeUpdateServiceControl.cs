/*
 * Stops, starts, queries and registers OS services by running sc.exe on Windows and systemctl
 * elsewhere, with every command going through RunAsync. On Windows, stop and start then poll
 * sc.exe query until the wanted state appears or 60 seconds pass. The systemctl paths rely on the
 * command's exit code instead. Most Windows checks read the combined stdout and stderr text rather
 * than exit codes.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TalneLor.RuntimeUpdates;

public sealed class RuntimeUpdateServiceControl(Microsoft.Extensions.Logging.ILogger<RuntimeUpdateServiceControl> logger)
{
    public async Task StopAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            // Stop errors, such as a service that is already stopped, are tolerated here. The wait
            // below still throws TimeoutException if STOPPED never shows, which also happens for a
            // service that does not exist.
            await RunAsync("sc.exe", ["stop", serviceName], allowFailure: true, cancellationToken);
            await WaitForWindowsStateAsync(serviceName, "STOPPED", cancellationToken);
        }
        else
        {
            await RunAsync("systemctl", ["stop", serviceName], allowFailure: false, cancellationToken);
        }
    }

    public async Task StartAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            if (await WindowsServiceIsRunningAsync(serviceName, cancellationToken))
            {
                logger.LogInformation("Servico {ServiceName} ja esta em execucao; inicio tratado como idempotente.", serviceName);
                return;
            }

            // Failure is allowed so the output can be inspected. The already-running code or
            // message counts as success, a FAILED or FALHA marker throws, and anything else goes
            // on to wait for RUNNING.
            var output = await RunAsync("sc.exe", ["start", serviceName], allowFailure: true, cancellationToken);
            if (IsWindowsServiceAlreadyRunningError(output))
            {
                logger.LogInformation("Servico {ServiceName} ja estava em execucao; codigo 1056 tratado como sucesso.", serviceName);
                return;
            }

            if (output.Contains("FAILED", StringComparison.OrdinalIgnoreCase) || output.Contains("FALHA", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"sc.exe start \"{serviceName}\" falhou: {output}");
            }

            await WaitForWindowsStateAsync(serviceName, "RUNNING", cancellationToken);
        }
        else
        {
            await RunAsync("systemctl", ["start", serviceName], allowFailure: false, cancellationToken);
        }
    }

    public async Task<bool> ExistsAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            // 1060 is the "service does not exist" code in sc.exe output, in any system language.
            var output = await RunAsync("sc.exe", ["query", serviceName], allowFailure: true, cancellationToken);
            return !output.Contains("1060", StringComparison.OrdinalIgnoreCase);
        }

        // With --value, systemctl prints only the property, such as "loaded" or "not-found".
        // Failure is allowed so an unknown unit reads as not existing instead of throwing.
        var loadState = await RunAsync("systemctl", ["show", "--property=LoadState", "--value", serviceName], allowFailure: true, cancellationToken);
        return loadState.Trim().Equals("loaded", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> IsRunningAsync(string serviceName, CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            return await WindowsServiceIsRunningAsync(serviceName, cancellationToken);
        }

        // Only ActiveState "active" counts; states such as "activating" or "inactive" return
        // false.
        var activeState = await RunAsync("systemctl", ["show", "--property=ActiveState", "--value", serviceName], allowFailure: true, cancellationToken);
        return activeState.Trim().Equals("active", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registers the service for its executable when it does not exist yet, set to start with the
    /// machine; an existing service is left as it is.
    /// </summary>
    public async Task EnsureInstalledAsync(string serviceName, string executablePath, string product, CancellationToken cancellationToken)
    {
        if (await ExistsAsync(serviceName, cancellationToken))
        {
            return;
        }

        logger.LogInformation("Registrando servico {ServiceName} para {Product} em {ExecutablePath}.", serviceName, product, executablePath);
        if (OperatingSystem.IsWindows())
        {
            // sc.exe takes each "key=" as its own argument followed by its value. The path is
            // quoted so that a path containing spaces stays a single binPath.
            await RunAsync("sc.exe", ["create", serviceName, "binPath=", $"\"{executablePath}\"", "start=", "auto", "DisplayName=", product], allowFailure: false, cancellationToken);
            return;
        }

        // Writes a minimal unit whose working directory is the executable's folder; writing under
        // /etc/systemd/system needs root. daemon-reload makes systemd see the new unit, and enable
        // then starts it at boot through multi-user.target.
        await File.WriteAllTextAsync(
            Path.Combine("/etc/systemd/system", serviceName + ".service"),
            $"[Unit]\nDescription={product}\n\n[Service]\nExecStart={executablePath}\nWorkingDirectory={Path.GetDirectoryName(executablePath)}\n\n[Install]\nWantedBy=multi-user.target\n",
            cancellationToken);
        await RunAsync("systemctl", ["daemon-reload"], allowFailure: false, cancellationToken);
        await RunAsync("systemctl", ["enable", serviceName], allowFailure: false, cancellationToken);
    }

    private async Task WaitForWindowsStateAsync(string serviceName, string expectedState, CancellationToken cancellationToken)
    {
        // Polls every 2 seconds for up to 60 seconds, about 30 queries, matching the state as a
        // substring of sc.exe output. Cancellation ends the wait by throwing.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var output = await RunAsync("sc.exe", ["query", serviceName], allowFailure: true, cancellationToken);
            if (output.Contains(expectedState, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        throw new TimeoutException($"Servico {serviceName} nao chegou ao estado {expectedState}.");
    }

    private async Task<bool> WindowsServiceIsRunningAsync(string serviceName, CancellationToken cancellationToken)
    {
        var output = await RunAsync("sc.exe", ["query", serviceName], allowFailure: true, cancellationToken);
        // This is a plain substring test: output containing RUNNING anywhere returns true, while a
        // missing service's error output returns false.
        return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the program directly without a shell, adding each argument separately so values with
    /// spaces need no manual quoting. Returns stdout and stderr joined by a newline, with blank
    /// ones dropped. A nonzero exit throws unless allowFailure is set, so callers that allow
    /// failure must judge success from the text.
    /// </summary>
    private async Task<string> RunAsync(string fileName, string[] arguments, bool allowFailure, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info) ?? throw new InvalidOperationException($"Nao foi possivel iniciar {fileName}.");
        // Both streams are read at the same time before waiting for exit, so a process that fills
        // one pipe cannot stall while the other goes unread.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);

        var output = await outputTask;
        var error = await errorTask;
        var combined = string.Join(Environment.NewLine, new[] { output, error }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (process.ExitCode != 0 && !allowFailure)
        {
            throw new InvalidOperationException($"{fileName} {string.Join(' ', arguments)} falhou com codigo {process.ExitCode}: {combined}");
        }

        if (!string.IsNullOrWhiteSpace(combined))
        {
            logger.LogDebug("{CommandOutput}", combined);
        }

        return combined;
    }

    private static bool IsWindowsServiceAlreadyRunningError(string message)
    {
        // Matches the 1056 code or the English or Portuguese message, with and without accents,
        // because sc.exe wording follows the system language.
        return message.Contains("1056", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("already running", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ja esta sendo executada", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("ja esta em execucao", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("já está sendo executada", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("já está em execução", StringComparison.OrdinalIgnoreCase);
    }
}
