using System.Threading.Tasks;

namespace RangeDesk.Services.Audit
{
    /// <summary>
    /// Single entry point for writing audit events.
    /// </summary>
    public interface IAuditService
    {
        /// <summary>
        /// Zapíše audit zprávu.
        /// </summary>
        /// <param name="auditEvent">Data o dané akci.</param>
        Task LogAsync(AuditEvent auditEvent);
    }
}
