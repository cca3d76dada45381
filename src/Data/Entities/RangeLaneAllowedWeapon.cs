/*
 * Join row linking a lane to a range weapon allowed on it, keyed by both ids.
 */
using System;

namespace RangeDesk.Data.Entities
{
    public class RangeLaneAllowedWeapon
    {
        public Guid RangeLaneId { get; set; }
        public RangeLane RangeLane { get; set; } = null!;

        public Guid RangeWeaponId { get; set; }
        public RangeWeapon RangeWeapon { get; set; } = null!;
    }
}
