/*
 * Identity user with an optional full name, set during registration.
 */
using Microsoft.AspNetCore.Identity;

namespace RangeDesk.Models
{
    public class ApplicationUser : IdentityUser
    {
        public string? FullName { get; set; }
    }
}
