/*
 * Backs a Razor page that lists, creates, edits and deletes the shooting lanes of one range, and
 * records each outcome with the audit service. Every handler first requires the Lane_Manage
 * permission and a target range equal to the range from the current range context; otherwise it
 * logs a denied event and returns Forbid. GET resolves the range id, falling back to the context,
 * and LoadData fills Range, Lanes and WeaponOptions, prefilling Input when laneId matches a loaded
 * lane. Save validates, caps new lanes on Basic plans, copies Input onto a new or tracked lane,
 * replaces its allowed weapons and saves; delete removes one lane of the range. Both posts
 * redirect back to the GET page for the same range.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Security;
using System.Security.Claims;
using System.Text.Json;

namespace RangeDesk.Pages.Ranges
{
    public class LanesModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly RangeDesk.Services.Security.RangeContextService _rangeContextService;
        private readonly IRangePermissionService _rangePermission;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Page output only, not bound from the request; refilled on GET and again when a save
        /// fails validation, because the page is re-rendered from them.
        /// </summary>
        public List<RangeLane> Lanes { get; set; } = new();
        public List<SelectListItem> WeaponOptions { get; set; } = new();

        /// <summary>
        /// Bound only on POST, since BindProperty has no SupportsGet; on GET it is filled by
        /// LoadData instead. Input.RangeId carries the target range for save and is the value
        /// compared with the current range context.
        /// </summary>
        [BindProperty]
        public Lane Input { get; set; } = new();

        public LanesModel(
            ApplicationDbContext db,
            RangeContextService rangeContext,
            IRangePermissionService rangePermission,
            IAuditService auditService)
        {
            _db = db;
            _rangeContextService = rangeContext;
            _rangePermission = rangePermission;
            _auditService = auditService;
        }

        /// <summary>
        /// Assigned by LoadData on GET and by the save handler; the delete handler never sets it.
        /// </summary>
        public ShootingRange Range { get; set; } = null!;

        public async Task<IActionResult> OnGetAsync(Guid? id, Guid? laneId)
        {
            var currentRangeId = _rangeContextService.GetCurrentRangeId();
            // A null or empty id passes and means "use the current range"; any other id must equal
            // the context range. Example: context range A, id B gives a denial even when the user
            // holds Lane_Manage.
            var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Lane_Manage)
                && (id == null || id == Guid.Empty || id == currentRangeId);
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (!hasPermission)
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLanesAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} se pokusil přistoupit ke stránce střeleckých stavů střelnice {id ?? Guid.Empty}, ke které nemá oprávnění Lane_Manage.",
                    DataJson = JsonSerializer.Serialize(new { id, userId })
                });
                return Forbid();
            }

            // Fallback to the context range; if the context has none either, the next check
            // redirects to the Accessable page instead of loading.
            if (id == null || id == Guid.Empty)
            {
                id = _rangeContextService.GetCurrentRangeId();
            }

            if (id == null || id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            // LoadData throws InvalidOperationException when no range row has this id, so that
            // case does not turn into NotFound here.
            await LoadData(id.Value, laneId);

            // Logged only after a successful load; count is the number of lanes loaded for the
            // range.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.RangeLanesPageViewed,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} zobrazil stránku střeleckých stavů pro střelnici {id}.",
                DataJson = JsonSerializer.Serialize(new { rangeId = id, count = Lanes.Count })
            });

            return Page();
        }

        public async Task<IActionResult> OnPostSaveAsync()
        {
            var currentRangeId = _rangeContextService.GetCurrentRangeId();
            // Comparing a Guid with a nullable Guid is false when the context returns null, so
            // without a current range the save is forbidden.
            var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Lane_Manage)
                && Input.RangeId == currentRangeId;
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (!hasPermission)
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLanesAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} se pokusil uložit střelecký stav na střelnici {Input.RangeId}, ke které nemá oprávnění Lane_Manage.",
                    DataJson = JsonSerializer.Serialize(new { rangeId = Input.RangeId, userId, input = Input })
                });
                return Forbid();
            }

            var rangeId = Input.RangeId;
            // Reached only when the context range itself is Guid.Empty, since the check above
            // already required Input.RangeId to match it.
            if (rangeId == Guid.Empty)
            {
                return NotFound();
            }

            // Lanes are included so the Basic plan count below reflects the lanes already stored
            // for this range.
            var range = await _db.ShootingRange
                .Include(r => r.Lanes)
                .FirstOrDefaultAsync(r => r.Id == rangeId);

            Range = range!;

            if (Range == null)
            {
                return NotFound();
            }

            // Tariff limit – Basic může mít max 3 střelecké stavy na střelnici
            if (Input.Id == Guid.Empty &&
                Range.SubscriptionPlan == SubscriptionPlan.Basic &&
                Range.Lanes.Count >= 3)
            {
                // The cap applies only to creates, where Input.Id is empty, so editing a lane
                // stays possible on a full Basic range. Example: a Basic range with 3 lanes and a
                // new lane posted adds a model-level error under the empty key, which makes
                // ModelState invalid and sends the request down the re-render branch.
                ModelState.AddModelError(string.Empty,
                    "Pro tarif Basic je povoleno maximálně 3 střelecké stavy.");

                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLaneBasicLimitHit,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} se pokusil vytvořit další střelecký stav na střelnici {rangeId}, ale narazil na limit tarifu Basic.",
                    DataJson = JsonSerializer.Serialize(new { rangeId, currentCount = Range.Lanes.Count })
                });
            }

            // Re-renders the same page, so WeaponOptions and Lanes must be rebuilt here because
            // POST does not run LoadData; Input keeps the posted values.
            if (!ModelState.IsValid)
            {
                await LoadWeaponOptions(rangeId);

                Lanes = await _db.RangeLanes
                    .Include(l => l.AllowedWeapons)
                    .ThenInclude(aw => aw.RangeWeapon)
                    .Where(l => l.ShootingRangeId == rangeId)
                    .OrderBy(l => l.Name)
                    .ToListAsync();

                // Flattens the errors into key to messages for the audit JSON; the Basic limit
                // error appears under the empty key.
                var errors = ModelState
                    .Where(ms => ms.Value.Errors.Any())
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value.Errors.Select(e => e.ErrorMessage).ToArray());

                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLaneSaveValidationFailed,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} zadal nevalidní údaje při ukládání střeleckého stavu na střelnici {rangeId}.",
                    DataJson = JsonSerializer.Serialize(new { rangeId, input = Input, errors })
                });
                return Page();
            }

            // An empty Input.Id means create; any other id is looked up as an existing lane of
            // this range.
            var isNew = Input.Id == Guid.Empty;
            object? original = null;
            RangeLane lane;

            if (isNew)
            {
                // The id is generated here so the allowed-weapon rows added below can reference
                // lane.Id before SaveChanges.
                lane = new RangeLane
                {
                    Id = Guid.NewGuid(),
                    ShootingRangeId = rangeId
                };

                _db.RangeLanes.Add(lane);
            }
            else
            {
                // Filtering on both lane id and range id makes a lane id from another range return
                // NotFound. AllowedWeapons is included so the Clear below acts on the lane's
                // existing rows.
                lane = await _db.RangeLanes
                    .Include(l => l.AllowedWeapons)
                    .FirstOrDefaultAsync(l => l.Id == Input.Id && l.ShootingRangeId == rangeId);

                if (lane == null)
                {
                    return NotFound();
                }

                // Snapshot taken before Input is copied onto the lane; weapon ids are materialized
                // into a list now because the collection is cleared below.
                original = new
                {
                    lane.Id,
                    lane.Name,
                    lane.LengthMeters,
                    lane.Direction,
                    lane.IsCovered,
                    lane.TimeRestriction,
                    lane.HasSeasonRestriction,
                    lane.SeasonStartMonth,
                    lane.SeasonEndMonth,
                    AllowedWeapons = lane.AllowedWeapons?.Select(aw => aw.RangeWeaponId).ToList() ?? new List<Guid>()
                };
            }

            lane.Name = Input.Name;
            lane.LengthMeters = Input.LengthMeters;
            lane.Direction = Input.Direction;
            lane.IsCovered = Input.IsCovered;
            lane.TimeRestriction = Input.TimeRestriction;
            lane.HasSeasonRestriction = Input.HasSeasonRestriction;
            // Season months are stored only when HasSeasonRestriction is true. Example:
            // HasSeasonRestriction false with a posted start month of 4 stores null.
            lane.SeasonStartMonth = Input.HasSeasonRestriction ? Input.SeasonStartMonth : null;
            lane.SeasonEndMonth = Input.HasSeasonRestriction ? Input.SeasonEndMonth : null;

            // Ensure navigation collection is initialized to prevent null errors
            if (lane.AllowedWeapons == null)
            {
                lane.AllowedWeapons = new List<RangeLaneAllowedWeapon>();
            }
            // Clear existing allowed weapons
            lane.AllowedWeapons.Clear();

            // Add new allowed weapons if selected
            if (Input.AllowedWeaponIds != null && Input.AllowedWeaponIds.Any())
            {
                // Distinct drops repeated weapon ids so no duplicate rows are added. Example:
                // posted ids a, a, b give two rows. A null or empty list leaves the lane with no
                // allowed weapons after the Clear above.
                foreach (var weaponId in Input.AllowedWeaponIds.Distinct())
                {
                    lane.AllowedWeapons.Add(new RangeLaneAllowedWeapon
                    {
                        RangeLaneId = lane.Id,
                        RangeWeaponId = weaponId
                    });
                }
            }

            // One SaveChanges persists the lane, the weapon row changes and, for creates, the
            // insert; the audit below runs only after it succeeds.
            await _db.SaveChangesAsync();

            // TempData survives the redirect below, so the message shows on the next GET.
            TempData["StatusMessage"] = "Střelecký stav byl uložen.";

            if (isNew)
            {
                // Records the values as stored, after the season months were normalized and
                // duplicate weapon ids removed.
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLaneCreated,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} vytvořil nový střelecký stav {lane.Name} (ID {lane.Id}) na střelnici {rangeId}.",
                    DataJson = JsonSerializer.Serialize(new
                    {
                        rangeId,
                        laneId = lane.Id,
                        created = new
                        {
                            lane.Name,
                            lane.LengthMeters,
                            lane.Direction,
                            lane.IsCovered,
                            lane.TimeRestriction,
                            lane.HasSeasonRestriction,
                            lane.SeasonStartMonth,
                            lane.SeasonEndMonth,
                            AllowedWeaponIds = lane.AllowedWeapons.Select(aw => aw.RangeWeaponId).ToList()
                        }
                    })
                });
            }
            else
            {
                // Pairs the snapshot taken before the edit with the values as stored after it.
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLaneUpdated,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} upravil střelecký stav {lane.Name} (ID {lane.Id}) na střelnici {rangeId}.",
                    DataJson = JsonSerializer.Serialize(new
                    {
                        rangeId,
                        laneId = lane.Id,
                        original,
                        updated = new
                        {
                            lane.Name,
                            lane.LengthMeters,
                            lane.Direction,
                            lane.IsCovered,
                            lane.TimeRestriction,
                            lane.HasSeasonRestriction,
                            lane.SeasonStartMonth,
                            lane.SeasonEndMonth,
                            AllowedWeaponIds = lane.AllowedWeapons.Select(aw => aw.RangeWeaponId).ToList()
                        }
                    })
                });
            }

            // Post-redirect-get: the id route value makes OnGetAsync reload this same range.
            return RedirectToPage("/Ranges/Lanes", new { id = rangeId });
        }

        /// <summary>
        /// The range and lane ids arrive as handler parameters, not through Input.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(Guid rangeId, Guid laneId)
        {
            var currentRangeId = _rangeContextService.GetCurrentRangeId();
            // Same rule as save: the posted range must be the current context range.
            var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Lane_Manage)
                && rangeId == currentRangeId;
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (!hasPermission)
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.RangeLanesAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message = $"Uživatel {userId} se pokusil odstranit střelecký stav {laneId} na střelnici {rangeId}, ke které nemá oprávnění Lane_Manage.",
                    DataJson = JsonSerializer.Serialize(new { rangeId, laneId, userId })
                });
                return Forbid();
            }

            // Scoped by range id, so a lane of another range gives NotFound; AllowedWeapons is
            // loaded so its ids can be captured for the audit.
            var lane = await _db.RangeLanes
                .Include(l => l.AllowedWeapons)
                .FirstOrDefaultAsync(l => l.Id == laneId && l.ShootingRangeId == rangeId);

            if (lane == null)
            {
                return NotFound();
            }

            // Name and weapon ids are copied before Remove and SaveChanges so the audit can still
            // describe the deleted lane.
            var previousAllowedWeapons = lane.AllowedWeapons.Select(aw => aw.RangeWeaponId).ToList();
            var laneName = lane.Name;

            _db.RangeLanes.Remove(lane);
            await _db.SaveChangesAsync();

            TempData["StatusMessage"] = "Střelecký stav byl odstraněn.";

            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.RangeLaneDeleted,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} odstranil střelecký stav {laneName} (ID {laneId}) na střelnici {rangeId}.",
                DataJson = JsonSerializer.Serialize(new { rangeId, laneId, laneName, AllowedWeaponIds = previousAllowedWeapons })
            });

            return RedirectToPage("/Ranges/Lanes", new { id = rangeId });
        }

        /// <summary>
        /// Shared loader for GET: sets Range, the lanes ordered by name with their allowed weapons
        /// and each weapon's RangeWeapon, the weapon options, and Input.
        /// </summary>
        private async Task LoadData(Guid rangeId, Guid? laneId)
        {
            // A missing range throws rather than returning a result, which surfaces as an
            // unhandled exception in OnGetAsync.
            Range = await _db.ShootingRange
                .FirstOrDefaultAsync(r => r.Id == rangeId)
                ?? throw new InvalidOperationException("Střelnice nebyla nalezena.");

            // Načíst všechny střelecké stavy pro danou střelnici
            Lanes = await _db.RangeLanes
                .Include(l => l.AllowedWeapons)
                .ThenInclude(aw => aw.RangeWeapon)
                .Where(l => l.ShootingRangeId == rangeId)
                .OrderBy(l => l.Name)
                .ToListAsync();

            // Načíst zbraně pro dropdown
            await LoadWeaponOptions(rangeId);

            // Written into Input so the form posts the range back, where the save handler compares
            // it with the context range.
            Input.RangeId = rangeId;

            // The match is searched only among lanes loaded for this range, so a laneId from
            // another range or an unknown id leaves Input blank for a new lane.
            if (laneId != null)
            {
                var existing = Lanes.FirstOrDefault(l => l.Id == laneId.Value);
                if (existing != null)
                {
                    Input.Id = existing.Id;
                    Input.Name = existing.Name;
                    Input.LengthMeters = existing.LengthMeters;
                    Input.Direction = existing.Direction;
                    Input.IsCovered = existing.IsCovered;
                    Input.TimeRestriction = existing.TimeRestriction;
                    Input.HasSeasonRestriction = existing.HasSeasonRestriction;
                    Input.SeasonStartMonth = existing.SeasonStartMonth;
                    Input.SeasonEndMonth = existing.SeasonEndMonth;
                    Input.AllowedWeaponIds = existing.AllowedWeapons?.Select(aw => aw.RangeWeaponId).ToList() ?? new List<Guid>();
                }
            }
        }

        /// <summary>
        /// Options are limited to weapons of the given range, ordered by name; Value is the weapon
        /// Guid as a string, the form of the ids posted back in AllowedWeaponIds, and Text combines
        /// name and caliber as "Name (Caliber)".
        /// </summary>
        private async Task LoadWeaponOptions(Guid rangeId)
        {
            var weapons = await _db.RangeWeapons
                .Where(w => w.ShootingRangeId == rangeId)
                .OrderBy(w => w.Name)
                .ToListAsync();

            WeaponOptions = weapons
                .Select(w => new SelectListItem
                {
                    Value = w.Id.ToString(),
                    Text = $"{w.Name} ({w.Caliber})"
                })
                .ToList();
        }
    }
}
