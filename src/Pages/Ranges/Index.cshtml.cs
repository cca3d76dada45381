/*
 * Serves an administrators-only list of shooting ranges. OnGet loads every range through the range
 * service into ShootingRanges for the page, then records an audit event with the viewer, their IP
 * address and the ids that were listed.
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
    /// Only users in this exact role string reach OnGet.
    /// </summary>
    [Authorize(Roles = "Administrátor")]
    public class IndexModel : PageModel
    {
        private readonly IShootingRangeService _rangeService;
        private readonly IAuditService _auditService;

        public List<ShootingRange> ShootingRanges { get; set; } = new();

        public IndexModel(IShootingRangeService rangeService, IAuditService auditService)
        {
            _rangeService = rangeService;
            _auditService = auditService;
        }

        public async Task OnGet()
        {
            // This must run before the audit call, because Count and RangeIds are read from this
            // list. With no ranges they become 0 and an empty array.
            ShootingRanges = await _rangeService.GetAllAsync();

            // Either value can be null, for example when there is no NameIdentifier claim or no
            // remote address; the event is still logged with that null.
            var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();

            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.ShootingRangeAdminListViewed,
                UserId = userId,
                IpAddress = ipAddress,
                Message = $"Admin {userId} zobrazil seznam vĹˇech stĹ™elnic.",
                DataJson = JsonSerializer.Serialize(new
                {
                    Count = ShootingRanges.Count,
                    RangeIds = ShootingRanges.Select(r => r.Id).ToList()
                })
            });
        }
    }
}
