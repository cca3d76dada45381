/*
 * Checks range subscriptions through the subscription page and through the permission service that
 * range pages rest on, plus plan price arithmetic. Page tests sign up an owner and seed a range
 * directly with no subscription. They post forms through Browser and read the range back with a
 * no-tracking query, so each check sees the stored row. The permission test calls the service
 * in-process through Has, which fakes the HTTP context and the session. It then moves one range
 * from no subscription to a paid Basic plan while another range runs the Pro trial.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Security;

namespace RangeDesk.Tests;

/// <summary>The subscription page, the permission rules every range page rests on, and plan prices.</summary>
public class SubscriptionTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public SubscriptionTests(AppFactory app) => _app = app;

    /// <summary>
    /// Each call creates a new account and an approved range that it owns as owner employee, with
    /// no subscription yet.
    /// </summary>
    private async Task<(Browser Browser, Guid RangeId)> OwnerWithNewRange()
    {
        var email = AppFactory.NewEmail("owner");
        var browser = await Browser.SignUp(_app, email);
        return (browser, await _app.CreateRange(await _app.User(email)));
    }

    /// <summary>
    /// Opens a new scope per call and reads without tracking, so the values come from the database
    /// rather than from an entity loaded earlier.
    /// </summary>
    private Task<ShootingRange> Range(Guid id) => _app.Db(db => db.ShootingRange.AsNoTracking().SingleAsync(r => r.Id == id));

    [Fact]
    public async Task The_trial_starts_once_on_the_pro_plan_for_three_months()
    {
        var (owner, rangeId) = await OwnerWithNewRange();
        var page = await owner.Html($"/Ranges/Subscription?id={rangeId}");
        Assert.Contains("Žádné předplatné", page);

        await owner.Post($"/Ranges/Subscription?id={rangeId}", "/Ranges/Subscription?handler=StartTrial", ("id", rangeId.ToString()));
        var range = await Range(rangeId);
        Assert.Equal(SubscriptionStatus.Trial, range.SubscriptionStatus);
        Assert.Equal(SubscriptionPlan.Pro, range.SubscriptionPlan);
        // Both bounds are read after the request finished. The stored end must therefore not
        // exceed now plus three months, and it may lag that by up to five minutes.
        Assert.InRange(range.SubscriptionValidToUtc!.Value, DateTime.UtcNow.AddMonths(3).AddMinutes(-5), DateTime.UtcNow.AddMonths(3));
        Assert.Contains("Zkušební období", await owner.Html($"/Ranges/Subscription?id={rangeId}"));
        Assert.Equal(HttpStatusCode.OK, (await owner.Get($"/Ranges/Weapons?id={rangeId}")).StatusCode);

        // Starting again is refused but still redirects. The end date stays as before, and the
        // denial is audited.
        var again = await owner.Post($"/Ranges/Subscription?id={rangeId}", "/Ranges/Subscription?handler=StartTrial", ("id", rangeId.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
        Assert.Equal(range.SubscriptionValidToUtc, (await Range(rangeId)).SubscriptionValidToUtc);
        Assert.True(await _app.Audited("SubscriptionTrialStartDeniedAlreadyActive", rangeId.ToString()));
    }

    [Fact]
    public async Task Settings_are_validated_saved_shown_and_auto_renew_can_be_cancelled()
    {
        var (owner, rangeId) = await OwnerWithNewRange();
        var form = $"/Ranges/Subscription?id={rangeId}&mode=edit";
        Assert.Contains("Souhlasím s obchodními podmínkami", await owner.Html(form));

        // Plan and auto-renew are sent, but no billing period and no terms acceptance. This
        // produces both validation messages and leaves the row unchanged.
        var invalid = await owner.Post(form, "/Ranges/Subscription?handler=SaveSettings",
            ("id", rangeId.ToString()), ("SelectedSubscriptionPlan", "Pro"), ("AutoRenew", "true"));
        var text = await Browser.Text(invalid);
        Assert.Contains("Vyber, zda chceš měsíční nebo roční předplatné.", text);
        Assert.Contains("Pro nastavení předplatného je potřeba odsouhlasit obchodní podmínky.", text);
        var unchanged = await Range(rangeId);
        Assert.Null(unchanged.SubscriptionPlanPreference);
        Assert.False(unchanged.AutoRenewSubscription);
        Assert.True(await _app.Audited("SubscriptionSettingsValidationFailed", rangeId.ToString()));

        // A complete form saves the preferences and redirects; the summary page then shows them.
        var saved = await owner.Post(form, "/Ranges/Subscription?handler=SaveSettings", ("id", rangeId.ToString()),
            ("SelectedSubscriptionPlan", "Pro"), ("SelectedBillingPeriod", "Yearly"), ("AutoRenew", "true"), ("AcceptTerms", "true"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var range = await Range(rangeId);
        Assert.Equal(SubscriptionPlan.Pro, range.SubscriptionPlanPreference);
        Assert.Equal(BillingPeriod.Yearly, range.BillingPeriodPreference);
        Assert.True(range.AutoRenewSubscription);
        Assert.True(range.SubscriptionTermsAccepted);
        var shown = await owner.Html($"/Ranges/Subscription?id={rangeId}");
        Assert.Contains("roční", shown);
        Assert.Contains("odsouhlaseny", shown);

        // Cancelling turns auto-renew off and sets the cancelled flag.
        await owner.Post($"/Ranges/Subscription?id={rangeId}", "/Ranges/Subscription?handler=Cancel", ("id", rangeId.ToString()));
        range = await Range(rangeId);
        Assert.False(range.AutoRenewSubscription);
        Assert.True(range.SubscriptionCancelled);
        Assert.True(await _app.Audited("SubscriptionAutoRenewCancelled", rangeId.ToString()));
    }

    [Fact]
    public async Task A_user_who_is_not_an_employee_is_refused_and_the_refusal_is_audited()
    {
        var (_, rangeId) = await OwnerWithNewRange();
        var strangerEmail = AppFactory.NewEmail("stranger");
        var stranger = await Browser.SignUp(_app, strangerEmail);
        var strangerId = (await _app.User(strangerEmail)).Id;

        var view = await stranger.Get($"/Ranges/Subscription?id={rangeId}");
        Assert.Contains("/Identity/Account/AccessDenied", view.Headers.Location!.ToString());
        // The token is taken from the accessible page, because the subscription page redirects
        // this user and so has no form to read a token from.
        var start = await stranger.Post("/Ranges/Accessable", "/Ranges/Subscription?handler=StartTrial", ("id", rangeId.ToString()));
        Assert.Contains("/Identity/Account/AccessDenied", start.Headers.Location!.ToString());

        // The refused post left the range without a subscription, and the audit entry carries the
        // stranger's id.
        Assert.Equal(SubscriptionStatus.None, (await Range(rangeId)).SubscriptionStatus);
        Assert.True(await _app.Audited("SubscriptionAccessDenied", strangerId));
    }

    /// <summary>Asks the app's permission service as the given user would, with the range chosen in the session.</summary>
    private async Task<bool> Has(string userId, Guid rangeId, ShootingRangePermission permission)
    {
        using var scope = _app.Services.CreateScope();
        var services = scope.ServiceProvider;
        // The principal carries only the user id, as a NameIdentifier claim.
        var context = new DefaultHttpContext
        {
            RequestServices = services,
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId) }, "test"))
        };
        // An in-memory distributed cache backs a session that is new and allowed to be
        // established, so a range id can be stored without session middleware.
        var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        context.Features.Set<ISessionFeature>(new SessionFeature
        {
            Session = new DistributedSession(cache, "test", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1),
                () => true, NullLoggerFactory.Instance, true)
        });
        // The scoped accessor is set before the range is chosen and the check runs, so both of
        // those steps read this context and its session.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        services.GetRequiredService<RangeContextService>().SetCurrentRangeId(rangeId);
        return await services.GetRequiredService<IRangePermissionService>().HasAsync(permission);
    }

    [Fact]
    public async Task Permission_rules_admin_subscription_plan_owner_and_role_union()
    {
        // No active subscription: only the subscription itself may be managed, even by the owner.
        var ownerEmail = AppFactory.NewEmail("owner");
        var owner = await Browser.SignUp(_app, ownerEmail);
        var ownerUser = await _app.User(ownerEmail);
        var basicRange = await _app.CreateRange(ownerUser);
        // Without a subscription, even the owner lacks Weapons_Manage but keeps
        // Subscription_Manage.
        Assert.False(await Has(ownerUser.Id, basicRange, ShootingRangePermission.Weapons_Manage));
        Assert.True(await Has(ownerUser.Id, basicRange, ShootingRangePermission.Subscription_Manage));

        // An administrator passes without being an employee.
        var adminEmail = AppFactory.NewEmail("admin");
        await Browser.SignUp(_app, adminEmail);
        await _app.MakeAdmin(adminEmail);
        // The admin is not an employee of this range and still passes.
        Assert.True(await Has((await _app.User(adminEmail)).Id, basicRange, ShootingRangePermission.Weapons_Manage));

        // Basic, paid through the billing code: its five permissions and nothing else, owner or not.
        await _app.BasicProforma(basicRange, pay: true);
        foreach (var allowed in new[] { ShootingRangePermission.Weapons_Manage, ShootingRangePermission.Employees_Manage,
                     ShootingRangePermission.Visits_Record, ShootingRangePermission.Lane_Manage, ShootingRangePermission.Subscription_Manage })
            Assert.True(await Has(ownerUser.Id, basicRange, allowed), allowed.ToString());
        // Reservations_View is not among the five permissions granted above, so the owner is
        // refused it.
        Assert.False(await Has(ownerUser.Id, basicRange, ShootingRangePermission.Reservations_View));

        // On the trial's Pro plan the owner has everything; other employees the union of their roles.
        var (trialOwner, trialRange, trialOwnerUser) = await _app.OwnerWithTrial();
        // On the trial, the owner holds the permission the paid Basic range refused.
        Assert.True(await Has(trialOwnerUser.Id, trialRange, ShootingRangePermission.Reservations_View));
        var staffEmail = AppFactory.NewEmail("staff");
        await Browser.SignUp(_app, staffEmail);
        var staffUser = await _app.User(staffEmail);
        // The staff member gets two roles, each carrying one permission key.
        await EmployeesTests.Employ(_app, trialOwner, trialRange, staffEmail,
            ("Zbrojíř", "P_WeaponsManage"), ("Správce návštěv", "P_VisitsRecord"));

        Assert.True(await Has(staffUser.Id, trialRange, ShootingRangePermission.Weapons_Manage));
        Assert.True(await Has(staffUser.Id, trialRange, ShootingRangePermission.Visits_Record));
        // Lane_Manage is in neither role, so the union leaves it out.
        Assert.False(await Has(staffUser.Id, trialRange, ShootingRangePermission.Lane_Manage));
        // The first owner is no employee of the trial range, so even Subscription_Manage, which
        // that owner held on their own range, is refused here.
        Assert.False(await Has(ownerUser.Id, trialRange, ShootingRangePermission.Subscription_Manage));
    }

    [Fact]
    public void Plan_price_is_monthly_or_twelve_months_less_the_yearly_discount_rounded_half_away_from_zero()
    {
        var pro = new SubscriptionPlanDefinition { MonthlyPrice = 49900, YearlyDiscountPercent = 10m };
        Assert.Equal(49900, pro.GetPrice(BillingPeriod.Monthly));
        // 12 × 49900 = 598800, and 10 % off that gives 538920.
        Assert.Equal(538920, pro.GetPrice(BillingPeriod.Yearly));
        // 12 × 1 = 12, and 12.5 % off gives 10.5, which rounds away from zero to 11. Banker's
        // rounding would give 10.
        Assert.Equal(11, new SubscriptionPlanDefinition { MonthlyPrice = 1, YearlyDiscountPercent = 12.5m }.GetPrice(BillingPeriod.Yearly));
    }
}
