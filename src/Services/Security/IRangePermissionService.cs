/*
 * Answers whether a permission flag is held; no user or range is passed in.
 */
using System.Threading.Tasks;
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Security
{
    public interface IRangePermissionService
    {
        Task<bool> HasAsync(ShootingRangePermission permission);
    }
}
