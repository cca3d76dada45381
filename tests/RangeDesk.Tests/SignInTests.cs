using System.Net;
using RangeDesk.Data.Entities;

namespace RangeDesk.Tests;

/// <summary>Signing in on the Identity pages, picking a range, and the administrator's list of ranges.</summary>
public class SignInTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public SignInTests(AppFactory app) => _app = app;

    [Fact]
    public async Task A_new_account_registers_logs_out_and_logs_in_again()
    {
        var email = AppFactory.NewEmail("user");
        var browser = await Browser.SignUp(_app, email);
        Assert.Contains(email, await browser.Html("/Ranges/Accessable"));

        await browser.Post("/Ranges/Accessable", "/Identity/Account/Logout", ("returnUrl", "/"));
        var signedOut = await browser.Get("/Ranges/Accessable");
        Assert.Equal(HttpStatusCode.Redirect, signedOut.StatusCode);
        Assert.Contains("/Identity/Account/Login", signedOut.Headers.Location!.ToString());

        var wrong = await browser.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", email), ("Input.Password", "Spatne123!"));
        Assert.Contains("Invalid login attempt", await Browser.Text(wrong));

        var login = await browser.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", email), ("Input.Password", "Heslo123!"));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Contains(email, await browser.Html("/Ranges/Accessable"));
    }

    [Fact]
    public async Task Accessable_lists_the_approved_ranges_of_an_employee_and_every_approved_range_for_an_administrator()
    {
        var ownerEmail = AppFactory.NewEmail("owner");
        var owner = await Browser.SignUp(_app, ownerEmail);
        var ownerUser = await _app.User(ownerEmail);
        var mine = await _app.CreateRange(ownerUser, name: "Moje schválená " + Guid.NewGuid().ToString("N")[..6]);
        var pending = await _app.CreateRange(ownerUser, ShootingRangeStatus.Pending, "Moje čekající " + Guid.NewGuid().ToString("N")[..6]);
        var otherEmail = AppFactory.NewEmail("other");
        await Browser.SignUp(_app, otherEmail);
        var others = await _app.CreateRange(await _app.User(otherEmail), name: "Cizí " + Guid.NewGuid().ToString("N")[..6]);

        string Name(Guid id) => _app.Db(db => Task.FromResult(db.ShootingRange.Single(r => r.Id == id).Name)).Result;

        var page = await owner.Html("/Ranges/Accessable");
        Assert.Contains(Name(mine), page);
        Assert.Contains($"/Ranges/Weapons?id={mine}", page);
        Assert.DoesNotContain(Name(pending), page);
        Assert.DoesNotContain(Name(others), page);
        Assert.True(await _app.Audited("ShootingRangeAccessableShown", mine.ToString()));

        var adminEmail = AppFactory.NewEmail("admin");
        var admin = await Browser.SignUp(_app, adminEmail);
        await _app.MakeAdmin(adminEmail);
        await admin.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", adminEmail), ("Input.Password", "Heslo123!"));
        var adminPage = await admin.Html("/Ranges/Accessable");
        Assert.Contains(Name(mine), adminPage);
        Assert.Contains(Name(others), adminPage);
        Assert.DoesNotContain(Name(pending), adminPage);

        var index = await admin.Html("/Ranges/Index");
        Assert.Contains(Name(mine), index);
        Assert.Contains(Name(others), index);
        Assert.DoesNotContain(Name(pending), index);
        Assert.True(await _app.Audited("ShootingRangeAdminListViewed"));

        var refused = await owner.Get("/Ranges/Index");
        Assert.Contains("/Identity/Account/AccessDenied", refused.Headers.Location!.ToString());
    }
}
