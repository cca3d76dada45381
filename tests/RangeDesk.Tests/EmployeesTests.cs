/*
 * Drives the employees page as an owner's browser posting its forms. Each action is checked
 * against database rows, sent mail, audit entries and what a staff member's own browser may then
 * open. Every test gets its own owner and trial range from the shared fixture. Employ is internal
 * so other test classes can set up an employee with roles in one call.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace RangeDesk.Tests;

/// <summary>The employees page: invitations by e-mail, range roles and what they allow, removal.</summary>
public class EmployeesTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public EmployeesTests(AppFactory app) => _app = app;

    /// <summary>
    /// The response is returned so callers can tell a redirect (accepted) from an OK that
    /// redisplays the form with errors.
    /// </summary>
    private static Task<HttpResponseMessage> Invite(Browser owner, Guid rangeId, string email) =>
        owner.Post($"/Ranges/Employees?id={rangeId}", "/Ranges/Employees?handler=InviteEmployee",
            ("id", rangeId.ToString()), ("InviteInput.Email", email));

    /// <summary>Through the page: creates each role (name and one permission field), invites the address and assigns all the roles.</summary>
    internal static async Task<Guid> Employ(AppFactory app, Browser owner, Guid rangeId, string email,
        params (string Name, string Permission)[] roles)
    {
        var employees = $"/Ranges/Employees?id={rangeId}";
        // Each role is posted on its own, with its single permission field set to "true".
        foreach (var (name, permission) in roles)
            await owner.Post(employees, "/Ranges/Employees?handler=SaveRole", ("id", rangeId.ToString()),
                ("NewRole.Name", name), ($"NewRole.{permission}", "true"));
        await Invite(owner, rangeId, email);
        var names = roles.Select(r => r.Name).ToList();
        // SingleAsync fails unless the invite produced exactly one row for the address. Roles are
        // found by name, so a name shared by two roles of the range would assign both.
        var (employeeId, roleIds) = await app.Db(async db => (
            await db.ShootingRangeEmployee.Where(e => e.ShootingRangeId == rangeId && e.Email == email).Select(e => e.Id).SingleAsync(),
            await db.ShootingRangeRoles.Where(r => r.ShootingRangeId == rangeId && names.Contains(r.Name)).Select(r => r.Id).ToListAsync()));
        // Prepend puts items in front in reverse order of the calls, so the form reads id,
        // employeeId, then one selectedRoleIds entry per role.
        await owner.Post(employees, "/Ranges/Employees?handler=UpdateRoles", roleIds
            .Select(id => ("selectedRoleIds", id.ToString()))
            .Prepend(("employeeId", employeeId.ToString())).Prepend(("id", rangeId.ToString())).ToArray());
        return employeeId;
    }

    [Fact]
    public async Task Invitations_link_registered_users_mail_them_resend_and_refuse_bad_addresses()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var registeredEmail = AppFactory.NewEmail("registered");
        await Browser.SignUp(_app, registeredEmail);
        var registered = await _app.User(registeredEmail);

        // The address is invited in upper case, while the lookup uses it as signed up. The row
        // must still be found and linked to the registered user's Id.
        Assert.Equal(HttpStatusCode.Redirect, (await Invite(owner, rangeId, registeredEmail.ToUpperInvariant())).StatusCode);
        Assert.Equal(registered.Id, await _app.Db(db => db.ShootingRangeEmployee
            .Where(e => e.ShootingRangeId == rangeId && e.Email == registeredEmail).Select(e => e.UserId).SingleAsync()));
        await Mailbox.WaitFor(m => m.IsTo(registeredEmail) && m.Subject?.StartsWith("Byl jste přidělen ke střelnici") == true);
        Assert.True(await _app.Audited("EmailSent", registeredEmail));

        var unknownEmail = AppFactory.NewEmail("unknown");
        // Inviting an unregistered address twice keeps a single row with no user and audits the
        // second invite as a resend.
        await Invite(owner, rangeId, unknownEmail);
        await Invite(owner, rangeId, unknownEmail);
        var unknown = await _app.Db(db => db.ShootingRangeEmployee.Where(e => e.Email == unknownEmail).ToListAsync());
        Assert.Single(unknown);
        Assert.Null(unknown[0].UserId);
        Assert.True(await _app.Audited("RangeEmployeeInviteResent", unknownEmail));
        // The page marks such an invitee as not registered.
        Assert.Contains("neregistrován", await owner.Html($"/Ranges/Employees?id={rangeId}"));

        // An OK status means the form came back with the validation message instead of
        // redirecting.
        var bad = await Invite(owner, rangeId, "not-an-address");
        Assert.Equal(HttpStatusCode.OK, bad.StatusCode);
        Assert.Contains("is not a valid e-mail address", await Browser.Text(bad));
        Assert.False(await _app.Db(db => db.ShootingRangeEmployee.AnyAsync(e => e.Email == "not-an-address")));
        // The failed validation is audited under the range id.
        Assert.True(await _app.Audited("RangeEmployeeInviteValidationFailed", rangeId.ToString()));
    }

    [Fact]
    public async Task A_role_is_created_edited_and_assigned_and_gives_exactly_its_permissions_and_the_employee_is_removed()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var employees = $"/Ranges/Employees?id={rangeId}";
        await owner.Post(employees, "/Ranges/Employees?handler=SaveRole", ("id", rangeId.ToString()),
            ("NewRole.Name", "Obsluha"), ("NewRole.P_WeaponsManage", "true"), ("NewRole.P_VisitsRecord", "true"));
        // SingleAsync holds because a new trial range has only this role.
        var roleId = await _app.Db(db => db.ShootingRangeRoles.Where(r => r.ShootingRangeId == rangeId).Select(r => r.Id).SingleAsync());

        var editForm = await Browser.Text(await owner.Post(employees, "/Ranges/Employees?handler=EditRole",
            ("id", rangeId.ToString()), ("roleId", roleId.ToString())));
        Assert.Contains("value=\"Obsluha\"", editForm);
        // The checked attribute may come before or after the name, so either order is accepted.
        Assert.Matches("checked=\"checked\"[^>]*name=\"NewRole.P_WeaponsManage\"|name=\"NewRole.P_WeaponsManage\"[^>]*checked=\"checked\"", editForm);
        Assert.DoesNotMatch("checked=\"checked\"[^>]*name=\"NewRole.P_LaneManage\"|name=\"NewRole.P_LaneManage\"[^>]*checked=\"checked\"", editForm);

        // Posting NewRole.Id renames the existing role instead of creating a new one.
        await owner.Post(employees, "/Ranges/Employees?handler=SaveRole", ("id", rangeId.ToString()), ("NewRole.Id", roleId.ToString()),
            ("NewRole.Name", "Obsluha střelnice"), ("NewRole.P_WeaponsManage", "true"), ("NewRole.P_VisitsRecord", "true"));
        Assert.Equal("Obsluha střelnice", await _app.Db(db => db.ShootingRangeRoles.Where(r => r.Id == roleId).Select(r => r.Name).SingleAsync()));

        var staffEmail = AppFactory.NewEmail("staff");
        var staff = await Browser.SignUp(_app, staffEmail);
        await Invite(owner, rangeId, staffEmail);
        var employeeId = await _app.Db(db => db.ShootingRangeEmployee.Where(e => e.Email == staffEmail).Select(e => e.Id).SingleAsync());
        await owner.Post(employees, "/Ranges/Employees?handler=UpdateRoles", ("id", rangeId.ToString()),
            ("employeeId", employeeId.ToString()), ("selectedRoleIds", roleId.ToString()));

        // The role grants weapon management, so Weapons opens. Lanes needs P_LaneManage, which is
        // not granted, and Employees is refused too; both redirect to AccessDenied.
        Assert.Equal(HttpStatusCode.OK, (await staff.Get($"/Ranges/Weapons?id={rangeId}")).StatusCode);
        Assert.Contains("AccessDenied", (await staff.Get($"/Ranges/Lanes?id={rangeId}")).Headers.Location!.ToString());
        Assert.Contains("AccessDenied", (await staff.Get($"/Ranges/Employees?id={rangeId}")).Headers.Location!.ToString());

        // The employee records a visit, then is removed: the visit stays, without its author.
        var laneId = await LanesTests.SaveLane(_app, owner, rangeId, "Stav Z");
        // The visit is recorded with the role's P_VisitsRecord permission.
        await staff.Post($"/Ranges/Visits?id={rangeId}", "/Ranges/Visits?handler=CreateVisit", ("id", rangeId.ToString()),
            ("NewVisit.VisitorFullName", "Olga Malá"), ("NewVisit.IdentityDocumentType", "Passport"),
            ("NewVisit.IdentityDocumentNumber", "P1"), ("NewVisit.RangeLaneId", laneId.ToString()));
        Assert.True(await _app.Db(db => db.ShootingRangeVisits.AnyAsync(v => v.CreatedByEmployeeId == employeeId)));

        var removed = await owner.Post(employees, "/Ranges/Employees?handler=RemoveEmployee",
            ("id", rangeId.ToString()), ("employeeId", employeeId.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, removed.StatusCode);
        Assert.False(await _app.Db(db => db.ShootingRangeEmployee.AnyAsync(e => e.Id == employeeId)));
        // The visit stays but loses its author reference.
        Assert.True(await _app.Db(db => db.ShootingRangeVisits.AnyAsync(v => v.VisitorFullName == "Olga Malá" && v.CreatedByEmployeeId == null)));
        // After removal, the staff member's browser loses the access the role gave.
        Assert.Contains("AccessDenied", (await staff.Get($"/Ranges/Weapons?id={rangeId}")).Headers.Location!.ToString());
    }
}
