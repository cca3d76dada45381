/*
 * Decides whether the signed-in user may use a permission in the range currently selected through
 * RangeContextService. HasAsync runs its checks in a fixed order. A user in the system admin role
 * passes at once. Otherwise the session range must exist and have an active subscription, unless
 * the permission is Subscription_Manage, and its plan must allow the permission. Finally the user
 * must be an employee of that range, and either its owner or holding the permission through the
 * combined flags of their roles. A missing context, user, range or employee gives false.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;

namespace RangeDesk.Services.Security
{
    public class RangePermissionService : IRangePermissionService
    {
        private readonly ApplicationDbContext _db;
        private readonly RangeContextService _rangeContext;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IHttpContextAccessor _http;

        public RangePermissionService(
            ApplicationDbContext db,
            RangeContextService rangeContext,
            UserManager<ApplicationUser> userManager,
            IHttpContextAccessor httpContextAccessor)
        {
            _db = db;
            _rangeContext = rangeContext;
            _userManager = userManager;
            _http = httpContextAccessor;
        }

        public async Task<bool> HasAsync(ShootingRangePermission permission)
        {
            var httpContext = _http.HttpContext;
            if (httpContext == null)
                return false;

            var user = await _userManager.GetUserAsync(httpContext.User);
            if (user == null)
                return false;

            // 🔥 SYSTÉMOVÝ ADMIN MÁ VŽDY vše
            bool isAdmin = await _userManager.IsInRoleAsync(user, RoleNames.Admin);
            if (isAdmin)
                return true;

            // A Guid.Empty stored in the session counts as no range selected.
            var rangeId = _rangeContext.GetCurrentRangeId();
            if (rangeId == null || rangeId == Guid.Empty)
                return false;

            // 🔹 Načti střelnici
            var range = await _db.ShootingRange
                .AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == rangeId.Value);

            // The range row is read without change tracking because it is only inspected here.
            if (range == null)
                return false;

            // 🔥 Pokud střelnice nemá aktivní předplatné → blokujeme vše kromě správy předplatného
            if (!range.HasActiveSubscription
                && permission != ShootingRangePermission.Subscription_Manage)
            {
                return false;
            }

            // 🔥 Kontrola, jestli plán umožňuje požadované oprávnění
            if (!PlanAllowsPermission(range.SubscriptionPlan, permission))
            {
                // Subscription_Manage passes every branch of PlanAllowsPermission. So, for an
                // existing range, that permission always reaches the employee check, even without
                // an active subscription.
                return false;
            }

            // 🔹 Načti zaměstnance + role
            var employee = await _db.ShootingRangeEmployee
                .Include(e => e.EmployeeRoles)
                .ThenInclude(er => er.RangeRole)
                .FirstOrDefaultAsync(e =>
                    e.ShootingRangeId == rangeId.Value &&
                    e.UserId == user.Id);

            // A user with no employee record in this range is refused, whatever the plan allows.
            if (employee == null)
                return false;

            // 👑 OWNER má vše
            if (employee.IsOwner)
                return true;

            // 🔹 Skládání oprávnění ze všech rolí
            var effectivePermissions = ShootingRangePermission.None;

            // Role flags are ORed together. For example, one role with Weapons_Manage and another
            // with Lane_Manage give the employee both.
            foreach (var er in employee.EmployeeRoles)
            {
                effectivePermissions |= er.RangeRole.Permissions;
            }

            // HasFlag needs every bit of the requested value to be set, so a combined permission
            // needs all its parts. A request for None returns true.
            return effectivePermissions.HasFlag(permission);
        }

        /// <summary>
        /// Určuje, jestli daný reálný plán umožňuje dané oprávnění.
        /// Hierarchie: BASIC &lt; PRO &lt; CUSTOM
        /// </summary>
        private bool PlanAllowsPermission(
            SubscriptionPlan plan,
            ShootingRangePermission permission)
        {
            // PRO a CUSTOM = vše povoleno
            if (plan == SubscriptionPlan.Pro ||
                plan == SubscriptionPlan.Custom)
            {
                return true;
            }

            // BASIC = omezení
            if (plan == SubscriptionPlan.Basic)
            {
                // The switch matches exact enum values. A permission value that combines several
                // flags therefore falls to default and is refused, even when each of its parts is
                // listed. Plans other than Pro, Custom and Basic skip this branch and allow only
                // Subscription_Manage.
                switch (permission)
                {
                    case ShootingRangePermission.Weapons_Manage:
                    case ShootingRangePermission.Employees_Manage:
                    case ShootingRangePermission.Visits_Record:
                    case ShootingRangePermission.Lane_Manage:
                    case ShootingRangePermission.Subscription_Manage:
                        return true;

                    default:
                        return false;
                }
            }

            // NONE → jen správa předplatného
            return permission == ShootingRangePermission.Subscription_Manage;
        }
    }
}
