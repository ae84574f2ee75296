using System.Net.Http.Json;

namespace VallaNix;

/// <summary>
/// Logs each update step and posts it to TelemetryUrl when one is set. It never throws: a throw
/// after a successful start would send the installer into its rollback.
/// </summary>
public sealed class UpdateTelemetryClient(HttpClient httpClient, UpdaterOptions options, ILogger<UpdateTelemetryClient> logger)
{
    public async Task SendAsync(
        string eventType,
        string status,
        string phase,
        string? serviceName,
        string? product,
        string? version,
        string message,
        Exception? exception,
        CancellationToken cancellationToken)
    {
        var level = status switch
        {
            "error" => LogLevel.Error,
            "warning" => LogLevel.Warning,
            _ => LogLevel.Information
        };
        logger.Log(level, exception, "{EventType} ({Phase}): {Message}", eventType, phase, message);
        if (string.IsNullOrWhiteSpace(options.TelemetryUrl))
        {
            return;
        }

        try
        {
            using var response = await httpClient.PostAsJsonAsync(options.TelemetryUrl, new
            {
                eventType,
                status,
                phase,
                serviceName,
                product,
                version,
                message,
                error = exception?.ToString(),
                machineName = Environment.MachineName,
                occurredAt = DateTimeOffset.UtcNow
            }, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Telemetria de atualizacao {EventType} nao enviada.", eventType);
        }
    }
}
