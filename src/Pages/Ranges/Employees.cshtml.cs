/*
 * Manages a shooting range's employee list and its custom roles from one Razor page: the GET
 * handler shows employees and roles, and the POST handlers invite an employee by email, create or
 * edit a role, replace an employee's role set, or remove an employee. Every handler first settles
 * the range Id, then calls HasEmployeesManageForRangeAsync, and writes an audit event whether
 * access is refused or the action succeeds. LoadAsync fills the Range, Employees and Roles
 * properties that the page reads, and any handler that redisplays the page must call it first.
 * Changing handlers save through the database context and then redirect. Only the GET, EditRole
 * and UpdateRoles handlers fall back to the current range from the context when Id is missing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Email;
using RangeDesk.Services.Security;

namespace RangeDesk.Pages.Ranges;

public class EmployeesModel : PageModel
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IEmailSender _emailSender;
    /// <summary>
    /// Supplies the current range id. Handlers use it as a fallback for Id, and the permission
    /// check requires Id to equal it.
    /// </summary>
    private readonly RangeContextService _rangeContextService;
    private readonly IRangePermissionService _rangePermission;
    private readonly RangeDesk.Services.Audit.IAuditService _auditService;

    public EmployeesModel(
        ApplicationDbContext db,
        UserManager<ApplicationUser> userManager,
        IEmailSender emailSender,
        RangeContextService rangeContextService,
        IRangePermissionService rangePermission,
        RangeDesk.Services.Audit.IAuditService auditService)
    {
        _db = db;
        _userManager = userManager;
        _emailSender = emailSender;
        _rangeContextService = rangeContextService;
        _rangePermission = rangePermission;
        _auditService = auditService;
    }

    /// <summary>
    /// Bound on GET as well as POST, so the range can come from the query or route. An empty Guid
    /// is treated the same as a missing value everywhere.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    /// <summary>
    /// Set only by LoadAsync, so the null! initial value holds until LoadAsync has run.
    /// </summary>
    public ShootingRange Range { get; set; } = null!;

    public List<EmployeeRowVm> Employees { get; set; } = new();
    public List<RoleVm> Roles { get; set; } = new();

    /// <summary>
    /// One row per employee record of the range, built in memory from the loaded entities.
    /// </summary>
    public class EmployeeRowVm
    {
        public Guid EmployeeId { get; set; }
        public string Email { get; set; } = null!;
        public string? FullName { get; set; }
        /// <summary>
        /// FullName comes from the linked user account, so an employee invited by an email with no
        /// account shows as not registered. A linked user whose FullName is null also counts as not
        /// registered.
        /// </summary>
        public bool IsRegistered => FullName != null;
        /// <summary>
        /// Holds only the ids of assigned roles; the view has to match them against Roles to show
        /// names or permissions.
        /// </summary>
        public List<int> RoleIds { get; set; } = new();
    }

    public class RoleVm
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public ShootingRangePermission Permissions { get; set; }
    }

    /// <summary>
    /// Id is resolved first, the permission is checked next, and data is loaded only once access is
    /// granted, so a refused caller never triggers any employee query.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        if (Id == null || Id == Guid.Empty)
        {
            Id = _rangeContextService.GetCurrentRangeId();
        }

        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        // The IP and user id are read once and used by both the denial audit and the success
        // audit.
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var userId = _userManager.GetUserId(User);
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil přistoupit ke stránce zaměstnanců střelnice {Id}, ke které nemá oprávnění.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, UserId = userId })
            });
            return Forbid();
        }

        // Must run before the audit below, because that audit records Employees.Count and
        // Roles.Count.
        await LoadAsync();

        await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
        {
            EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesPageViewed,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} zobrazil stránku zaměstnanců střelnice {Id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, UserId = userId, EmployeesCount = Employees.Count, RolesCount = Roles.Count })
        });

        return Page();
    }

    /// <summary>
    /// Repeats the Id fallback so that POST handlers can call it to redisplay the page. It throws
    /// instead of returning NotFound, because callers are expected to have resolved Id already.
    /// </summary>
    private async Task LoadAsync()
    {
        if (Id == null || Id == Guid.Empty)
        {
            Id = _rangeContextService.GetCurrentRangeId();
        }

        if (Id == null || Id == Guid.Empty)
        {
            throw new InvalidOperationException("Není známé Id střelnice pro načtení zaměstnanců.");
        }

        // FirstAsync throws when no range has this Id, so a stale Id fails here rather than
        // leaving Range null.
        var range = await _db.ShootingRange.FirstAsync(r => r.Id == Id);
        Range = range;

        // Users and role links are eager-loaded so that the in-memory projection below can read
        // e.User and e.EmployeeRoles without further queries.
        var empsQuery = _db.ShootingRangeEmployee
            .Include(e => e.User)
            .Include(e => e.EmployeeRoles)
                .ThenInclude(er => er.RangeRole)
            .Where(e => e.ShootingRangeId == Id);

        var empsList = await empsQuery.ToListAsync();

        // This projection runs on the materialized list, where the null-conditional
        // e.User?.FullName is allowed; C# does not accept that operator inside an EF expression
        // tree.
        Employees = empsList
            .Select(e => new EmployeeRowVm
            {
                EmployeeId = e.Id,
                Email = e.Email,
                FullName = e.User?.FullName,
                RoleIds = e.EmployeeRoles
                    .Select(er => er.RangeRoleId)
                    .ToList()
            })
            .ToList();

        // Roles are projected in the database, because this mapping needs no null checks.
        Roles = await _db.ShootingRangeRoles
            .Where(r => r.ShootingRangeId == Id)
            .Select(r => new RoleVm
            {
                Id = r.Id,
                Name = r.Name,
                Permissions = r.Permissions
            })
            .ToListAsync();
    }

    /// <summary>
    /// HasAsync receives no range id, so comparing Id with the current range id is what ties the
    /// check to this range. For example, an Id for range A while the context points at range B
    /// returns false without asking the permission service.
    /// </summary>
    private async Task<bool> HasEmployeesManageForRangeAsync()
    {
        if (Id == null || Id == Guid.Empty || Id != _rangeContextService.GetCurrentRangeId())
        {
            return false;
        }

        return await _rangePermission.HasAsync(ShootingRangePermission.Employees_Manage);
    }

    /// <summary>
    /// Unlike the GET handler, this handler has no fallback, so a post without Id returns NotFound.
    /// </summary>
    public async Task<IActionResult> OnPostInviteEmployeeAsync()
    {
        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil pozvat zaměstnance na střelnici {Id}, ke které nemá oprávnění Employees_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, UserId = userId })
            });
            return Forbid();
        }

        // Both InviteInput and NewRole are bound on every POST, so the empty role form would
        // otherwise add errors such as a missing Name. Clearing ModelState and validating only
        // InviteInput lets the invite form decide validity alone.
        ModelState.Clear();
        if (!TryValidateModel(InviteInput, nameof(InviteInput)))
        {
            // Reloads the lists so the redisplayed page has data, because Page() is returned
            // instead of a redirect.
            await LoadAsync();
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeeInviteValidationFailed,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} zadal nevalidní údaje při pozvání zaměstnance na střelnici {Id}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, Input = InviteInput })
            });
            return Page();
        }

        var rangeId = Id!.Value;
        var email = InviteInput.Email.Trim().ToLowerInvariant();

        var range = await _db.ShootingRange.FirstAsync(r => r.Id == rangeId);

        // The lookup is scoped to this range. Inviting the same email again only marks the
        // existing record, and the same email can have a separate record on another range.
        var existing = await _db.ShootingRangeEmployee
            .FirstOrDefaultAsync(e => e.ShootingRangeId == rangeId && e.Email == email);

        var createdNew = false;
        if (existing == null)
        {
            // Links the invite to an existing account when one has this email, compared in
            // lowercase. Otherwise UserId stays null and the row counts as unregistered.
            var user = await _userManager.Users
                .FirstOrDefaultAsync(u => u.Email.ToLower() == email);

            var emp = new ShootingRangeEmployee
            {
                Id = Guid.NewGuid(),
                ShootingRangeId = rangeId,
                Email = email,
                UserId = user?.Id,
                User = user,
                InvitationSent = true,
                CreatedAtUtc = DateTime.UtcNow
            };
            _db.ShootingRangeEmployee.Add(emp);
            createdNew = true;
        }
        else
        {
            // A repeat invite creates no second row; the record is only flagged again and the mail
            // is resent.
            existing.InvitationSent = true;
        }

        var subject = $"Byl jste přidělen ke střelnici {range.Name}";
        var body =
            $"Dobrý den,<br/><br/>" +
            $"byl jste přidělen ke střelnici <strong>{range.Name}</strong> v systému RangeDesk." +
            $"<br/>Po přihlášení v systému uvidíte tuto střelnici ve svém účtu." +
            $"<br/><br/>S pozdravem,<br/>RangeDesk";

        // The mail is sent before SaveChangesAsync. An exception from the sender leaves the new or
        // updated row unsaved, while a failing save happens after the mail has already gone.
        await _emailSender.SendEmailAsync(email, subject, body);

        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
        {
            EventType = createdNew ? RangeDesk.Services.Audit.AuditEventType.RangeEmployeeInvited : RangeDesk.Services.Audit.AuditEventType.RangeEmployeeInviteResent,
            UserId = userId,
            IpAddress = ip,
            Message = createdNew
                ? $"Uživatel {userId} přizval nového zaměstnance {email} na střelnici {rangeId}."
                : $"Uživatel {userId} znovu odeslal pozvánku zaměstnanci {email} na střelnici {rangeId}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = rangeId, Email = email, IsNew = createdNew })
        });

        // Redirecting after the POST makes GET reload fresh data and keeps a browser refresh from
        // sending the invite again.
        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Creates a role when NewRole.Id is empty and edits one otherwise. The permission flags are
    /// rebuilt from the checkboxes each time, so any flag left unchecked is cleared.
    /// </summary>
    public async Task<IActionResult> OnPostSaveRoleAsync()
    {
        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil uložit roli na střelnici {Id}, ke které nemá oprávnění Employees_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, UserId = userId })
            });
            return Forbid();
        }

        // Same clearing as in the invite handler, so only NewRole is validated and errors from the
        // invite form cannot block saving a role.
        ModelState.Clear();
        if (!TryValidateModel(NewRole, nameof(NewRole)))
        {
            await LoadAsync();
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeRoleValidationFailed,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} zadal nevalidní údaje při ukládání role na střelnici {Id}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, Role = NewRole })
            });
            return Page();
        }

        // Each ticked checkbox ORs in one flag. For example, P_LaneManage together with
        // P_ReservationsView yields Lane_Manage | Reservations_View, and no ticks yields None.
        var perms = ShootingRangePermission.None;
        if (NewRole.P_WeaponsManage) perms |= ShootingRangePermission.Weapons_Manage;
        if (NewRole.P_LaneManage) perms |= ShootingRangePermission.Lane_Manage;
        if (NewRole.P_EmployeesManage) perms |= ShootingRangePermission.Employees_Manage;
        if (NewRole.P_ReservationsView) perms |= ShootingRangePermission.Reservations_View;
        if (NewRole.P_ReservationsManage) perms |= ShootingRangePermission.Reservations_Manage;
        if (NewRole.P_ReservationsInstructor) perms |= ShootingRangePermission.Reservations_Instructor;
        if (NewRole.P_VisitsRecord) perms |= ShootingRangePermission.Visits_Record;
        if (NewRole.P_ManageSubscription) perms |= ShootingRangePermission.Subscription_Manage;

        var rangeId = Id!.Value;

        // A null, zero or negative Id means a new role; only a positive Id is treated as an edit.
        var isEdit = NewRole.Id != null && NewRole.Id > 0;
        int roleId;
        string roleName;
        if (isEdit)
        {
            // The role must belong to this range, so a role id from another range returns NotFound
            // instead of being edited.
            var role = await _db.ShootingRangeRoles.FirstOrDefaultAsync(r =>
                r.Id == NewRole.Id && r.ShootingRangeId == rangeId);
            if (role == null)
            {
                return NotFound();
            }

            // The old values are captured before being overwritten so that the audit can record
            // both old and new.
            var originalPerms = role.Permissions;
            var originalName = role.Name;

            role.Name = NewRole.Name.Trim();
            role.Permissions = perms;
            roleId = role.Id;
            roleName = role.Name;

            // The save completes before the audit is written, so a failed save leaves no
            // RangeRoleUpdated record.
            await _db.SaveChangesAsync();

            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeRoleUpdated,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} upravil roli '{roleName}' (ID {roleId}) na střelnici {rangeId}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    RangeId = rangeId,
                    RoleId = roleId,
                    OriginalName = originalName,
                    Name = roleName,
                    OriginalPermissions = originalPerms.ToString(),
                    Permissions = perms.ToString()
                })
            });
        }
        else
        {
            // The name is trimmed before it is stored. Required already rejects names that are
            // only whitespace.
            var role = new ShootingRangeRole
            {
                ShootingRangeId = rangeId,
                Name = NewRole.Name.Trim(),
                Permissions = perms
            };
            _db.ShootingRangeRoles.Add(role);
            await _db.SaveChangesAsync();
            // role.Id is read only after the save, which is when EF Core writes any generated key
            // back to the entity.
            roleId = role.Id;
            roleName = role.Name;

            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeRoleCreated,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} vytvořil novou roli '{roleName}' (ID {roleId}) na střelnici {rangeId}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = rangeId, RoleId = roleId, Name = roleName, Permissions = perms.ToString() })
            });
        }

        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Despite being a POST, this handler saves nothing. It copies an existing role into NewRole so
    /// that the page shows the role form prefilled for editing.
    /// </summary>
    public async Task<IActionResult> OnPostEditRoleAsync(int roleId)
    {
        if (Id == null || Id == Guid.Empty)
        {
            Id = _rangeContextService.GetCurrentRangeId();
        }

        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil načíst editaci role {roleId} na střelnici {Id}, ke které nemá oprávnění Employees_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, RoleId = roleId, UserId = userId })
            });
            return Forbid();
        }

        var role = await _db.ShootingRangeRoles
            .FirstOrDefaultAsync(r => r.Id == roleId && r.ShootingRangeId == Id!.Value);

        if (role == null)
        {
            return NotFound();
        }

        // This is the reverse of the mapping in OnPostSaveRoleAsync: each flag turns into one
        // checkbox. Saving the form back unchanged therefore gives the same Permissions value.
        NewRole = new RoleInput
        {
            Id = role.Id,
            Name = role.Name,
            P_WeaponsManage = role.Permissions.HasFlag(ShootingRangePermission.Weapons_Manage),
            P_LaneManage = role.Permissions.HasFlag(ShootingRangePermission.Lane_Manage),
            P_EmployeesManage = role.Permissions.HasFlag(ShootingRangePermission.Employees_Manage),
            P_ReservationsView = role.Permissions.HasFlag(ShootingRangePermission.Reservations_View),
            P_ReservationsManage = role.Permissions.HasFlag(ShootingRangePermission.Reservations_Manage),
            P_ReservationsInstructor = role.Permissions.HasFlag(ShootingRangePermission.Reservations_Instructor),
            P_VisitsRecord = role.Permissions.HasFlag(ShootingRangePermission.Visits_Record),
            P_ManageSubscription = role.Permissions.HasFlag(ShootingRangePermission.Subscription_Manage)
        };

        // LoadAsync does not touch NewRole, so the prefilled form survives the reload.
        await LoadAsync();

        await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
        {
            EventType = RangeDesk.Services.Audit.AuditEventType.RangeRoleEditOpened,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} otevřel editaci role '{role.Name}' (ID {role.Id}) na střelnici {Id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, RoleId = role.Id, Name = role.Name, Permissions = role.Permissions.ToString() })
        });

        return Page();
    }
    /// <summary>
    /// Replaces the employee's whole role set with the submitted ids; role ids left out of
    /// selectedRoleIds are unassigned.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateRolesAsync(Guid employeeId, List<int> selectedRoleIds)
    {
        if (Id == null || Id == Guid.Empty)
        {
            Id = _rangeContextService.GetCurrentRangeId();
        }

        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil změnit role zaměstnance {employeeId} na střelnici {Id}, ke které nemá oprávnění Employees_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, EmployeeId = employeeId, UserId = userId })
            });
            return Forbid();
        }

        // The role links are included so that RemoveRange below has the current links to delete,
        // and the range condition makes an employee id from another range return NotFound.
        var emp = await _db.ShootingRangeEmployee
            .Include(e => e.EmployeeRoles)
            .FirstOrDefaultAsync(e => e.Id == employeeId && e.ShootingRangeId == Id!.Value);

        if (emp == null)
        {
            return NotFound();
        }

        // Recorded before removal so that the audit can show the role set as it was before the
        // change.
        var previousRoleIds = emp.EmployeeRoles.Select(er => er.RangeRoleId).ToList();

        _db.ShootingRangeEmployeeRole.RemoveRange(emp.EmployeeRoles);

        var newRoleIds = new List<int>();
        // A null list leaves the employee with no roles at all.
        if (selectedRoleIds != null)
        {
            // Distinct drops repeated ids. For example, a previous set [1,2] and a selection
            // [2,2,3] remove links 1 and 2 and then add 2 and 3, so NewRoleIds is [2,3].
            foreach (var roleId in selectedRoleIds.Distinct())
            {
                _db.ShootingRangeEmployeeRole.Add(new ShootingRangeEmployeeRole
                {
                    ShootingRangeEmployeeId = emp.Id,
                    RangeRoleId = roleId
                });
                newRoleIds.Add(roleId);
            }
        }

        // One SaveChangesAsync call commits both the removals and the additions.
        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
        {
            EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeeRolesChanged,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} změnil role zaměstnance {emp.Email} (ID {emp.Id}) na střelnici {Id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                RangeId = Id,
                EmployeeId = emp.Id,
                EmployeeEmail = emp.Email,
                PreviousRoleIds = previousRoleIds,
                NewRoleIds = newRoleIds
            })
        });

        return RedirectToPage(new { id = Id });
    }


    /// <summary>
    /// This handler has no Id fallback. An employee id that does not match this range is ignored
    /// without error: nothing is deleted, no audit is written, and the user is redirected.
    /// </summary>
    public async Task<IActionResult> OnPostRemoveEmployeeAsync(Guid employeeId)
    {
        if (Id == null || Id == Guid.Empty)
        {
            return NotFound();
        }

        var hasPermission = await HasEmployeesManageForRangeAsync();
        var userId = _userManager.GetUserId(User);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        if (!hasPermission)
        {
            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeesAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil odebrat zaměstnance {employeeId} ze střelnice {Id}, ke které nemá oprávnění Employees_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = Id, EmployeeId = employeeId, UserId = userId })
            });
            return Forbid();
        }

        var emp = await _db.ShootingRangeEmployee
            .Include(e => e.EmployeeRoles)
            .FirstOrDefaultAsync(e => e.Id == employeeId && e.ShootingRangeId == Id!.Value);

        if (emp != null)
        {
            var previousRoleIds = emp.EmployeeRoles.Select(er => er.RangeRoleId).ToList();
            // The role links are deleted explicitly together with the employee, in the same save.
            _db.ShootingRangeEmployeeRole.RemoveRange(emp.EmployeeRoles);
            _db.ShootingRangeEmployee.Remove(emp);
            await _db.SaveChangesAsync();

            await _auditService.LogAsync(new RangeDesk.Services.Audit.AuditEvent
            {
                EventType = RangeDesk.Services.Audit.AuditEventType.RangeEmployeeRemoved,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} odebral zaměstnance {emp.Email} (ID {emp.Id}) ze střelnice {Id}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    RangeId = Id,
                    EmployeeId = emp.Id,
                    EmployeeEmail = emp.Email,
                    RoleIds = previousRoleIds
                })
            });
        }

        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Bound only on POST; Required and EmailAddress are checked through TryValidateModel in the
    /// invite handler.
    /// </summary>
    public class InviteEmployeeInput
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.EmailAddress]
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serves both creating and editing a role. Id is null for a new role and is set by
    /// OnPostEditRoleAsync for an existing one.
    /// </summary>
    public class RoleInput
    {                
        public int? Id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Each P_ flag maps to exactly one ShootingRangePermission value, both in
        /// OnPostSaveRoleAsync and in OnPostEditRoleAsync.
        /// </summary>
        public bool P_WeaponsManage { get; set; }
        public bool P_LaneManage { get; set; }
        public bool P_EmployeesManage { get; set; }
        public bool P_ReservationsView { get; set; }
        public bool P_ReservationsManage { get; set; }
        public bool P_ReservationsInstructor { get; set; }
        public bool P_VisitsRecord { get; set; }
        public bool P_ManageSubscription { get; set; }
    }

    /// <summary>
    /// Unlike Id, this is not bound on GET, so it is filled only by POSTs.
    /// </summary>
    [BindProperty]
    public InviteEmployeeInput InviteInput { get; set; } = new();

    /// <summary>
    /// Filled either by the posted role form or by OnPostEditRoleAsync when an existing role is
    /// loaded for editing.
    /// </summary>
    [BindProperty]
    public RoleInput NewRole { get; set; } = new();
}
