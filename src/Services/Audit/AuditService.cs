using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Audit
{
    /// <summary>
    /// Writes each event as one AuditLog row, with the event type stored by its member name, and
    /// saves it at once.
    /// </summary>
    public class AuditService : IAuditService
    {
        private readonly ApplicationDbContext _db;

        public AuditService(ApplicationDbContext db)
        {
            _db = db;
        }

        public async Task LogAsync(AuditEvent auditEvent)
        {
            _db.AuditLogs.Add(new AuditLog
            {
                OccurredAt = auditEvent.OccurredAt,
                EventType = auditEvent.EventType.ToString(),
                UserId = auditEvent.UserId,
                IpAddress = auditEvent.IpAddress,
                Message = auditEvent.Message,
                DataJson = auditEvent.DataJson
            });
            await _db.SaveChangesAsync();
        }
    }
}
