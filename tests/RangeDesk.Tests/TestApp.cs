using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using RangeDesk.Data;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Billing;

namespace RangeDesk.Tests;

/// <summary>The tests run in the ranges' own time zone, where local time and UTC differ.</summary>
internal static class PragueTime
{
    [ModuleInitializer]
    internal static void Set()
    {
        Environment.SetEnvironmentVariable("TZ", "Europe/Prague");
        TimeZoneInfo.ClearCachedData();
    }
}

/// <summary>
/// The real app against the local services, on a database of its own (dropped at the end). Its payment
/// job reads an inbox nobody writes to, unless a test class asks for the real one.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings = new()
    {
        ["PaymentEmail:User"] = "idle@rangedesk.local"
    };
    private bool _dropDatabase = true;

    public string Database { get; private init; } = "rangedesk_test_" + Guid.NewGuid().ToString("N");

    public string ConnectionString =>
        $"server=127.0.0.1;port=3306;database={Database};user=rangedesk;password=rangedesk";

    /// <summary>Another start of the app on the same database, as a restart would be.</summary>
    public AppFactory Restart(params (string Key, string? Value)[] settings)
    {
        var next = new AppFactory { Database = Database, _dropDatabase = false };
        foreach (var (key, value) in settings)
            next._settings[key] = value;
        return next;
    }

    public AppFactory With(string key, string? value)
    {
        _settings[key] = value;
        return this;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:DefaultConnection", ConnectionString);
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _dropDatabase)
        {
            _dropDatabase = false;
            var options = new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseMySql(ConnectionString, ServerVersion.AutoDetect(ConnectionString)).Options;
            using var db = new ApplicationDbContext(options);
            db.Database.EnsureDeleted();
        }
        base.Dispose(disposing);
    }

    public async Task<T> Db<T>(Func<ApplicationDbContext, Task<T>> query)
    {
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    public Task<bool> Audited(string eventType, string? containing = null) =>
        Db(db => db.AuditLogs.AnyAsync(a => a.EventType == eventType
            && (containing == null || a.Message!.Contains(containing) || a.DataJson!.Contains(containing))));

    public Task<ApplicationUser> User(string email) =>
        Db(db => db.Users.SingleAsync(u => u.NormalizedEmail == email.ToUpperInvariant()));

    /// <summary>
    /// What no page of this code creates: a range with its creator as owner employee, or a pending one.
    /// </summary>
    public Task<Guid> CreateRange(ApplicationUser creator, ShootingRangeStatus status = ShootingRangeStatus.Approved,
        string? name = null) => Db(async db =>
    {
        var range = new ShootingRange
        {
            Name = name ?? "Střelnice " + Guid.NewGuid().ToString("N")[..8],
            Address = "Lesní 12, Praha",
            Status = status,
            CreatedByUserId = creator.Id,
            CreatedAtUtc = DateTime.UtcNow
        };
        db.ShootingRange.Add(range);
        db.ShootingRangeEmployee.Add(new ShootingRangeEmployee
        {
            Id = Guid.NewGuid(),
            ShootingRangeId = range.Id,
            Email = creator.Email!,
            UserId = creator.Id,
            IsOwner = true,
            CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        return range.Id;
    });

    /// <summary>A monthly Basic proforma issued through the billing code, and paid there when asked.</summary>
    public async Task<Invoice> BasicProforma(Guid rangeId, bool pay = false)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var billing = scope.ServiceProvider.GetRequiredService<SubscriptionBillingService>();
        var range = await db.ShootingRange.Include(r => r.CreatedByUser).SingleAsync(r => r.Id == rangeId);
        var basic = await db.SubscriptionPlanDefinition.SingleAsync(p => p.Plan == SubscriptionPlan.Basic);
        var proforma = await billing.CreateProformaAsync(range, basic, BillingPeriod.Monthly, SubscriptionPlan.Basic);
        if (pay)
            await billing.ApplyPaidProformaAsync(proforma);
        return proforma;
    }

    /// <summary>An administrator grant, which no page of this code makes.</summary>
    public async Task MakeAdmin(string email)
    {
        using var scope = Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        await users.AddToRoleAsync((await users.FindByEmailAsync(email))!, "Administrátor");
    }

    /// <summary>A new account signed in through the Identity pages, with a range it owns that runs the trial.</summary>
    public async Task<(Browser Browser, Guid RangeId, ApplicationUser User)> OwnerWithTrial()
    {
        var email = NewEmail("owner");
        var browser = await Browser.SignUp(this, email);
        var user = await User(email);
        var rangeId = await CreateRange(user);
        var response = await browser.Post($"/Ranges/Subscription?id={rangeId}", "/Ranges/Subscription?handler=StartTrial",
            ("id", rangeId.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return (browser, rangeId, user);
    }

    public static string NewEmail(string prefix) => $"{prefix}-{Guid.NewGuid():N}@test.local";
}

/// <summary>A signed-in (or anonymous) visitor: cookies kept, redirects not followed.</summary>
public class Browser
{
    private static readonly Regex TokenPattern =
        new("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");

    private readonly HttpClient _http;

    public Browser(WebApplicationFactory<Program> factory)
    {
        _http = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public static async Task<Browser> SignUp(WebApplicationFactory<Program> factory, string email, string fullName = "Jan Novák")
    {
        var browser = new Browser(factory);
        var response = await browser.Post("/Identity/Account/Register", "/Identity/Account/Register", ("Input.FullName", fullName),
            ("Input.Email", email), ("Input.Password", "Heslo123!"), ("Input.ConfirmPassword", "Heslo123!"));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return browser;
    }

    public Task<HttpResponseMessage> Get(string url) => _http.GetAsync(url);

    /// <summary>The page's text with HTML entities decoded; fails unless the page answers 200.</summary>
    public async Task<string> Html(string url)
    {
        var response = await _http.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Posts a form the way a browser does: the antiforgery token is taken from the page at formUrl.</summary>
    public async Task<HttpResponseMessage> Post(string formUrl, string postUrl, params (string Key, string Value)[] fields)
    {
        var form = await (await _http.GetAsync(formUrl)).Content.ReadAsStringAsync();
        var token = TokenPattern.Match(form).Groups[1].Value;
        var content = new FormUrlEncodedContent(fields
            .Select(f => new KeyValuePair<string, string>(f.Key, f.Value))
            .Append(new KeyValuePair<string, string>("__RequestVerificationToken", token)));
        return await _http.PostAsync(postUrl, content);
    }

    public static async Task<string> Text(HttpResponseMessage response) =>
        WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
}

/// <summary>The Maildir that the local SMTP server writes every message into.</summary>
public static class Mailbox
{
    public static readonly string Folder =
        Path.Combine(Environment.GetEnvironmentVariable("RANGEDESK_DATA") ?? "/var/lib/rangedesk", "Maildir");

    /// <summary>Dovecot moves a message it has shown from new/ to cur/, so both are read.</summary>
    public static async Task<MimeMessage> WaitFor(Func<MimeMessage, bool> match, int seconds = 30)
    {
        for (var waited = 0; waited < seconds * 4; waited++)
        {
            foreach (var file in new[] { "new", "cur" }.SelectMany(d => Directory.GetFiles(Path.Combine(Folder, d))))
            {
                MimeMessage message;
                try { message = MimeMessage.Load(file); }
                catch (IOException) { continue; }
                if (match(message))
                    return message;
            }
            await Task.Delay(250);
        }
        throw new TimeoutException("No such message arrived in " + Folder);
    }

    public static bool IsTo(this MimeMessage message, string address) =>
        message.To.Mailboxes.Any(m => string.Equals(m.Address, address, StringComparison.OrdinalIgnoreCase));
}
