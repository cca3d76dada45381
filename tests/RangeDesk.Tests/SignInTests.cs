/*
 * Drives the Identity and range pages end to end through Browser clients that keep cookies and do
 * not follow redirects. The first test follows one invited address through a rejected
 * registration, a sign-up in different letter case, e-mail confirmation read from the local
 * Maildir, logout, and a failed and then a successful login. The second test seeds ranges straight
 * into the database. It compares what an owner and an administrator see on the accessible list and
 * the admin list, and checks the audit entries those views write.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;

namespace RangeDesk.Tests;

/// <summary>Signing in on the Identity pages, picking a range, and the administrator's list of ranges.</summary>
public class SignInTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public SignInTests(AppFactory app) => _app = app;

    [Fact]
    public async Task An_invited_address_registers_with_its_name_confirms_its_email_logs_out_and_logs_in_again()
    {
        // A signed-in owner whose range runs the trial; its employee page sends the invitation.
        var (owner, rangeId, _) = await _app.OwnerWithTrial();
        var email = AppFactory.NewEmail("user");
        await owner.Post($"/Ranges/Employees?id={rangeId}", "/Ranges/Employees?handler=InviteEmployee",
            ("id", rangeId.ToString()), ("InviteInput.Email", email));

        // A new anonymous client posts the form with an empty full name. The page answers with the
        // validation message, and no account row appears.
        var noName = await new Browser(_app).Post("/Identity/Account/Register", "/Identity/Account/Register",
            ("Input.FullName", ""), ("Input.Email", email), ("Input.Password", "Heslo123!"), ("Input.ConfirmPassword", "Heslo123!"));
        Assert.Contains("Zadej jméno a příjmení.", await Browser.Text(noName));
        // Users are looked up by NormalizedEmail, the upper-cased form, so this check holds for
        // either casing.
        Assert.False(await _app.Db(db => db.Users.AnyAsync(u => u.NormalizedEmail == email.ToUpperInvariant())));

        // The invitation stored the address lower-cased; the account is registered in capitals.
        email = email.ToUpperInvariant();
        var browser = await Browser.SignUp(_app, email, "Věra Pokorná");
        // The range shows up for the new account, so the invitation was matched to it despite the
        // different casing.
        Assert.Contains($"/Ranges/Weapons?id={rangeId}", await browser.Html("/Ranges/Accessable"));
        Assert.Contains("Věra Pokorná", await owner.Html($"/Ranges/Employees?id={rangeId}"));

        // Polls the Maildir until the confirmation arrives. IsTo compares addresses ignoring case,
        // so the upper-cased address still matches.
        var mail = await Mailbox.WaitFor(m => m.IsTo(email) && m.Subject == "RangeDesk – potvrzení e-mailu");
        // Takes the first href in the HTML. Its value is entity-decoded because characters such as
        // & are written as &amp; inside attributes.
        var link = WebUtility.HtmlDecode(Regex.Match(mail.HtmlBody!, "href=\"([^\"]+)\"").Groups[1].Value);
        Assert.Equal(HttpStatusCode.OK, (await browser.Get(link)).StatusCode);
        Assert.True((await _app.User(email)).EmailConfirmed);

        // Logout is posted with a token taken from the accessible page, which the signed-in
        // browser can load.
        await browser.Post("/Ranges/Accessable", "/Identity/Account/Logout", ("returnUrl", "/"));
        var signedOut = await browser.Get("/Ranges/Accessable");
        // Without the cookie, the page redirects to login instead of rendering.
        Assert.Equal(HttpStatusCode.Redirect, signedOut.StatusCode);
        Assert.Contains("/Identity/Account/Login", signedOut.Headers.Location!.ToString());

        var wrong = await browser.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", email), ("Input.Password", "Spatne123!"));
        Assert.Contains("Invalid login attempt", await Browser.Text(wrong));

        var login = await browser.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", email), ("Input.Password", "Heslo123!"));
        // A successful login redirects, and the page that follows shows the account's address,
        // proving the new cookie works.
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Contains(email, await browser.Html("/Ranges/Accessable"));
    }

    [Fact]
    public async Task Accessable_lists_the_approved_ranges_of_an_employee_and_every_approved_range_for_an_administrator()
    {
        var ownerEmail = AppFactory.NewEmail("owner");
        var owner = await Browser.SignUp(_app, ownerEmail);
        var ownerUser = await _app.User(ownerEmail);
        // Appends six hex characters so the names stay unique in the database shared by every test
        // of this class.
        string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..6];
        var (mine, pending, others) = (Unique("Moje schválená"), Unique("Moje čekající"), Unique("Cizí"));
        var mineId = await _app.CreateRange(ownerUser, name: mine);
        // Pending and owned by the same user, this range checks that status, not ownership, hides
        // it.
        await _app.CreateRange(ownerUser, ShootingRangeStatus.Pending, pending);
        var otherEmail = AppFactory.NewEmail("other");
        await Browser.SignUp(_app, otherEmail);
        // Approved but owned by someone else, so only an administrator sees it.
        await _app.CreateRange(await _app.User(otherEmail), name: others);

        var page = await owner.Html("/Ranges/Accessable");
        Assert.Contains(mine, page);
        Assert.Contains($"/Ranges/Weapons?id={mineId}", page);
        Assert.DoesNotContain(pending, page);
        Assert.DoesNotContain(others, page);
        // The view is audited with the listed range id in its message or data.
        Assert.True(await _app.Audited("ShootingRangeAccessableShown", mineId.ToString()));

        var adminEmail = AppFactory.NewEmail("admin");
        var admin = await Browser.SignUp(_app, adminEmail);
        await _app.MakeAdmin(adminEmail);
        // Signing in again puts the administrator role, added after sign-up, into the cookie.
        await admin.Post("/Identity/Account/Login", "/Identity/Account/Login",
            ("Input.Email", adminEmail), ("Input.Password", "Heslo123!"));
        var adminPage = await admin.Html("/Ranges/Accessable");
        Assert.Contains(mine, adminPage);
        Assert.Contains(others, adminPage);
        // Even an administrator's lists omit pending ranges.
        Assert.DoesNotContain(pending, adminPage);

        var index = await admin.Html("/Ranges/Index");
        Assert.Contains(mine, index);
        Assert.Contains(others, index);
        Assert.DoesNotContain(pending, index);
        Assert.True(await _app.Audited("ShootingRangeAdminListViewed"));

        // The owner, who lacks the role, is redirected away from the admin list.
        var refused = await owner.Get("/Ranges/Index");
        Assert.Contains("/Identity/Account/AccessDenied", refused.Headers.Location!.ToString());
    }
}
