/*
 * Holds a weapon owned by a shooting range, with name, category, caliber and serial number, which
 * all default to empty strings. Its lanes are reached through join rows shared with RangeLane.
 */
using System;
using System.Collections.Generic;

namespace RangeDesk.Data.Entities
{
    public class RangeWeapon
    {
        /// <summary>
        /// A new Guid is assigned at construction, so a new weapon has its key before it is saved;
        /// loading a row overwrites it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Caliber { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// New weapons start active.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public ICollection<RangeLaneAllowedWeapon> AllowedOnLanes { get; set; }
            = new List<RangeLaneAllowedWeapon>();
    }
}
