/*
 * Exercises the current visits page: checking visitors in with lanes, range weapons, personal
 * weapons and an instructor; refusing incomplete check-ins; and ending visits with recorded
 * incidents. The static CheckIn helper is reused by the visit log tests to create visits. Every
 * test first gets its own owner and range from the shared AppFactory fixture and builds lanes,
 * weapons and employees through the other test classes' helpers. Results are checked on the
 * rendered page, in the database and in the audit entries.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;

namespace RangeDesk.Tests;

/// <summary>The current visits page: check-in with weapons and instructor, validation, ending with incidents.</summary>
public class VisitsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public VisitsTests(AppFactory app) => _app = app;

    /// <summary>
    /// Posts the CreateVisit handler with a fixed NationalId document type and number. A null
    /// laneId interpolates to an empty string, which the page treats as a missing lane. Pairs in
    /// more are appended after the base fields, so callers can add instructor, range weapon or
    /// indexed PersonalWeapons fields. The response is returned unchecked for the caller to assert.
    /// </summary>
    internal static Task<HttpResponseMessage> CheckIn(Browser browser, Guid rangeId, string visitor, Guid? laneId,
        params (string, string)[] more) =>
        browser.Post($"/Ranges/Visits?id={rangeId}", "/Ranges/Visits?handler=CreateVisit", new[]
        {
            ("id", rangeId.ToString()), ("NewVisit.VisitorFullName", visitor), ("NewVisit.IdentityDocumentType", "NationalId"),
            ("NewVisit.IdentityDocumentNumber", "OP123"), ("NewVisit.RangeLaneId", $"{laneId}")
        }.Concat(more).ToArray());

    [Fact]
    public async Task A_visitor_is_checked_in_with_range_and_personal_weapons_and_an_instructor()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var weapon = await WeaponsTests.AddWeapon(_app, owner, rangeId, "Glock 17");
        var laneId = await LanesTests.SaveLane(_app, owner, rangeId, "Stav 1");
        var instructorEmail = AppFactory.NewEmail("instructor");
        var instructorId = await EmployeesTests.Employ(_app, owner, rangeId, instructorEmail, ("Instruktor", "P_ReservationsInstructor"));

        var form = await owner.Html($"/Ranges/Visits?id={rangeId}");
        // The instructor select lists each employee by email, with the employee id as the option
        // value; that id is what the check-in posts.
        Assert.Contains($"<option value=\"{instructorId}\">{instructorEmail}</option>", form);

        // PersonalWeapons[0] binds the first personal weapon by index. The list is expected to
        // show it as the description followed by the caliber in parentheses.
        var response = await CheckIn(owner, rangeId, "Jan Novák", laneId,
            ("NewVisit.InstructorEmployeeId", instructorId.ToString()), ("NewVisit.SelectedRangeWeaponIds", weapon.ToString()),
            ("NewVisit.PersonalWeapons[0].Description", "Vlastní CZ 75"), ("NewVisit.PersonalWeapons[0].Caliber", "9x19"),
            ("NewVisit.PersonalWeapons[0].SerialNumber", "A1"));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);

        var list = await owner.Html($"/Ranges/Visits?id={rangeId}");
        Assert.Contains("<td>Jan Novák</td>", list);
        Assert.Contains("Glock 17", list);
        Assert.Contains("Vlastní CZ 75 (9x19)", list);
        // The stored visit must carry the posted instructor id.
        Assert.Equal(instructorId, await _app.Db(db => db.ShootingRangeVisits
            .Where(v => v.VisitorFullName == "Jan Novák").Select(v => v.InstructorEmployeeId).SingleAsync()));
    }

    [Fact]
    public async Task A_check_in_without_a_name_or_a_lane_is_refused_and_audited()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        // A failed check-in answers 200 with the page and its validation messages instead of a
        // redirect. The lane is missing here because no lane exists yet and null is posted.
        var noLane = await CheckIn(owner, rangeId, "Jan Novák", null);
        Assert.Equal(HttpStatusCode.OK, noLane.StatusCode);
        Assert.Contains("The RangeLaneId field is required.", await Browser.Text(noLane));

        var laneId = await LanesTests.SaveLane(_app, owner, rangeId, "Stav 1");
        // The empty name is tried only after a lane exists, so this response fails on the name
        // alone.
        var response = await CheckIn(owner, rangeId, "", laneId);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The VisitorFullName field is required.", await Browser.Text(response));
        // Neither attempt may store a visit, and the failed validation leaves an audit entry keyed
        // by the range id.
        Assert.False(await _app.Db(db => db.ShootingRangeVisits.AnyAsync(v => v.ShootingRangeId == rangeId)));
        Assert.True(await _app.Audited("VisitCreateValidationFailed", rangeId.ToString()));
    }

    [Fact]
    public async Task Ending_a_visit_stores_its_incidents_and_an_unknown_visit_is_not_found()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var weapon = await WeaponsTests.AddWeapon(_app, owner, rangeId, "Ruger");
        var laneId = await LanesTests.SaveLane(_app, owner, rangeId, "Stav 1");
        // The check-in result isn't asserted here; the SingleAsync below fails if no visit, or
        // more than one, was stored for the new range.
        await CheckIn(owner, rangeId, "Petr Svoboda", laneId, ("NewVisit.SelectedRangeWeaponIds", weapon.ToString()));
        var visitId = await _app.Db(db => db.ShootingRangeVisits.Where(v => v.ShootingRangeId == rangeId).Select(v => v.Id).SingleAsync());

        // Two incident flags are posted: a rules violation and a weapon malfunction that names the
        // range weapon. IssuesNote carries free text.
        var end = await owner.Post($"/Ranges/Visits?id={rangeId}", "/Ranges/Visits?handler=EndVisit", ("id", rangeId.ToString()),
            ("EndVisit.VisitId", visitId.ToString()), ("EndVisit.IssueOperationalRules", "true"),
            ("EndVisit.IssueWeaponMalfunction", "true"), ("EndVisit.MalfunctionRangeWeaponId", weapon.ToString()),
            ("EndVisit.IssuesNote", "Zaseklá zbraň"));
        Assert.Equal(HttpStatusCode.Redirect, end.StatusCode);
        // An ended visit leaves the current visits list.
        Assert.DoesNotContain("Petr Svoboda", await owner.Html($"/Ranges/Visits?id={rangeId}"));

        // Ordering by Type makes the comparison independent of storage order. Only the malfunction
        // issue holds the weapon id.
        var issues = await _app.Db(db => db.ShootingRangeVisitIssues.Where(i => i.VisitId == visitId).OrderBy(i => i.Type).ToListAsync());
        Assert.Equal(new[] { VisitIssueType.OperationalRulesViolation, VisitIssueType.RangeWeaponMalfunction }, issues.Select(i => i.Type));
        Assert.Null(issues[0].RangeWeaponId);
        Assert.Equal(weapon, issues[1].RangeWeaponId);

        // A random id matches no visit, so ending it answers 404, and the audit entry is keyed by
        // that id.
        var unknown = Guid.NewGuid();
        var missing = await owner.Post($"/Ranges/Visits?id={rangeId}", "/Ranges/Visits?handler=EndVisit",
            ("id", rangeId.ToString()), ("EndVisit.VisitId", unknown.ToString()));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.True(await _app.Audited("VisitEndNotFound", unknown.ToString()));
    }
}
