using System;

namespace RangeDesk.Data.Entities
{
    /// <summary>
    /// Grants one range role to one employee. An employee can have several such rows.
    /// </summary>
    public class ShootingRangeEmployeeRole
    {
        public int Id { get; set; }

        // FK na lokální profil zaměstnance v rámci jedné střelnice
        public Guid ShootingRangeEmployeeId { get; set; }
        public ShootingRangeEmployee Employee { get; set; } = null!;

        // FK na definici role střelnice
        public int RangeRoleId { get; set; }
        public ShootingRangeRole RangeRole { get; set; } = null!;
    }
}
