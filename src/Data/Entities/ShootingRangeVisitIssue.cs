using System;

namespace RangeDesk.Data.Entities
{
    /// <summary>
    /// One incident recorded for a visit. A visit can hold several of these.
    /// </summary>
    public class ShootingRangeVisitIssue
    {
        public Guid Id { get; set; }

        public Guid VisitId { get; set; }
        public ShootingRangeVisit Visit { get; set; } = null!;

        /// <summary>
        /// Other is 99, not 4, so the stored values are not consecutive.
        /// </summary>
        public VisitIssueType Type { get; set; }

        /// Supplementary description of the issue (optional)
        public string? Description { get; set; }

        public DateTime CreatedAtUtc { get; set; }

        // Volitelně: technická závada konkrétní zbraně střelnice
        public Guid? RangeWeaponId { get; set; }
        /// <summary>
        /// Null when the issue does not concern a range weapon.
        /// </summary>
        public RangeWeapon? RangeWeapon { get; set; }

        // Volitelně: kdo záznam vytvořil (instruktor/zaměstnanec)
        public Guid? LoggedByEmployeeId { get; set; }
        /// <summary>
        /// Null when no employee is recorded as the author.
        /// </summary>
        public ShootingRangeEmployee? LoggedByEmployee { get; set; }
    }
}
