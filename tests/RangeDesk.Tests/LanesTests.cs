/*
 * Drives the lanes page as an owner's browser and checks the stored lanes, the page text and the
 * audit entries. It also tests the refusal of a nameless lane and of a fourth lane on Basic, while
 * a lane that already exists can still be edited. LaneFields builds the form for every post.
 * SaveLane is internal so other test classes can create a lane. The last test calls
 * RangeLane.IsInSeason directly, with no app involved.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;

namespace RangeDesk.Tests;

/// <summary>The lanes page: create, edit, delete, the Basic limit, and the season rule.</summary>
public class LanesTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public LanesTests(AppFactory app) => _app = app;

    /// <summary>
    /// Builds the save form. Guid.Empty as the id means a new lane. Length, direction and cover are
    /// fixed values. The season flag is "true" only when a start month is given, missing months go
    /// as empty strings, and each weapon adds its own AllowedWeaponIds entry.
    /// </summary>
    private static (string, string)[] LaneFields(Guid rangeId, Guid laneId, string name, IEnumerable<Guid> weapons,
        int? seasonStart = null, int? seasonEnd = null) =>
        new[]
        {
            ("Input.Id", laneId.ToString()), ("Input.RangeId", rangeId.ToString()), ("Input.Name", name),
            ("Input.LengthMeters", "25"), ("Input.Direction", "sever"), ("Input.IsCovered", "true"),
            ("Input.HasSeasonRestriction", seasonStart != null ? "true" : "false"),
            ("Input.SeasonStartMonth", seasonStart?.ToString() ?? ""), ("Input.SeasonEndMonth", seasonEnd?.ToString() ?? "")
        }.Concat(weapons.Select(w => ("Input.AllowedWeaponIds", w.ToString()))).ToArray();

    /// <summary>Creates a lane through the page; the range must be the one in the session.</summary>
    internal static async Task<Guid> SaveLane(AppFactory app, Browser owner, Guid rangeId, string name, params Guid[] weapons)
    {
        // The form is posted without a range in the query string, which is why the range must
        // already be the session's. A redirect means the lane was saved.
        var response = await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, Guid.Empty, name, weapons));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // SingleAsync expects the name to be unique within the range.
        return await app.Db(db => db.RangeLanes.Where(l => l.ShootingRangeId == rangeId && l.Name == name).Select(l => l.Id).SingleAsync());
    }

    /// <summary>
    /// Loads the lane untracked together with its allowed weapons, so each read sees the current
    /// database state.
    /// </summary>
    private Task<RangeLane> Lane(Guid id) =>
        _app.Db(db => db.RangeLanes.AsNoTracking().Include(l => l.AllowedWeapons).SingleAsync(l => l.Id == id));

    [Fact]
    public async Task A_lane_is_created_with_weapons_and_season_edited_and_deleted()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var w1 = await WeaponsTests.AddWeapon(_app, owner, rangeId, "Glock 19");
        var w2 = await WeaponsTests.AddWeapon(_app, owner, rangeId, "CZ 457");
        var w3 = await WeaponsTests.AddWeapon(_app, owner, rangeId, "AR-15");

        // November to February is a season that wraps over the year's end.
        await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, Guid.Empty, "Stav 1", new[] { w1, w2 }, 11, 2));
        var laneId = await _app.Db(db => db.RangeLanes.Where(l => l.ShootingRangeId == rangeId).Select(l => l.Id).SingleAsync());
        var lane = await Lane(laneId);
        // The database gives no order for allowed weapons, so both sides are sorted; the list
        // regex below likewise accepts either order.
        Assert.Equal(new[] { w1, w2 }.OrderBy(x => x), lane.AllowedWeapons.Select(a => a.RangeWeaponId).OrderBy(x => x));
        Assert.Equal((11, 2), (lane.SeasonStartMonth!.Value, lane.SeasonEndMonth!.Value));
        var list = await owner.Html($"/Ranges/Lanes?id={rangeId}");
        Assert.Matches("<td>(Glock 19, CZ 457|CZ 457, Glock 19)</td>", list);
        Assert.Contains("Střelecký stav byl uložen.", list);
        Assert.Contains("value=\"Stav 1\"", await owner.Html($"/Ranges/Lanes?id={rangeId}&laneId={laneId}"));

        // The edit sends no season months and only w3. It replaces the allowed weapons, turns the
        // season restriction off and clears both months.
        var edited = await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, laneId, "Stav 1B", new[] { w3 }));
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        lane = await Lane(laneId);
        Assert.Equal("Stav 1B", lane.Name);
        Assert.Equal(new[] { w3 }, lane.AllowedWeapons.Select(a => a.RangeWeaponId));
        Assert.False(lane.HasSeasonRestriction);
        Assert.Null(lane.SeasonStartMonth);
        Assert.Null(lane.SeasonEndMonth);

        // Deleting is audited under the lane's id.
        await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Delete", ("rangeId", rangeId.ToString()), ("laneId", laneId.ToString()));
        Assert.False(await _app.Db(db => db.RangeLanes.AnyAsync(l => l.Id == laneId)));
        Assert.True(await _app.Audited("RangeLaneDeleted", laneId.ToString()));
    }

    [Fact]
    public async Task A_lane_with_an_empty_name_is_refused_and_audited()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        // An empty name redisplays the form with OK, stores no lane and audits the failure under
        // the range id.
        var response = await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, Guid.Empty, "", Array.Empty<Guid>()));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The Name field is required.", await Browser.Text(response));
        Assert.False(await _app.Db(db => db.RangeLanes.AnyAsync(l => l.ShootingRangeId == rangeId)));
        Assert.True(await _app.Audited("RangeLaneSaveValidationFailed", rangeId.ToString()));
    }

    [Fact]
    public async Task On_the_basic_plan_a_fourth_lane_is_refused_while_the_three_can_still_be_edited()
    {
        var ownerEmail = AppFactory.NewEmail("owner");
        var owner = await Browser.SignUp(_app, ownerEmail);
        var rangeId = await _app.CreateRange(await _app.User(ownerEmail));
        // A paid Basic proforma puts the range on the Basic plan; the Weapons page opening
        // confirms the owner can use the range.
        await _app.BasicProforma(rangeId, pay: true);
        Assert.Equal(HttpStatusCode.OK, (await owner.Get($"/Ranges/Weapons?id={rangeId}")).StatusCode);

        var first = await SaveLane(_app, owner, rangeId, "Stav 1");
        await SaveLane(_app, owner, rangeId, "Stav 2");
        await SaveLane(_app, owner, rangeId, "Stav 3");

        // The three-lane limit refuses a fourth new lane and audits the hit under the range id.
        var fourth = await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, Guid.Empty, "Stav 4", Array.Empty<Guid>()));
        Assert.Contains("Pro tarif Basic je povoleno maximálně 3 střelecké stavy.", await Browser.Text(fourth));
        Assert.Equal(3, await _app.Db(db => db.RangeLanes.CountAsync(l => l.ShootingRangeId == rangeId)));
        Assert.True(await _app.Audited("RangeLaneBasicLimitHit", rangeId.ToString()));

        // Editing an existing lane at the limit still redirects, so the limit counts only new
        // lanes.
        var edit = await owner.Post("/Ranges/Lanes", "/Ranges/Lanes?handler=Save", LaneFields(rangeId, first, "Stav 1 krytý", Array.Empty<Guid>()));
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        Assert.Equal("Stav 1 krytý", (await Lane(first)).Name);
    }

    [Fact]
    public void Season_rule_plain_wrapping_single_month_and_off()
    {
        // Both ends are inclusive: 1 April and 30 September are in season, 1 October is not.
        var plain = new RangeLane { HasSeasonRestriction = true, SeasonStartMonth = 4, SeasonEndMonth = 9 };
        Assert.True(plain.IsInSeason(new DateTime(2026, 4, 1)));
        Assert.True(plain.IsInSeason(new DateTime(2026, 9, 30)));
        Assert.False(plain.IsInSeason(new DateTime(2026, 10, 1)));

        // A start after the end wraps: December and February are in season, March and October are
        // not.
        var winter = new RangeLane { HasSeasonRestriction = true, SeasonStartMonth = 11, SeasonEndMonth = 2 };
        Assert.True(winter.IsInSeason(new DateTime(2026, 12, 15)));
        Assert.True(winter.IsInSeason(new DateTime(2027, 2, 28)));
        Assert.False(winter.IsInSeason(new DateTime(2027, 3, 1)));
        Assert.False(winter.IsInSeason(new DateTime(2026, 10, 31)));

        // Equal start and end months allow just that month.
        var single = new RangeLane { HasSeasonRestriction = true, SeasonStartMonth = 7, SeasonEndMonth = 7 };
        Assert.True(single.IsInSeason(new DateTime(2026, 7, 10)));
        Assert.False(single.IsInSeason(new DateTime(2026, 8, 1)));

        // With the restriction off, the months are ignored and any date is in season.
        Assert.True(new RangeLane { HasSeasonRestriction = false, SeasonStartMonth = 7, SeasonEndMonth = 7 }.IsInSeason(new DateTime(2026, 1, 1)));
    }
}
