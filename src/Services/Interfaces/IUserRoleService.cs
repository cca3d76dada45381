/*
 * Adds, removes or replaces a user's global roles by name. Each call may also take the id of the
 * user making the change and an IP address, both defaulting to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RangeDesk.Models;

namespace RangeDesk.Services.Interfaces
{
    public interface IUserRoleService
    {
        Task AddGlobalRoleAsync(ApplicationUser user, string roleName,
            string changedByUserId = null, string ip = null);

        Task RemoveGlobalRoleAsync(ApplicationUser user, string roleName,
            string changedByUserId = null, string ip = null);

        Task SetGlobalRolesAsync(ApplicationUser user, IEnumerable<string> newRoles,
            string changedByUserId = null, string ip = null);
    }
}
