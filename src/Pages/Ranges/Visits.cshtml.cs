/*
 * Runs the live visit log of one shooting range. GET shows visits that have not ended, plus lanes,
 * active weapons and instructor options. One POST handler records a new visit with its weapons,
 * and another closes a visit and stores any flagged issues. All three handlers start the same way:
 * take the range id from the request or from the range context (saving it there when given), check
 * Visits_Record, then redirect if no range is known. Each handler ends by writing an audit event
 * after its database work, whether the outcome is denied, invalid, not found or successful.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Security;

namespace RangeDesk.Pages.Ranges;

public class VisitsModel : PageModel
{
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Holds the current range between requests. Handlers read it when the request has no Id and
    /// overwrite it when one is given.
    /// </summary>
    private readonly RangeContextService _rangeContext;
    private readonly IRangePermissionService _rangePermission;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IAuditService _auditService;

    public VisitsModel(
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
    /// Bound on GET as well as POST, so the route or query can supply it. A null or Guid.Empty
    /// value means falling back to the range stored in the context.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    /// <summary>
    /// Stays null until LoadAsync runs. OnGetAsync dereferences it only after LoadAsync.
    /// </summary>
    public ShootingRange? Range { get; set; }
    public List<VisitRowVm> ActiveVisits { get; set; } = new();
    public List<RangeLane> Lanes { get; set; } = new();
    public List<RangeWeapon> AvailableWeapons { get; set; } = new();
    public List<EmployeeOptionVm> Instructors { get; set; } = new();

    /// <summary>
    /// Bound from the form on every POST, so the denied branch of the end handler can serialize it
    /// into the audit data.
    /// </summary>
    [BindProperty]
    public EndVisitInput EndVisit { get; set; } = new();

    [BindProperty]
    public NewVisitInput NewVisit { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        // The context is written before the permission check, so a request for a new range id
        // updates the stored range even when access is then forbidden.
        if (Id is null || Id == Guid.Empty)
        {
            Id = _rangeContext.GetCurrentRangeId();
        }
        else
        {
            _rangeContext.SetCurrentRangeId(Id.Value);
        }

        // The permission check comes before the empty-id redirect, so a user without Visits_Record
        // gets Forbid even when no range could be resolved.
        if (!await _rangePermission.HasAsync(ShootingRangePermission.Visits_Record))
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitsAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil přistoupit ke stránce aktuálních návštěv stě­lnice {Id}, ke které nemá oprávnění Visits_Record.",
                DataJson = JsonSerializer.Serialize(new { RangeId = Id, UserId = userId }),
            });

            return Forbid();
        }

        if (Id is null || Id == Guid.Empty)
        {
            // Reached only when neither the request nor the context supplied a range.
            return RedirectToPage("/Ranges/Accessable");
        }

        await LoadAsync();

        // Logged after LoadAsync, so the counts describe exactly what the page shows.
        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.VisitsPageViewed,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} zobrazil stránku aktuálních návštěv stě­lnice {Id}.",
            DataJson = JsonSerializer.Serialize(new
            {
                RangeId = Id,
                RangeName = Range!.Name,
                ActiveVisitors = ActiveVisits.Count,
                Lanes = Lanes.Count,
                Weapons = AvailableWeapons.Count,
                Instructors = Instructors.Count,
            }),
        });

        return Page();
    }

    private async Task LoadAsync()
    {
        // FirstAsync throws when no range has this Id, so an unknown id ends in an exception
        // rather than NotFound.
        Range = await _db.ShootingRange
            .FirstAsync(r => r.Id == Id);

        Lanes = await _db.RangeLanes
            .Where(l => l.ShootingRangeId == Id)
            .OrderBy(l => l.Name)
            .ToListAsync();

        AvailableWeapons = await _db.RangeWeapons
            .Where(w => w.ShootingRangeId == Id && w.IsActive)
            .OrderBy(w => w.Name)
            .ToListAsync();

        // An employee qualifies if at least one of their roles has the Reservations_Instructor
        // flag. The display name is the user's FullName when it is not blank, and otherwise the
        // employee Email. For example, a null User or a FullName of "  " both give the Email.
        Instructors = await _db.ShootingRangeEmployee
            .Include(e => e.User)
            .Include(e => e.EmployeeRoles)
                .ThenInclude(er => er.RangeRole)
            .Where(e =>
                e.ShootingRangeId == Id &&
                e.EmployeeRoles.Any(er =>
                    er.RangeRole.Permissions.HasFlag(ShootingRangePermission.Reservations_Instructor)))
            .Select(e => new EmployeeOptionVm
            {
                EmployeeId = e.Id,
                DisplayName = e.User != null
                    ? (string.IsNullOrWhiteSpace(e.User.FullName) ? e.Email : e.User.FullName)
                    : e.Email,
            })
            .OrderBy(e => e.DisplayName)
            .ToListAsync();

        // Only visits with no EndAtUtc are active, listed oldest start first. The Includes load
        // the lane, instructor user, weapons and issues that the in-memory mapping below reads.
        var visits = await _db.ShootingRangeVisits
            .Include(v => v.RangeLane)
            .Include(v => v.InstructorEmployee).ThenInclude(i => i!.User)
            .Include(v => v.Weapons).ThenInclude(w => w.RangeWeapon)
            .Include(v => v.Issues)
            .Where(v => v.ShootingRangeId == Id && v.EndAtUtc == null)
            .OrderBy(v => v.StartAtUtc)
            .ToListAsync();

        // The mapping happens after ToListAsync because BuildWeaponsSummary is ordinary C# and
        // cannot be translated into a query.
        ActiveVisits = visits.Select(v => new VisitRowVm
        {
            Id = v.Id,
            VisitorName = v.VisitorFullName,
            LaneName = v.RangeLane?.Name,
            StartAtUtc = v.StartAtUtc,
            EndAtUtc = v.EndAtUtc,
            InstructorName = v.InstructorEmployee?.User?.FullName,
            WeaponsSummary = BuildWeaponsSummary(v.Weapons),
            HasIssues = v.Issues.Any(),
        }).ToList();
    }

    /// <summary>
    /// Produces a comma-separated text. A range weapon named "A" plus a personal weapon "Pistol"
    /// with caliber "9mm" gives "A, Pistol (9mm)". A null caliber gives "Pistol ()". Range entries
    /// whose RangeWeapon is not loaded and personal entries with a blank description are left out.
    /// No weapons yields an empty string.
    /// </summary>
    private string BuildWeaponsSummary(IEnumerable<ShootingRangeVisitWeapon> weapons)
    {
        var list = new List<string>();
        foreach (var w in weapons)
        {
            if (w.IsRangeWeapon && w.RangeWeapon != null)
                list.Add(w.RangeWeapon.Name);
            else if (!string.IsNullOrWhiteSpace(w.PersonalDescription))
                list.Add(w.PersonalDescription + " (" + w.PersonalCaliber + ")");
        }
        return string.Join(", ", list);
    }

    public async Task<IActionResult> OnPostCreateVisitAsync()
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

        if (!await _rangePermission.HasAsync(ShootingRangePermission.Visits_Record))
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitsAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil založit novou návštěvu, ale nemá oprávnění Visits_Record.",
                DataJson = JsonSerializer.Serialize(new { RangeId = Id, NewVisit }),
            });

            return Forbid();
        }

        if (Id is null || Id == Guid.Empty)
        {
            return RedirectToPage("/Ranges/Accessable");
        }

        // Clearing drops every binding result, including those from the EndVisit property bound on
        // the same post. Only the data annotations of NewVisit are then rechecked, under the
        // "NewVisit" prefix so the error keys match the form field names.
        ModelState.Clear();
        if (!TryValidateModel(NewVisit, nameof(NewVisit)))
        {
            // Flattens ModelState into field key → array of messages, used only for the audit
            // record.
            var errors = ModelState
                .Where(ms => ms.Value!.Errors.Any())
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value!.Errors.Select(e => e.ErrorMessage).ToArray());

            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitCreateValidationFailed,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} zadal nevalidní údaje při zakládání nové návštěvy na stě­lnici {Id}.",
                DataJson = JsonSerializer.Serialize(new { RangeId = Id, NewVisit, Errors = errors }),
            });

            // The lists are not posted back, so they must be reloaded before the page can render
            // again with its errors.
            await LoadAsync();
            return Page();
        }

        var user = await _userManager.GetUserAsync(User);
        // Null when there is no signed-in user or the user is not an employee of this range,
        // leaving CreatedByEmployeeId empty.
        var currentEmployeeId = await GetCurrentEmployeeIdAsync(Id.Value, user);

        // Required rejects null and whitespace-only strings, so Trim is only reached with real
        // text. StartAtUtc comes from the server clock, and EndAtUtc is left unset, which is what
        // makes the visit show as active.
        var visit = new ShootingRangeVisit
        {
            Id = Guid.NewGuid(),
            ShootingRangeId = Id.Value,
            RangeLaneId = NewVisit.RangeLaneId,
            VisitorFullName = NewVisit.VisitorFullName.Trim(),
            IdentityDocumentType = NewVisit.IdentityDocumentType,
            IdentityDocumentNumber = NewVisit.IdentityDocumentNumber.Trim(),
            StartAtUtc = DateTime.UtcNow,
            CreatedByEmployeeId = currentEmployeeId,
            InstructorEmployeeId = NewVisit.InstructorEmployeeId,
        };

        if (NewVisit.SelectedRangeWeaponIds != null)
        {
            // Distinct collapses repeated ids, so [A, A, B] creates two weapon rows, not three.
            foreach (var weaponId in NewVisit.SelectedRangeWeaponIds.Distinct())
            {
                visit.Weapons.Add(new ShootingRangeVisitWeapon
                {
                    Id = Guid.NewGuid(),
                    VisitId = visit.Id,
                    IsRangeWeapon = true,
                    RangeWeaponId = weaponId,
                });
            }
        }

        if (NewVisit.PersonalWeapons != null)
        {
            // Personal entries with a blank description are skipped, the same rule
            // BuildWeaponsSummary uses when displaying them.
            foreach (var pw in NewVisit.PersonalWeapons.Where(x => !string.IsNullOrWhiteSpace(x.Description)))
            {
                visit.Weapons.Add(new ShootingRangeVisitWeapon
                {
                    Id = Guid.NewGuid(),
                    VisitId = visit.Id,
                    IsRangeWeapon = false,
                    PersonalDescription = pw.Description,
                    PersonalCaliber = pw.Caliber,
                    PersonalSerialNumber = pw.SerialNumber,
                });
            }
        }

        // The weapon rows are attached through the visit's collection, so one SaveChangesAsync
        // inserts the visit and all its weapons together.
        _db.ShootingRangeVisits.Add(visit);
        await _db.SaveChangesAsync();

        // Runs only after a successful save. If the save throws, no VisitCreated event is written.
        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.VisitCreated,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} založil novou návštěvu {visit.Id} na stě­lnici {Id}.",
            DataJson = JsonSerializer.Serialize(new
            {
                RangeId = Id,
                VisitId = visit.Id,
                VisitorFullName = visit.VisitorFullName,
                IdentityDocumentType = visit.IdentityDocumentType.ToString(),
                IdentityDocumentNumber = visit.IdentityDocumentNumber,
                LaneId = visit.RangeLaneId,
                InstructorEmployeeId = visit.InstructorEmployeeId,
                StartAtUtc = visit.StartAtUtc,
                SelectedRangeWeapons = visit.Weapons
                    .Where(w => w.IsRangeWeapon)
                    .Select(w => new { w.RangeWeaponId })
                    .ToList(),
                PersonalWeapons = visit.Weapons
                    .Where(w => !w.IsRangeWeapon)
                    .Select(w => new
                    {
                        w.PersonalDescription,
                        w.PersonalCaliber,
                        w.PersonalSerialNumber,
                    })
                    .ToList(),
            }),
        });

        // Redirects to GET with the range id so that a browser refresh does not repost the form.
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostEndVisitAsync()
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

        if (!await _rangePermission.HasAsync(ShootingRangePermission.Visits_Record))
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitsAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil ukončit návštěvu {EndVisit.VisitId} na stě­lnici {Id}, ale nemá oprávnění Visits_Record.",
                DataJson = JsonSerializer.Serialize(new { RangeId = Id, EndVisit }),
            });

            return Forbid();
        }

        if (Id is null || Id == Guid.Empty)
        {
            return RedirectToPage("/Ranges/Accessable");
        }

        // The lookup also requires the visit to belong to this range and still be open. Ending a
        // visit a second time, or posting a visit id from another range, therefore reaches the
        // not-found branch.
        var visit = await _db.ShootingRangeVisits
            .FirstOrDefaultAsync(v => v.Id == EndVisit.VisitId && v.ShootingRangeId == Id.Value && v.EndAtUtc == null);

        if (visit == null)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.VisitEndNotFound,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil ukončit neexistující návštěvu {EndVisit.VisitId} na stě­lnici {Id}.",
                DataJson = JsonSerializer.Serialize(new { RangeId = Id, EndVisit.VisitId }),
            });

            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var employeeId = await GetCurrentEmployeeIdAsync(Id.Value, user);

        // A single timestamp is used for EndAtUtc and for every issue's CreatedAtUtc, so all of
        // them match exactly.
        var now = DateTime.UtcNow;
        visit.EndAtUtc = now;

        var createdIssues = new List<object>();

        // Captures visit, now, employeeId and createdIssues. A blank note falls back to the enum
        // name as the description. The same note is shared by every flagged issue, so two flags
        // with note "x" create two issues both described "x".
        void AddIssue(VisitIssueType type, string? desc, Guid? weaponId = null)
        {
            var issue = new ShootingRangeVisitIssue
            {
                Id = Guid.NewGuid(),
                VisitId = visit.Id,
                Type = type,
                Description = string.IsNullOrWhiteSpace(desc) ? type.ToString() : desc,
                CreatedAtUtc = now,
                RangeWeaponId = weaponId,
                LoggedByEmployeeId = employeeId,
            };

            _db.ShootingRangeVisitIssues.Add(issue);

            createdIssues.Add(new
            {
                IssueId = issue.Id,
                IssueType = issue.Type,
                issue.Description,
                issue.RangeWeaponId,
            });
        }

        if (EndVisit.IssueOperationalRules)
        {
            AddIssue(
                VisitIssueType.OperationalRulesViolation,
                EndVisit.IssuesNote);
        }

        if (EndVisit.IssueLaw)
        {
            AddIssue(
                VisitIssueType.LawViolation,
                EndVisit.IssuesNote);
        }

        // The weapon id is passed only for a malfunction and may be null.
        if (EndVisit.IssueWeaponMalfunction)
        {
            AddIssue(
                VisitIssueType.RangeWeaponMalfunction,
                EndVisit.IssuesNote,
                EndVisit.MalfunctionRangeWeaponId);
        }

        // One save stores the EndAtUtc change together with every issue added above.
        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.VisitEnded,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} ukončil návštěvu {visit.Id} na stě­lnici {Id}.",
            DataJson = JsonSerializer.Serialize(new
            {
                RangeId = Id,
                VisitId = visit.Id,
                EndAtUtc = visit.EndAtUtc,
                Flags = new
                {
                    EndVisit.IssueOperationalRules,
                    EndVisit.IssueLaw,
                    EndVisit.IssueWeaponMalfunction,
                },
                Issues = createdIssues,
            }),
        });

        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Returns null when there is no user or the user has no employee record in this range. If more
    /// than one record matches, FirstOrDefaultAsync returns one of them.
    /// </summary>
    private async Task<Guid?> GetCurrentEmployeeIdAsync(Guid rangeId, ApplicationUser? user)
    {
        if (user is null)
            return null;

        var employee = await _db.ShootingRangeEmployee
            .FirstOrDefaultAsync(e => e.ShootingRangeId == rangeId && e.UserId == user.Id);

        return employee?.Id;
    }

    /// <summary>
    /// Uses the same mapping as the projection in LoadAsync. The lane, instructor, weapon and issue
    /// navigations must be loaded for the names, summary and HasIssues to be filled.
    /// </summary>
    private VisitRowVm ToRowVm(ShootingRangeVisit v)
    {
        return new VisitRowVm
        {
            Id = v.Id,
            VisitorName = v.VisitorFullName,
            LaneName = v.RangeLane?.Name,
            StartAtUtc = v.StartAtUtc,
            EndAtUtc = v.EndAtUtc,
            InstructorName = v.InstructorEmployee?.User?.FullName,
            WeaponsSummary = BuildWeaponsSummary(v.Weapons),
            HasIssues = v.Issues.Any(),
        };
    }

    /// <summary>
    /// Each true flag creates one issue when a visit is ended. MalfunctionRangeWeaponId is read
    /// only together with IssueWeaponMalfunction.
    /// </summary>
    public class EndVisitInput
    {
        public Guid VisitId { get; set; }

        public bool IssueOperationalRules { get; set; }
        public bool IssueLaw { get; set; }
        public bool IssueWeaponMalfunction { get; set; }

        public Guid? MalfunctionRangeWeaponId { get; set; }

        public string? IssuesNote { get; set; }
    }

    /// <summary>
    /// Rows built by LoadAsync always have a null EndAtUtc, because its query keeps only open
    /// visits.
    /// </summary>
    public class VisitRowVm
    {
        public Guid Id { get; set; }
        public string VisitorName { get; set; } = null!;
        public string? LaneName { get; set; }
        public DateTime StartAtUtc { get; set; }
        public DateTime? EndAtUtc { get; set; }
        public string? InstructorName { get; set; }
        public string WeaponsSummary { get; set; } = string.Empty;
        public bool HasIssues { get; set; }
    }

    public class EmployeeOptionVm
    {
        public Guid EmployeeId { get; set; }
        public string DisplayName { get; set; } = null!;
    }

    public class NewVisitInput
    {
        [Required]
        public string VisitorFullName { get; set; } = string.Empty;

        [Required]
        public VisitIdentityDocumentType IdentityDocumentType { get; set; }

        [Required]
        public string IdentityDocumentNumber { get; set; } = string.Empty;

        /// <summary>
        /// Required on a nullable Guid makes a missing lane fail validation, so RangeLaneId is set
        /// whenever a visit is created.
        /// </summary>
        [Required]
        public Guid? RangeLaneId { get; set; }

        public Guid? InstructorEmployeeId { get; set; }

        /// <summary>
        /// Ids of range weapons chosen for the visit. Duplicates are removed when the visit is
        /// built.
        /// </summary>
        public List<Guid> SelectedRangeWeaponIds { get; set; } = new();

        public List<PersonalWeaponInput> PersonalWeapons { get; set; } = new();
    }

    /// <summary>
    /// One personally owned weapon entered on the form. Rows without a Description are ignored both
    /// when saving and when summarizing.
    /// </summary>
    public class PersonalWeaponInput
    {
        public string? Description { get; set; }
        public string? Caliber { get; set; }
        public string? SerialNumber { get; set; }
    }
}
