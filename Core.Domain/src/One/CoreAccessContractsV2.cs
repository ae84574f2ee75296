/*
 * Immutable capability flags, all false unless set, and an exception that carries a status code,
 * operation name, raw technical response and retry hint for integration failures.
 */
namespace Core.Domain.One;

public sealed record CoreAccessCapabilities
{
    public bool CanReadSettings { get; init; }
    public bool CanWriteSettings { get; init; }
    public bool CanAccessStaffArea { get; init; }
    public bool CanPreviewImports { get; init; }
    public bool CanCommitImports { get; init; }
    public bool CanUseMigrationCatalog { get; init; }
    public bool CanExecuteConnectors { get; init; }
    public bool CanSubmitRemoteEngineJobs { get; init; }
    public bool CanApplyFiscalReview { get; init; }
    public bool CanLookupFiscalReview { get; init; }
}

/// <summary>
/// Deriving from InvalidOperationException means existing catch blocks for that type also catch
/// these failures.
/// </summary>
public sealed class OneIntegrationException : InvalidOperationException
{
    public OneIntegrationException(
        int statusCode,
        string operation,
        string message,
        string technicalResponse = "",
        bool retryRecommended = true,
        Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Operation = operation;
        TechnicalResponse = technicalResponse;
        // Defaults to true, so a failure counts as retryable unless the thrower passes false.
        RetryRecommended = retryRecommended;
    }

    public int StatusCode { get; }

    public string Operation { get; }

    public string TechnicalResponse { get; }

    public bool RetryRecommended { get; }
}
