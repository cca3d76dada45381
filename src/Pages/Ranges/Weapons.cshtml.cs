/*
 * Razor Pages model that lists, adds, deletes and toggles the active flag of the weapons belonging
 * to one shooting range, writing an audit event for each outcome. All four handlers start the same
 * way: an explicit Id from the request is stored as the current range, while a missing or empty Id
 * is replaced by the stored current range. Each handler then checks the Weapons_Manage permission,
 * redirects when no range could be resolved, does its database work and records an audit event.
 * Id, Search and Status are bound on GET and POST, so the list filters survive a failed add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Security;

namespace RangeDesk.Pages.Ranges
{
    public class WeaponsModel : PageModel
    {
        /// <summary>
        /// Injected services; the range context is read or written by every handler before its
        /// permission check.
        /// </summary>
        private readonly ApplicationDbContext _db;
        private readonly RangeContextService _rangeContext;
        private readonly IRangePermissionService _rangePermission;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IAuditService _auditService;

        /// <summary>
        /// Filled only by OnGetAsync and by the validation-failure branch of OnPostAddAsync; the
        /// other POST handlers redirect and leave it empty.
        /// </summary>
        public IList<RangeWeapon> Weapons { get; set; } = new List<RangeWeapon>();

        /// <summary>
        /// Bound from the posted form on POST handlers only; OnGetAsync sets just its RangeId.
        /// </summary>
        [BindProperty]
        public InputModel Input { get; set; } = new InputModel();

        public WeaponsModel(
            ApplicationDbContext db,
            RangeContextService rangeContext,
            IRangePermissionService rangePermission,
            UserManager<ApplicationUser> userManager,
            IAuditService auditService)
        {
            _db = db;
            _rangeContext = rangeContext;
            _rangePermission = rangePermission;
            _userManager = userManager;
            _auditService = auditService;
        }

        /// <summary>
        /// SupportsGet lets the range id come from the query or route on GET as well as on POST,
        /// which the handlers then use to override or restore the current range.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public Guid? Id { get; set; }

        /// <summary>
        /// Loaded by OnGetAsync and OnPostAddAsync; the delete and toggle handlers never load it
        /// and check the weapon's range directly instead.
        /// </summary>
        public ShootingRange? ShootingRange { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Compared exactly, so any other value, such as "Active" or "all", applies no status
        /// filter and returns both active and inactive weapons.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; } // "active" | "inactive" | "" (all)

        /// <summary>
        /// Resolves the range, checks permission, then loads the range and its filtered weapon list
        /// for display and logs the view.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // GetUserId returns null when the principal has no user-id claim; the audit messages
            // then interpolate an empty user.
            var userId = _userManager.GetUserId(User);
            // Null when the connection has no remote address, and the audit events store it as
            // such.
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            // An explicit id wins and becomes the remembered range, so a later request without an
            // id, such as a bare form post, still targets it; with no id, the remembered one is
            // used.
            if (Id is null || Id == Guid.Empty)
            {
                Id = _rangeContext.GetCurrentRangeId();
            }
            else
            {
                _rangeContext.SetCurrentRangeId(Id.Value);
            }

            // ============================
            // PERMISSION CHECK
            // ============================
            if (!await _rangePermission.HasAsync(
                ShootingRangePermission.Weapons_Manage))
            {
                // The denial is logged with the requested id and filters before Forbid, so refused
                // attempts stay traceable.
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.WeaponsAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil zobrazit seznam zbraní střelnice " +
                        $"{Id}, ke které nemá oprávnění {ShootingRangePermission.Weapons_Manage}.",
                    DataJson = JsonSerializer.Serialize(
                        new { Id, Search, Status })
                });

                return Forbid();
            }

            // Reached only with the permission granted; when neither the request nor the stored
            // context gave a range, the user is sent to pick one instead of getting an error.
            if (Id is null || Id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            // A stored or requested id can point at a deleted range, so a missing row yields 404.
            ShootingRange = await _db.ShootingRange
                .FirstOrDefaultAsync(r => r.Id == Id.Value);

            if (ShootingRange is null)
            {
                return NotFound();
            }

            // Prefills the add form's hidden range field; the add handler itself files the weapon
            // under the resolved Id, not this value.
            Input.RangeId = ShootingRange.Id;

            // The range filter is applied first, so search and status only narrow that range's
            // weapons.
            var query = _db.RangeWeapons.Where(w => w.ShootingRangeId == Id.Value);

            if (!string.IsNullOrWhiteSpace(Search))
            {
                // Trimmed before matching, so "  AB12 " matches any weapon whose name or serial
                // number contains "AB12".
                var search = Search.Trim();
                query = query.Where(w =>
                    w.Name.Contains(search) ||
                    w.SerialNumber.Contains(search));
            }

            if (Status == "active")
            {
                query = query.Where(w => w.IsActive);
            }
            else if (Status == "inactive")
            {
                query = query.Where(w => !w.IsActive);
            }

            // Sorting by name gives a stable display order; the query runs only here.
            Weapons = await query
                .OrderBy(w => w.Name)
                .ToListAsync();

            // Logged after the query so the event can record the result count together with the
            // filters that produced it.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType =
                    AuditEventType.WeaponsPageViewed,
                UserId = userId,
                IpAddress = ip,
                Message =
                    $"Uživatel {userId} zobrazil seznam zbraní " +
                    $"střelnice {ShootingRange.Id}.",
                DataJson = JsonSerializer.Serialize(
                    new
                    {
                        ShootingRange.Id,
                        ShootingRange.Name,
                        Search,
                        Status,
                        Count = Weapons.Count
                    })
            });

            return Page();
        }

        /// <summary>
        /// Creates a weapon in the resolved range; on invalid input it re-renders the page with the
        /// same list the GET would show.
        /// </summary>
        public async Task<IActionResult> OnPostAddAsync()
        {
            var userId = _userManager.GetUserId(User);
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            if (Id is null || Id == Guid.Empty)
            {
                Id = _rangeContext.GetCurrentRangeId();
            }
            else
            {
                _rangeContext.SetCurrentRangeId(Id.Value);
            }

            // PERMISSION CHECK
            if (!await _rangePermission.HasAsync(
                ShootingRangePermission.Weapons_Manage))
            {
                // Unlike the GET denial, this records the whole posted Input so the rejected data
                // is kept.
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponsAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil přidat zbraň " +
                        $"na střelnici {Id}, ke které nemá oprávnění " +
                        $"{ShootingRangePermission.Weapons_Manage}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            Input
                        })
                });

                return Forbid();
            }

            if (Id is null || Id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            ShootingRange = await _db.ShootingRange
                .FirstOrDefaultAsync(r => r.Id == Id.Value);

            if (ShootingRange is null)
            {
                return NotFound();
            }

            // The range is confirmed to exist before validation, so invalid input for a missing
            // range gives 404, not a redisplay.
            if (!ModelState.IsValid)
            {
                // Flattens ModelState into key to message-array pairs, keeping only entries that
                // have errors, e.g. a failing Input.Name becomes one key with its messages.
                var validationErrors = ModelState
                    .Where(ms => ms.Value!.Errors.Any())
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value!.Errors
                            .Select(e => e.ErrorMessage)
                            .ToArray());
            
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponCreateValidationFailed,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} zadal nevalidní údaje při přidávání " +
                        $"zbraně na střelnici {Id}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            Input,
                            ValidationErrors = validationErrors
                        })
                });

                // Reload weapons for redisplay
                var query = _db.RangeWeapons
                    .Where(w => w.ShootingRangeId == Id!.Value);
            
                // Same search and status filtering as OnGetAsync, so the redisplayed list matches
                // what the user saw; a change to one copy needs the same change in the other.
                if (!string.IsNullOrWhiteSpace(Search))
                {
                    var search = Search.Trim();
                    query = query.Where(w =>
                        w.Name.Contains(search) ||
                        w.SerialNumber.Contains(search));
                }
            
                if (Status == "active")
                {
                    query = query.Where(w => w.IsActive);
                }
                else if (Status == "inactive")
                {
                    query = query.Where(w => !w.IsActive);
                }
            
                Weapons = await query
                    .OrderBy(w => w.Name)
                    .ToListAsync();
            
                // Returning Page rather than redirecting keeps ModelState errors and the posted
                // Input for the form to show.
                return Page();
            }
            
            // The id is generated here rather than by the database, so it is known for the audit
            // event; ShootingRangeId comes from the resolved Id.
            var weapon = new RangeWeapon
            {
                Id = Guid.NewGuid(),
                ShootingRangeId = Id.Value,
                Name = Input.Name,
                Category = Input.Category,
                Caliber = Input.Caliber,
                SerialNumber = Input.SerialNumber,
                IsActive = Input.IsActive
            };

            _db.RangeWeapons.Add(weapon);
            // The audit event follows the save, so a failed insert throws before anything is
            // logged as created.
            await _db.SaveChangesAsync();

            await _auditService.LogAsync(new AuditEvent
            {
                EventType =
                    AuditEventType.WeaponCreated,
                UserId = userId,
                IpAddress = ip,
                Message =
                    $"Uživatel {userId} přidal zbraň {weapon.Id} " +
                    $"na střelnici {Id}.",
                DataJson = JsonSerializer.Serialize(
                    new
                    {
                        Id,
                        WeaponId = weapon.Id,
                        weapon.Name,
                        weapon.Category,
                        weapon.Caliber,
                        weapon.SerialNumber,
                        weapon.IsActive
                    })
            });

            // Redirect after post with the range id, so a refresh repeats the GET, not the insert.
            return RedirectToPage("/Ranges/Weapons", new { id = Id });
        }

        /// <summary>
        /// weaponId is bound from the request; the range comes from the same Id resolution as the
        /// other handlers.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAsync(Guid weaponId)
        {
            var userId = _userManager.GetUserId(User);
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            if (Id is null || Id == Guid.Empty)
            {
                Id = _rangeContext.GetCurrentRangeId();
            }
            else
            {
                _rangeContext.SetCurrentRangeId(Id.Value);
            }

            // PERMISSION CHECK
            if (!await _rangePermission.HasAsync(
                ShootingRangePermission.Weapons_Manage))
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponsAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil smazat zbraň {weaponId} " +
                        $"na střelnici {Id}, ke které nemá oprávnění " +
                        $"{ShootingRangePermission.Weapons_Manage}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            WeaponId = weaponId
                        })
                });

                return Forbid();
            }

            if (Id is null || Id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            // Matching on both weapon id and range means a weapon id from another range is treated
            // as not found rather than deleted.
            var weapon = await _db.RangeWeapons
                .FirstOrDefaultAsync(w => w.Id == weaponId && w.ShootingRangeId == Id.Value);

            if (weapon is null)
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponNotFound,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil smazat neexistující zbraň " +
                        $"{weaponId} na střelnici {Id}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            WeaponId = weaponId
                        })
                });

                return NotFound();
            }

            // Copies the weapon's fields before removal so the audit event still describes what
            // was deleted.
            var weaponInfo = new
            {
                weapon.Id,
                weapon.Name,
                weapon.Category,
                weapon.Caliber,
                weapon.SerialNumber,
                weapon.IsActive
            };

            _db.RangeWeapons.Remove(weapon);
            // Removal is saved before logging, so a failed delete throws and no WeaponDeleted
            // event is written.
            await _db.SaveChangesAsync();

            await _auditService.LogAsync(new AuditEvent
            {
                EventType =
                    AuditEventType.WeaponDeleted,
                UserId = userId,
                IpAddress = ip,
                Message =
                    $"Uživatel {userId} odstranil zbraň {weapon.Id} " +
                    $"na střelnici {Id}.",
                DataJson = JsonSerializer.Serialize(
                    new
                    {
                        Id,
                        Weapon = weaponInfo
                    })
            });

            // Redirects back to the same range, keeping the current range context after the post.
            return RedirectToPage("/Ranges/Weapons", new { id = Id });
        }

        /// <summary>
        /// Flips a weapon's IsActive flag in the resolved range and records both the old and new
        /// state.
        /// </summary>
        public async Task<IActionResult> OnPostToggleStatusAsync(Guid weaponId)
        {
            var userId = _userManager.GetUserId(User);
            var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

            if (Id is null || Id == Guid.Empty)
            {
                Id = _rangeContext.GetCurrentRangeId();
            }
            else
            {
                _rangeContext.SetCurrentRangeId(Id.Value);
            }

            // PERMISSION CHECK
            if (!await _rangePermission.HasAsync(
                ShootingRangePermission.Weapons_Manage))
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponsAccessDenied,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil změnit stav zbraně " +
                        $"{weaponId} na střelnici {Id}, ke které nemá oprávnění " +
                        $"{ShootingRangePermission.Weapons_Manage}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            WeaponId = weaponId
                        })
                });

                return Forbid();
            }

            if (Id is null || Id == Guid.Empty)
            {
                return RedirectToPage("/Ranges/Accessable");
            }

            // Same range-scoped lookup as delete, so weapons of other ranges cannot be toggled
            // through this range.
            var weapon = await _db.RangeWeapons
                .FirstOrDefaultAsync(w => w.Id == weaponId && w.ShootingRangeId == Id.Value);

            if (weapon is null)
            {
                await _auditService.LogAsync(new AuditEvent
                {
                    EventType =
                        AuditEventType.WeaponNotFound,
                    UserId = userId,
                    IpAddress = ip,
                    Message =
                        $"Uživatel {userId} se pokusil změnit stav neexistující zbraně " +
                        $"{weaponId} na střelnici {Id}.",
                    DataJson = JsonSerializer.Serialize(
                        new
                        {
                            Id,
                            WeaponId = weaponId
                        })
                });

                return NotFound();
            }

            // Captured before the flip so the audit event can record the transition, e.g. true
            // before and false after.
            var previousStatus = weapon.IsActive;

            weapon.IsActive = !weapon.IsActive;

            // The weapon is tracked from the query above, so saving persists the flipped flag
            // without an explicit Update call.
            await _db.SaveChangesAsync();

            await _auditService.LogAsync(new AuditEvent
            {
                EventType =
                    AuditEventType.WeaponStatusToggled,
                UserId = userId,
                IpAddress = ip,
                Message =
                    $"Uživatel {userId} změnil stav zbraně {weapon.Id} " +
                    $"na střelnici {Id} z " +
                    $"{(previousStatus ? "aktivní" : "neaktivní")} na " +
                    $"{(weapon.IsActive ? "aktivní" : "neaktivní")}.",
                DataJson = JsonSerializer.Serialize(
                    new
                    {
                        Id,
                        WeaponId = weapon.Id,
                        PreviousStatus = previousStatus,
                        NewStatus = weapon.IsActive
                    })
            });

            // Redirect after post, so refreshing does not toggle the weapon a second time.
            return RedirectToPage("/Ranges/Weapons", new { id = Id });
        }

        /// <summary>
        /// Posted fields for a new weapon; strings default to empty and IsActive to true when the
        /// form omits them.
        /// </summary>
        public class InputModel
        {
            public Guid RangeId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string Caliber { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public bool IsActive { get; set; } = true;
        }
    }
}
