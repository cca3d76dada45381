/*
 * Shows the list of ranges the signed-in user can open, as the range service returns it for the
 * user id from the sign-in cookie. Every view writes an audit event with the count and the ids of
 * the listed ranges.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Interfaces;
using System.Security.Claims;
using System.Text.Json;

namespace RangeDesk.Pages.Ranges
{
    /// <summary>
    /// The ranges the signed-in user may pick: every approved range for an administrator, otherwise
    /// the approved ranges where the user is an employee.
    /// </summary>
    [Authorize]
    public class AccessableModel : PageModel
    {
        private readonly IShootingRangeService _rangeService;
        private readonly IAuditService _auditService;

        public List<ShootingRange> ShootingRanges { get; set; } = new();

        public AccessableModel(IShootingRangeService rangeService, IAuditService auditService)
        {
            _rangeService = rangeService;
            _auditService = auditService;
        }

        public async Task OnGetAsync()
        {
            // Authorize guarantees a signed-in user, whose NameIdentifier claim carries the
            // Identity user id.
            var userId = User.FindFirstValue(ClaimTypes.NameIdentifier)!;
            ShootingRanges = await _rangeService.GetAllAccessibleForUser(userId);

            // Logged on every page load. With no accessible ranges it records Count 0 and an empty
            // id list.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.ShootingRangeAccessableShown,
                UserId = userId,
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                Message = $"Uživatel {userId} zobrazil seznam svých střelnic.",
                DataJson = JsonSerializer.Serialize(new
                {
                    Count = ShootingRanges.Count,
                    RangeIds = ShootingRanges.Select(r => r.Id).ToList()
                })
            });
        }
    }
}
