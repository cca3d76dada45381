/*
 * Holds a license record for a shooting range. It stores a trial, active, grace or expired status,
 * the date it is valid until, an optional trial end date, and UTC creation and update times.
 */
using System;
using RangeDesk.Models;

namespace RangeDesk.Data.Entities
{
    public class RangeLicense
    {
        public int Id { get; set; }

        public Guid RangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public LicenseStatus Status { get; set; }
        public DateTime ValidUntil { get; set; }
        public DateTime? TrialUntil { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
