/*
 * Handles the registration form. A valid post creates the Identity user with the trimmed e-mail as
 * user name, then links every pending employee invitation for that address to the new account. It
 * then e-mails a confirmation link, writes an audit event and signs the user in. A failed creation
 * returns the page with Identity's errors before any invitation, e-mail or audit row is touched.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Email;

namespace RangeDesk.Areas.Identity.Pages.Account;

/// <summary>
/// The app's own registration: the account gets its full name, takes over the invitations waiting
/// for its e-mail and is sent the confirmation e-mail; confirming is not required to sign in.
/// </summary>
[AllowAnonymous]
public class RegisterModel : PageModel
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly IEmailFactory _emailFactory;
    private readonly IEmailSender _emailSender;
    private readonly IAuditService _auditService;

    public RegisterModel(
        ApplicationDbContext db,
        UserManager<ApplicationUser> userManager,
        SignInManager<ApplicationUser> signInManager,
        IEmailFactory emailFactory,
        IEmailSender emailSender,
        IAuditService auditService)
    {
        _db = db;
        _userManager = userManager;
        _signInManager = signInManager;
        _emailFactory = emailFactory;
        _emailSender = emailSender;
        _auditService = auditService;
    }

    /// <summary>
    /// Filled from the posted form only on POST, since BindProperty does not bind GET requests by
    /// default.
    /// </summary>
    [BindProperty]
    public InputModel Input { get; set; } = new();

    public class InputModel
    {
        [Required(ErrorMessage = "Zadej jméno a příjmení.")]
        public string FullName { get; set; } = string.Empty;

        [Required(ErrorMessage = "Zadej e-mail.")]
        [EmailAddress(ErrorMessage = "Zadej platný e-mail.")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Zadej heslo.")]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Not marked Required: Compare alone rejects a missing confirmation, because it then
        /// differs from the required password.
        /// </summary>
        [DataType(DataType.Password)]
        [Compare(nameof(Password), ErrorMessage = "Hesla se neshodují.")]
        public string ConfirmPassword { get; set; } = string.Empty;
    }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // An invalid form redisplays the page with its field errors and creates nothing.
        if (!ModelState.IsValid)
            return Page();

        // The trimmed address serves as both user name and e-mail, so the user signs in with it.
        var email = Input.Email.Trim();
        var user = new ApplicationUser { UserName = email, Email = email, FullName = Input.FullName.Trim() };
        // CreateAsync applies Identity's password and uniqueness rules. A taken address or a weak
        // password comes back as errors here.
        var result = await _userManager.CreateAsync(user, Input.Password);
        if (!result.Succeeded)
        {
            // The empty key attaches each error to the whole form rather than to a field, so the
            // page's summary shows it.
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error.Description);
            return Page();
        }

        // Invitations store the address lower-cased and wait with no UserId until the account exists.
        var invitedEmail = email.ToLowerInvariant();
        // Only unclaimed rows match, so invitations already linked to another account are left
        // alone. An address invited at several ranges gets all of them linked at once.
        var invitations = await _db.ShootingRangeEmployee
            .Where(e => e.Email == invitedEmail && e.UserId == null)
            .ToListAsync();
        foreach (var invitation in invitations)
            invitation.UserId = user.Id;
        // This is a separate save that runs after CreateAsync has already stored the user.
        await _db.SaveChangesAsync();

        // The raw token may contain characters that are not URL-safe, so it is Base64Url-encoded
        // before it goes into the query string.
        var code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(
            await _userManager.GenerateEmailConfirmationTokenAsync(user)));
        // The protocol argument makes the link absolute, so it works when opened from the e-mail.
        // Url.Page gives null only when no page matches the route.
        var callbackUrl = Url.Page("/Account/ConfirmEmail", pageHandler: null,
            values: new { area = "Identity", userId = user.Id, code }, protocol: Request.Scheme)!;
        var mail = await _emailFactory.CreateRegistrationConfirmEmailAsync(user, callbackUrl);
        await _emailSender.SendEmailAsync(mail.To, mail.Subject, mail.HtmlBody);

        // Records which employee rows were linked. The list is empty when the address had no
        // pending invitation.
        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.UserRegistered,
            UserId = user.Id,
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            Message = $"Uživatel {email} se zaregistroval.",
            DataJson = JsonSerializer.Serialize(new
            {
                Email = email,
                EmployeeIds = invitations.Select(e => e.Id).ToList()
            })
        });

        // Signs in at once without a persistent cookie, since Program does not require a confirmed
        // account.
        await _signInManager.SignInAsync(user, isPersistent: false);
        return Redirect("/Ranges/Accessable");
    }
}
