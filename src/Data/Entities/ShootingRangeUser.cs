/*
 * Join row linking an application user to a shooting range. It records the user's role there,
 * Owner or Manager, and the UTC time the role was assigned.
 */
using System;
using RangeDesk.Models;

namespace RangeDesk.Data.Entities
{
    public class ShootingRangeUser
    {
        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public string UserId { get; set; } = null!;
        public ApplicationUser User { get; set; } = null!;

        public ShootingRangeUserRoles Role { get; set; }
        public DateTime AssignedAtUtc { get; set; }
    }
}
