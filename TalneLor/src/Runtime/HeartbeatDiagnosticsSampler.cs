/*
 * Runs a diagnostics collector under a time budget and keeps one collection in flight; a call made
 * while it is still running returns null at once.
 */
namespace TalneLor.Runtime;

public sealed class HeartbeatDiagnosticsSampler<T> where T : class
{
    private Task<T>? _pending;

    public async Task<T?> ReadAsync(
        Func<CancellationToken, Task<T>> collect,
        TimeSpan budget,
        CancellationToken stoppingToken)
    {
        if (_pending is { IsCompleted: false })
        {
            // Byte-heavy probes are intentionally single-flight. A wedged
            // native probe must never pile up behind the operator button.
            return null;
        }
        if (_pending?.IsFaulted == true)
        {
            // Reading Exception marks the old fault as observed, so it is not raised as an
            // unobserved task exception.
            _ = _pending.Exception;
        }
        _pending = CollectAsync(collect, budget, stoppingToken);
        try
        {
            // On timeout WaitAsync gives up, but _pending keeps running. With a 2 s budget and a 5
            // s probe, this call returns null after 2 s, and later calls return null until the
            // probe ends.
            return await _pending.WaitAsync(budget, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<T> CollectAsync(
        Func<CancellationToken, Task<T>> collect,
        TimeSpan budget,
        CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(budget);
        return await collect(timeout.Token);
    }
}
