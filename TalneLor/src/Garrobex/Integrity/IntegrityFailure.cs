using System;

namespace Garrobex.Integrity
{
    /// <summary>
    /// Represents a failure event in the integrity lease system.
    /// </summary>
    public sealed record IntegrityFailure(
        string TenantCNPJ,
        int CodFilial,
        DateOnly Day,
        Guid Lease);
}
