/*
 * Holds a named role defined within one shooting range. Permissions is a flags value, so several
 * combine by bitwise OR; for example, Weapons_Manage with Reservations_View gives 1 | 4 = 5.
 */
using System;
using System.Collections.Generic;

namespace RangeDesk.Data.Entities
{
    public class ShootingRangeRole
    {
        public int Id { get; set; }

        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public string Name { get; set; } = "";
        public ShootingRangePermission Permissions { get; set; }

        // přiřazení zaměstnancům
        public ICollection<ShootingRangeEmployeeRole> EmployeeRoles { get; set; } = new List<ShootingRangeEmployeeRole>();
    }
}
