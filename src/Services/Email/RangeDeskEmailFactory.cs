/*
 * Builds each RangeDesk notification email. Every method fills a small model and renders it
 * through the injected composer with a view name and preheader text. It then wraps the HTML with
 * the recipient address and a Czech subject line. Nothing here sends mail; the returned
 * ComposedEmail carries only To, Subject and HtmlBody.
 */
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Email.Models;

namespace RangeDesk.Services.Email;

public class RangeDeskEmailFactory : IEmailFactory
{
    private readonly IEmailComposer _composer;

    public RangeDeskEmailFactory(IEmailComposer composer)
    {
        _composer = composer;
    }

    /// <summary>
    /// The greeting falls back from FullName to Email to a fixed Czech form of address, so the
    /// required UserDisplayName is never null.
    /// </summary>
    public async Task<ComposedEmail> CreateRegistrationConfirmEmailAsync(ApplicationUser user, string callbackUrl)
    {
        var model = new ConfirmEmailModel
        {
            UserDisplayName = user.FullName ?? user.Email ?? "uživateli",
            CallbackUrl = callbackUrl
        };
        var html = await _composer.ComposeAsync("Emails/ConfirmEmail", model, preheader: "Dokonči registraci v RangeDesk potvrzením e-mailu.");
        // The null-forgiving Email takes the user's address as-is for the recipient.
        return new ComposedEmail
        {
            To = user.Email!,
            Subject = "RangeDesk – potvrzení e-mailu",
            HtmlBody = html
        };
    }

    /// <summary>
    /// Uses the same model as the registration email; only the view, preheader and subject differ.
    /// </summary>
    public async Task<ComposedEmail> CreateResendConfirmEmailAsync(ApplicationUser user, string callbackUrl)
    {
        var model = new ConfirmEmailModel
        {
            UserDisplayName = user.FullName ?? user.Email ?? "uživateli",
            CallbackUrl = callbackUrl
        };
        var html = await _composer.ComposeAsync("Emails/ResendConfirmEmail", model, preheader: "Nový ověřovací odkaz pro tvůj účet v RangeDesk.");
        return new ComposedEmail
        {
            To = user.Email!,
            Subject = "RangeDesk – nový ověřovací e-mail",
            HtmlBody = html
        };
    }

    public async Task<ComposedEmail> CreateShootingRangeCreationRequestReceivedEmailAsync(ApplicationUser user, string shootingRangeName)
    {
        var model = new ShootingRangeRequestReceivedModel
        {
            UserDisplayName = user.FullName ?? user.Email ?? "uživateli",
            RangeName = shootingRangeName
        };
        // The range name goes into both the preheader and the subject, so the message identifies
        // the request.
        var html = await _composer.ComposeAsync("Emails/ShootingRangeRequestReceived", model, preheader: $"Tvůj požadavek na vytvoření střelnice {shootingRangeName} byl přijat.");
        return new ComposedEmail
        {
            To = user.Email!,
            Subject = $"RangeDesk – požadavek na vytvoření střelnice „{shootingRangeName}“ byl přijat",
            HtmlBody = html
        };
    }

    /// <summary>
    /// Addressed to the admin rather than the requester. The requester's name and email come from
    /// CreatedByUser, and both are null when it is null. ApprovalUrl is not set here.
    /// </summary>
    public async Task<ComposedEmail> CreateNewShootingRangeForApprovalEmailAsync(ApplicationUser admin, ShootingRange shootingRange)
    {
        var model = new NewShootingRangeForApprovalModel
        {
            AdminDisplayName = admin.FullName ?? admin.Email ?? "administrátore",
            RangeName = shootingRange.Name,
            CreatedByName = shootingRange.CreatedByUser?.FullName,
            CreatedByEmail = shootingRange.CreatedByUser?.Email
        };

        var html = await _composer.ComposeAsync("Emails/NewShootingRangeForApproval",
            model, preheader: $"Nová střelnice {shootingRange.Name} čeká na schválení.");

        return new ComposedEmail
        {
            To = admin.Email!,
            Subject = $"RangeDesk – nová střelnice „{shootingRange.Name}“ ke schválení",
            HtmlBody = html
        };
    }

    public async Task<ComposedEmail> CreateShootingRangeApprovedEmailAsync(ApplicationUser user, ShootingRange shootingRange)
    {
        // ManageUrl is set to null explicitly, so the view receives no management link.
        var model = new ShootingRangeApprovedModel
        {
            UserDisplayName = user.FullName ?? user.Email ?? "uživateli",
            RangeName = shootingRange.Name,
            ManageUrl = null, // MVP: bez ManageUrl (bez navigace)
        };

        var html = await _composer.ComposeAsync("Emails/ShootingRangeApproved",
            model, preheader: $"Tvoje střelnice {shootingRange.Name} byla schválena.");

        return new ComposedEmail
        {
            To = user.Email!,
            Subject = $"RangeDesk – střelnice „{shootingRange.Name}“ byla schválena",
            HtmlBody = html
        };
    }

    public async Task<ComposedEmail> CreateShootingRangeRejectedEmailAsync(ApplicationUser user, ShootingRange range)
    {
        // Unlike the other methods, there is no literal fallback here, so UserDisplayName is null
        // when the user has neither FullName nor Email. MoreInfoUrl is left unset.
        var model = new ShootingRangeRejectedModel
        {
            UserDisplayName = user.FullName ?? user.Email,
            RangeName = range.Name
        };

        // The preheader is fixed text without the range name, while the subject still names the
        // range.
        var html = await _composer.ComposeAsync("Emails/ShootingRangeRejected", model, preheader: "Tvoje žádost o vytvoření střelnice byla zamítnuta.");

        return new ComposedEmail
        {
            To = user.Email!,
            Subject = $"RangeDesk – střelnice {range.Name} byla zamítnuta",
            HtmlBody = html
        };
    }
}
