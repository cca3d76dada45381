/*
 * Configures and starts the web app. It sets the cs-CZ culture, wires MySQL through EF Core,
 * Identity with roles, sessions and the app's scoped services, and registers two background
 * services. Before serving, it creates the database when none exists. The middleware then runs
 * static files, routing, session, authentication and authorization in that order, and the root
 * address redirects to the range list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Billing;
using RangeDesk.Services.Email;
using RangeDesk.Services.Exports;
using RangeDesk.Services.Implementations;
using RangeDesk.Services.Interfaces;
using RangeDesk.Services.Payments;
using RangeDesk.Services.Security;

// Dates and amounts inside the Czech texts (pages, e-mails, invoices) follow cs-CZ, in requests and background jobs alike.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("cs-CZ");

var builder = WebApplication.CreateBuilder(args);

// A missing connection string stops startup here rather than at the first query.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
// AutoDetect opens a connection at startup to read the server version, so the database must be
// reachable then.
builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString)));

// Unconfirmed accounts may sign in, which lets Register sign the user in at once. AddRoles enables
// the roles seeded in ApplicationDbContext.
builder.Services.AddDefaultIdentity<ApplicationUser>(options => options.SignIn.RequireConfirmedAccount = false)
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>();

builder.Services.AddRazorPages();
// Sessions keep their data in this in-process cache, so it is lost on restart and not shared
// between instances.
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();

builder.Services.AddScoped<RangeContextService>();
builder.Services.AddScoped<IRangePermissionService, RangePermissionService>();
builder.Services.AddScoped<IAuditService, AuditService>();
builder.Services.AddScoped<IShootingRangeService, ShootingRangeService>();
builder.Services.AddScoped<IUserRoleService, UserRoleService>();
builder.Services.AddScoped<ExportVerificationService>();
builder.Services.AddScoped<SubscriptionBillingService>();
builder.Services.AddScoped<IInvoiceNumberGenerator, InvoiceNumberGenerator>();
builder.Services.AddScoped<IInvoicePdfService, InvoicePdfService>();
builder.Services.AddScoped<IEmailComposer, RazorEmailComposer>();
builder.Services.AddScoped<IEmailFactory, RangeDeskEmailFactory>();
builder.Services.AddScoped<IRecaptchaValidator, GoogleRecaptchaValidator>();
// Registered as its concrete type so the factory below can resolve it as the inner sender.
builder.Services.AddScoped<SmtpEmailSender>();
// Callers asking for IEmailSender get the SMTP sender wrapped by AuditedEmailSender.
builder.Services.AddScoped<IEmailSender>(sp => new AuditedEmailSender(
    sp.GetRequiredService<SmtpEmailSender>(),
    sp.GetRequiredService<IAuditService>(),
    sp.GetRequiredService<IHttpContextAccessor>()));

builder.Services.Configure<PaymentEmailOptions>(builder.Configuration.GetSection("PaymentEmail"));
builder.Services.AddHostedService<SubscriptionRenewalBackgroundService>();
builder.Services.AddHostedService<PaymentEmailBackgroundService>();

var app = builder.Build();

// A scope is needed because the context is scoped. EnsureCreated builds the schema only when the
// database is absent and never alters an existing one, so later model changes do not reach it.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
}

app.UseStaticFiles();
app.UseRouting();
// Session comes after routing and before authentication. Authentication must precede authorization
// so the user is known when the policies are checked.
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();

app.MapRazorPages();
// The target page requires sign-in, so anonymous visitors are sent on to the login page.
app.MapGet("/", () => Results.Redirect("/Ranges/Accessable"));

app.Run();

public partial class Program
{
}
