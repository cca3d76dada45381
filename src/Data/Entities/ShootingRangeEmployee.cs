/*
 * Holds one person's employment at one shooting range. It is keyed by email so the record can
 * exist before an account is linked, and UserId and User stay null until then. Roles come through
 * ShootingRangeEmployeeRole join rows, and the row also tracks invitation sending and an owner
 * flag.
 */
using System;
using System.Collections.Generic;

namespace RangeDesk.Data.Entities
{
    public class ShootingRangeEmployee
    {
        public Guid Id { get; set; }

        // FK na střelnici
        public Guid ShootingRangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        // E-mail pokrývá i nepřiřazené uživatele
        public string Email { get; set; } = null!;

        public string? UserId { get; set; } 
        public Models.ApplicationUser? User { get; set; } 

        // Role přiřazené v této konkrétní střelnici
        public ICollection<ShootingRangeEmployeeRole> EmployeeRoles { get; set; }
            = new List<ShootingRangeEmployeeRole>();

        public bool InvitationSent { get; set; }

        public DateTime CreatedAtUtc { get; set; }

        public bool IsOwner { get; set; }
    }
}
