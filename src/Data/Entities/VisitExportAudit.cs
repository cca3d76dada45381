/*
 * Records one export of a range's visit log. It stores who exported it and when in UTC, the
 * optional date bounds and search text used, the record count, an optional page count and a
 * required verification code.
 */
using System;
using RangeDesk.Models;

namespace RangeDesk.Data.Entities
{
    public class VisitExportAudit
    {
        public Guid Id { get; set; }

        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        /// Id of the user who exported.
        public string? ExportedByUserId { get; set; }
        public ApplicationUser? ExportedByUser { get; set; }

        public DateTime ExportedAtUtc { get; set; }

        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string? Search { get; set; }
        public int RecordCount { get; set; }

        public string VerificationCode { get; set; } = null!;

        public int? PageCount { get; set; }
    }
}
