/*
 * Plain data record for one audit entry: event type, optional user, IP, message and JSON payload,
 * stamped with UTC creation time.
 */
using System;



namespace RangeDesk.Services.Audit

{

    public class AuditEvent

    {

        public AuditEventType EventType { get; set; }



        public string? UserId { get; set; }

        public string? IpAddress { get; set; }



        public string? Message { get; set; }



        public string? DataJson { get; set; }



        public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;

    }

}
