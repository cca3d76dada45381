using System;
using System.Collections.Generic;

namespace RangeDesk.Data.Entities
{
    /// <summary>
    /// One check-in at a range. EndAtUtc null marks a visit still in progress, and both timestamps
    /// are UTC. IdentityDocumentType defaults to Unknown (0).
    /// </summary>
    public class ShootingRangeVisit
    {
        public Guid Id { get; set; }

        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        /// FK to the lane. Null = visit had no specific lane.
        public Guid? RangeLaneId { get; set; }
        /// Navigation to the lane, null if RangeLaneId is null.
        public RangeLane? RangeLane { get; set; }

        /// Name of the visitor as entered at check-in.
        public string? VisitorFullName { get; set; }

        /// Visitor's identity document type (stored as integer).
        public VisitIdentityDocumentType IdentityDocumentType { get; set; }

        /// Visitor's identity document number.
        public string? IdentityDocumentNumber { get; set; }

        /// UTC timestamp when the visit was started.
        public DateTime StartAtUtc { get; set; }

        /// UTC timestamp when the visit ended. Null if still active.
        public DateTime? EndAtUtc { get; set; }

        // Volitelně: kdo visit založil (instruktor / zaměstnanec)
        public Guid? CreatedByEmployeeId { get; set; }
        /// <summary>
        /// CreatedByEmployee and InstructorEmployee both point to ShootingRangeEmployee. They can
        /// be the same person, or either can be null.
        /// </summary>
        public ShootingRangeEmployee? CreatedByEmployee { get; set; }

        // Volitelně: instruktor (pokud je návštěva vedená instruktorem)
        public Guid? InstructorEmployeeId { get; set; }
        public ShootingRangeEmployee? InstructorEmployee { get; set; }

        public string? Notes { get; set; }

        /// <summary>
        /// Weapons and incidents belong to this visit through their VisitId.
        /// </summary>
        public ICollection<ShootingRangeVisitWeapon> Weapons { get; set; } = new List<ShootingRangeVisitWeapon>();
        public ICollection<ShootingRangeVisitIssue> Issues { get; set; } = new List<ShootingRangeVisitIssue>();
    }
}
