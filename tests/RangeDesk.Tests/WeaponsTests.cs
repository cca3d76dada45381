/*
 * Tests the weapons page of a range: adding, listing, searching by serial number, filtering by
 * status, toggling, deleting and rejecting weapons. Each action goes through an owner's browser
 * session and is then checked in the database and the audit entries. The static AddWeapon helper
 * is shared with the visit and log tests; it posts the Add form and looks up the new weapon's id
 * by range and name. Each test starts from a new owner and range, and the last test uses two
 * owners to check that one range can't touch another range's weapon.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace RangeDesk.Tests;

/// <summary>The weapons page of a range whose owner started the trial.</summary>
public class WeaponsTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public WeaponsTests(AppFactory app) => _app = app;

    /// <summary>
    /// Posts an active Pistole with caliber 9x19 and asserts the redirect of a successful add. The
    /// id is looked up by range and name with SingleAsync, so adding a second weapon of the same
    /// name to one range makes the lookup throw.
    /// </summary>
    internal static async Task<Guid> AddWeapon(AppFactory app, Browser owner, Guid rangeId, string name, string serial = "SN1")
    {
        var response = await owner.Post($"/Ranges/Weapons?id={rangeId}", "/Ranges/Weapons?handler=Add", ("id", rangeId.ToString()),
            ("Input.Name", name), ("Input.Category", "Pistole"), ("Input.Caliber", "9x19"), ("Input.SerialNumber", serial), ("Input.IsActive", "true"));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await app.Db(db => db.RangeWeapons.Where(w => w.ShootingRangeId == rangeId && w.Name == name).Select(w => w.Id).SingleAsync());
    }

    [Fact]
    public async Task Weapons_are_added_listed_searched_filtered_and_toggled()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var glock = await AddWeapon(_app, owner, rangeId, "Glock 17", "GL-001");
        await AddWeapon(_app, owner, rangeId, "CZ Shadow 2", "CZ-777");

        var list = await owner.Html($"/Ranges/Weapons?id={rangeId}");
        Assert.Contains("Glock 17", list);
        Assert.Contains("CZ Shadow 2", list);

        // Search matches part of the serial number: CZ-7 hits CZ-777 and not GL-001, and neither
        // name contains it.
        var searched = await owner.Html($"/Ranges/Weapons?id={rangeId}&Search=CZ-7");
        Assert.Contains("CZ Shadow 2", searched);
        Assert.DoesNotContain("Glock 17", searched);

        // The same weaponId pair is posted twice: the first toggle deactivates the Glock and the
        // second restores it.
        var toggle = ("weaponId", glock.ToString());
        await owner.Post($"/Ranges/Weapons?id={rangeId}", "/Ranges/Weapons?handler=ToggleStatus", ("id", rangeId.ToString()), toggle);
        Assert.False(await _app.Db(db => db.RangeWeapons.Where(w => w.Id == glock).Select(w => w.IsActive).SingleAsync()));
        // Status=inactive lists only deactivated weapons, and Status=active lists only active
        // ones.
        var inactive = await owner.Html($"/Ranges/Weapons?id={rangeId}&Status=inactive");
        Assert.Contains("Glock 17", inactive);
        Assert.DoesNotContain("CZ Shadow 2", inactive);
        Assert.DoesNotContain("Glock 17", await owner.Html($"/Ranges/Weapons?id={rangeId}&Status=active"));

        await owner.Post($"/Ranges/Weapons?id={rangeId}", "/Ranges/Weapons?handler=ToggleStatus", ("id", rangeId.ToString()), toggle);
        Assert.True(await _app.Db(db => db.RangeWeapons.Where(w => w.Id == glock).Select(w => w.IsActive).SingleAsync()));
        // Toggling is audited with the weapon id as the key.
        Assert.True(await _app.Audited("WeaponStatusToggled", glock.ToString()));
    }

    [Fact]
    public async Task A_weapon_that_a_lane_allows_and_a_past_visit_used_is_deleted_and_the_history_stays()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var weapon = await AddWeapon(_app, owner, rangeId, "Ruger 10/22");
        // SaveLane is given the weapon, so the lane allows it before the visit uses it.
        var laneId = await LanesTests.SaveLane(_app, owner, rangeId, "Stav A", weapon);
        // The visit is posted directly rather than through CheckIn so the range weapon is
        // attached; its result isn't asserted.
        await owner.Post($"/Ranges/Visits?id={rangeId}", "/Ranges/Visits?handler=CreateVisit", ("id", rangeId.ToString()),
            ("NewVisit.VisitorFullName", "Karel Dědek"), ("NewVisit.IdentityDocumentType", "NationalId"),
            ("NewVisit.IdentityDocumentNumber", "987"), ("NewVisit.RangeLaneId", laneId.ToString()),
            ("NewVisit.SelectedRangeWeaponIds", weapon.ToString()));

        var deleted = await owner.Post($"/Ranges/Weapons?id={rangeId}", "/Ranges/Weapons?handler=Delete",
            ("id", rangeId.ToString()), ("weaponId", weapon.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.DoesNotContain("Ruger 10/22", await owner.Html($"/Ranges/Weapons?id={rangeId}"));
        // Delete removes the weapon row but keeps the lane and the visit. The visit's weapon entry
        // stays marked as a range weapon, with its RangeWeaponId cleared to null.
        Assert.False(await _app.Db(db => db.RangeWeapons.AnyAsync(w => w.Id == weapon)));
        Assert.True(await _app.Db(db => db.RangeLanes.AnyAsync(l => l.Id == laneId)));
        Assert.True(await _app.Db(db => db.ShootingRangeVisits
            .AnyAsync(v => v.VisitorFullName == "Karel Dědek" && v.Weapons.Any(w => w.IsRangeWeapon && w.RangeWeaponId == null))));
        Assert.True(await _app.Audited("WeaponDeleted", weapon.ToString()));
    }

    [Fact]
    public async Task An_add_with_an_empty_name_shows_the_messages_stores_nothing_and_is_audited()
    {
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        // Name is empty and no Input.IsActive is posted. The page answers 200 with the validation
        // message instead of redirecting, stores no weapon, and audits the failure keyed by the
        // range id.
        var response = await owner.Post($"/Ranges/Weapons?id={rangeId}", "/Ranges/Weapons?handler=Add", ("id", rangeId.ToString()),
            ("Input.Name", ""), ("Input.Category", "Puška"), ("Input.Caliber", ".22"), ("Input.SerialNumber", "X"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The Name field is required.", await Browser.Text(response));
        Assert.False(await _app.Db(db => db.RangeWeapons.AnyAsync(w => w.ShootingRangeId == rangeId)));
        Assert.True(await _app.Audited("WeaponCreateValidationFailed", rangeId.ToString()));
    }

    [Fact]
    public async Task A_weapon_of_another_range_is_not_found()
    {
        // The foreign weapon belongs to another owner's range; the second owner posts its id to
        // their own range's page.
        var (other, otherRange, _) = await _app.OwnerWithTrial();
        var foreign = await AddWeapon(_app, other, otherRange, "Cizí zbraň");
        var (owner, rangeId, _) = await _app.OwnerWithTrial();

        // Both Delete and ToggleStatus must answer 404 for a weapon outside the posted range.
        foreach (var handler in new[] { "Delete", "ToggleStatus" })
        {
            var response = await owner.Post($"/Ranges/Weapons?id={rangeId}", $"/Ranges/Weapons?handler={handler}",
                ("id", rangeId.ToString()), ("weaponId", foreign.ToString()));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
        // The foreign weapon stays stored and active, and the refusal is audited keyed by its id.
        Assert.True(await _app.Db(db => db.RangeWeapons.AnyAsync(w => w.Id == foreign && w.IsActive)));
        Assert.True(await _app.Audited("WeaponNotFound", foreign.ToString()));
    }
}
