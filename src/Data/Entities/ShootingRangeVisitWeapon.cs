using System;

namespace RangeDesk.Data.Entities
{
    /// <summary>
    /// One weapon used during a visit. IsRangeWeapon decides which fields apply: RangeWeaponId for
    /// range weapons, the Personal* fields for personal ones.
    /// </summary>
    public class ShootingRangeVisitWeapon
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Malfunction fields are kept per weapon, apart from ShootingRangeVisitIssue records.
        /// </summary>
        public Guid VisitId { get; set; }
        public ShootingRangeVisit Visit { get; set; } = null!;

        /// True = weapon belongs to the range. False = personal weapon.
        public bool IsRangeWeapon { get; set; }

        /// Set when IsRangeWeapon = true.
        public Guid? RangeWeaponId { get; set; }
        /// <summary>
        /// Null for personal weapons.
        /// </summary>
        public RangeWeapon? RangeWeapon { get; set; }

        /// Description of personal weapon (IsRangeWeapon = false).
        public string? PersonalDescription { get; set; }

        /// Caliber of personal weapon (IsRangeWeapon = false, e.g. "9x19mm").
        public string? PersonalCaliber { get; set; }

        /// Serial number of personal weapon (IsRangeWeapon = false, optional).
        public string? PersonalSerialNumber { get; set; }

        /// Whether a malfunction was recorded for this specific weapon.
        public bool MalfunctionOccurred { get; set; }

        /// Description of malfunction for this specific weapon.
        public string? MalfunctionDescription { get; set; }
    }
}
