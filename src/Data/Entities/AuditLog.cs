/*
 * Holds one audit record: a timestamp with offset and an event type string that defaults to empty
 * rather than null. The user id, IP address, message and JSON payload are optional.
 */
using System;

namespace RangeDesk.Data.Entities
{
    public class AuditLog
    {
        public long Id { get; set; }
        public DateTimeOffset OccurredAt { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string? UserId { get; set; }
        public string? IpAddress { get; set; }
        public string? Message { get; set; }
        public string? DataJson { get; set; }
    }
}
