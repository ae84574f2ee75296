/*
 * Immutable record for a pending two-factor challenge: its id, the masked email, its timing
 * limits, the attempts left and a message.
 */
namespace Core.Domain.One;

public sealed record OneTwoFactorChallenge
{
    public string ChallengeId { get; init; } = string.Empty;
    public string MaskedEmail { get; init; } = string.Empty;
    /// <summary>
    /// Both timestamps are nullable, so null means that time was not supplied.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? ResendAvailableAt { get; init; }
    public int RemainingAttempts { get; init; }
    public string Message { get; init; } = string.Empty;
}
