/*
 * Contract for storing a SEFAZ GTIN certificate from its file bytes and password, reading its
 * status, and removing it; saving returns the resulting status.
 */
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ISefazGtinCertificateStore
{
    Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task<SefazGtinCertificateStatus> SaveAsync(string fileName, byte[] certificateBytes, string password, CancellationToken cancellationToken);
    Task RemoveAsync(CancellationToken cancellationToken);
}
