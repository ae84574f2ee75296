/*
 * Status of an A1 certificate: file, subject, document and expiry, with Message defaulting to a
 * not-configured notice.
 */
namespace Core.Domain.Settings;

public sealed record SefazGtinCertificateStatus
{
    public bool Configured { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public DateTimeOffset? ValidUntil { get; init; }
    public string Message { get; init; } = "Certificado A1 não configurado.";
}
