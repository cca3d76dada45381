/*
 * Exercises three app services resolved from the test host: the e-mail factory, the global role
 * service and the reCAPTCHA validator. Each test opens its own DI scope, so scoped services such
 * as the user manager start fresh. The class shares one AppFactory and therefore one database
 * across all of its tests. The role test mixes browser requests with direct service calls and then
 * reads the audit log. The reCAPTCHA test swaps every client's HTTP handler for an in-memory
 * endpoint, so the verify replies can be scripted.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Email;
using RangeDesk.Services.Interfaces;
using RangeDesk.Services.Security;

namespace RangeDesk.Tests;

/// <summary>E-mail templates, global roles and the reCAPTCHA check, through the app's own services.</summary>
public class ServicesTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public ServicesTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Each_email_factory_message_renders_its_recipient_subject_and_values()
    {
        using var scope = _app.Services.CreateScope();
        var emails = scope.ServiceProvider.GetRequiredService<IEmailFactory>();
        // Bodies are HTML-encoded, so they are decoded first. Otherwise non-ASCII letters or
        // characters in the links could appear as entities, and the Contains checks would miss
        // them.
        string Body(ComposedEmail email) => WebUtility.HtmlDecode(email.HtmlBody);
        var user = new ApplicationUser { Email = "jana@test.local", FullName = "Jana Veselá" };
        // This user has an e-mail address but no full name, so the messages built for it show how
        // the templates cope without a name. The resend body is expected to carry the address.
        var anonymous = new ApplicationUser { Email = "bez.jmena@test.local" };
        // CreatedByUser is set so that the approval mail can show the creator's address.
        var range = new ShootingRange { Name = "Střelnice Hájek", CreatedByUser = user };

        var confirm = await emails.CreateRegistrationConfirmEmailAsync(user, "https://rangedesk.local/confirm?code=abc");
        Assert.Equal(("jana@test.local", "RangeDesk – potvrzení e-mailu"), (confirm.To, confirm.Subject));
        Assert.Contains("Jana Veselá", Body(confirm));
        Assert.Contains("https://rangedesk.local/confirm?code=abc", Body(confirm));
        Assert.Contains("Dokonči registraci", Body(confirm));

        var resend = await emails.CreateResendConfirmEmailAsync(anonymous, "https://rangedesk.local/again");
        Assert.Equal("bez.jmena@test.local", resend.To);
        Assert.Contains("bez.jmena@test.local", Body(resend));
        Assert.Contains("https://rangedesk.local/again", Body(resend));

        var received = await emails.CreateShootingRangeCreationRequestReceivedEmailAsync(user, "Střelnice Hájek");
        Assert.Contains("Střelnice Hájek", received.Subject);
        Assert.Contains("Střelnice Hájek", Body(received));

        // The mail goes to the recipient passed in, not to the range's creator; the creator's
        // address appears in the body instead.
        var forApproval = await emails.CreateNewShootingRangeForApprovalEmailAsync(anonymous, range);
        Assert.Equal("bez.jmena@test.local", forApproval.To);
        Assert.Contains("jana@test.local", Body(forApproval));
        // With no CreatedByUser, the requester line marked by "Žadatel" is left out of the body
        // entirely.
        var noCreator = await emails.CreateNewShootingRangeForApprovalEmailAsync(anonymous, new ShootingRange { Name = "Bez autora" });
        Assert.DoesNotContain("Žadatel", Body(noCreator));

        var approved = await emails.CreateShootingRangeApprovedEmailAsync(user, range);
        Assert.Contains("schválena", approved.Subject);
        Assert.Contains("Střelnice Hájek", Body(approved));

        var rejected = await emails.CreateShootingRangeRejectedEmailAsync(anonymous, range);
        // The subject is checked exactly: the range name is spliced into a fixed sentence.
        Assert.Equal("RangeDesk – střelnice Střelnice Hájek byla zamítnuta", rejected.Subject);
        Assert.Contains("zamítnuta", Body(rejected));
    }

    [Fact]
    public async Task Global_roles_are_added_swapped_and_audited()
    {
        var email = AppFactory.NewEmail("user");
        // A freshly signed-up account holds no administrator role, so the admin list redirects to
        // the access-denied page.
        var browser = await Browser.SignUp(_app, email);
        Assert.Contains("AccessDenied", (await browser.Get("/Ranges/Index")).Headers.Location!.ToString());

        using (var scope = _app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var roles = scope.ServiceProvider.GetRequiredService<IUserRoleService>();
            var user = (await users.FindByEmailAsync(email))!;
            // The third argument names who made the change; the assertions below check only the
            // role and the target user in the audit messages.
            await roles.AddGlobalRoleAsync(user, RoleNames.Admin, "changer-id");
            // Signing in again issues a cookie built after the role was added, which is what lets
            // the next request into the admin list.
            await browser.Post("/Identity/Account/Login", "/Identity/Account/Login", ("Input.Email", email), ("Input.Password", "Heslo123!"));
            Assert.Equal(HttpStatusCode.OK, (await browser.Get("/Ranges/Index")).StatusCode);

            // Replaces the whole set: Admin is removed and User is added. Each change is audited
            // separately, which gives the three messages asserted below.
            await roles.SetGlobalRolesAsync(user, new[] { RoleNames.User });
            Assert.Equal(new[] { RoleNames.User }, await users.GetRolesAsync(user));
        }

        // Read in a fresh scope after the role scope is disposed. The messages are matched
        // exactly, including the ADDED/REMOVED wording.
        var changes = await _app.Db(db => db.AuditLogs.Where(a => a.EventType == "UserRoleChanged")
            .Select(a => a.Message).ToListAsync());
        var userId = (await _app.User(email)).Id;
        Assert.Contains($"Role '{RoleNames.Admin}' was ADDED to user '{userId}'.", changes);
        Assert.Contains($"Role '{RoleNames.Admin}' was REMOVED from user '{userId}'.", changes);
        Assert.Contains($"Role '{RoleNames.User}' was ADDED to user '{userId}'.", changes);
    }

    /// <summary>Answers the verify call in place of the internet.</summary>
    private sealed class VerifyEndpoint : HttpMessageHandler
    {
        /// <summary>
        /// The test sets this before each call. Every request gets 200 OK with this body, so the
        /// validator's parsing alone decides the result.
        /// </summary>
        public string Reply = "";
        /// <summary>
        /// Records each request URI, which lets the test prove when no call was made and what query
        /// was sent.
        /// </summary>
        public List<Uri> Calls { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Reply) });
        }
    }

    [Fact]
    public async Task Recaptcha_accepts_only_a_successful_verify_reply()
    {
        var endpoint = new VerifyEndpoint();
        // A derived host on the same database, with a secret configured and every HttpClient's
        // primary handler replaced by the fake endpoint. Disposing it ends only this host.
        using var app = _app.WithWebHostBuilder(b =>
        {
            b.UseSetting("GoogleReCaptcha:SecretKey", "test-secret");
            b.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => endpoint)));
        });
        using var scope = app.Services.CreateScope();
        var recaptcha = scope.ServiceProvider.GetRequiredService<IRecaptchaValidator>();

        // A whitespace-only token is refused before any request is sent, as the empty call list
        // checked below confirms.
        Assert.False(await recaptcha.IsValidAsync(" ", "127.0.0.1"));
        // Built directly with empty configuration, so it has no secret key and must answer false
        // without calling out.
        var noSecret = new GoogleRecaptchaValidator(scope.ServiceProvider.GetRequiredService<IHttpClientFactory>(), new ConfigurationBuilder().Build());
        Assert.False(await noSecret.IsValidAsync("token", "127.0.0.1"));
        Assert.Empty(endpoint.Calls);

        endpoint.Reply = "{\"success\": true}";
        Assert.True(await recaptcha.IsValidAsync("token-1", "127.0.0.1"));
        // Single() also proves that exactly one call has happened so far. The secret and the token
        // travel in the query string.
        Assert.Contains("secret=test-secret&response=token-1", endpoint.Calls.Single().Query);

        endpoint.Reply = "{\"success\": false, \"error-codes\": [\"invalid-input-response\"]}";
        Assert.False(await recaptcha.IsValidAsync("token-2", "127.0.0.1"));
        // A reply that is not JSON still yields false rather than an exception.
        endpoint.Reply = "<html>Service Unavailable</html>";
        Assert.False(await recaptcha.IsValidAsync("token-3", "127.0.0.1"));
    }
}
