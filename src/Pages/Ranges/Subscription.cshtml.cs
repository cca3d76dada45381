/*
 * Serves the Razor page where a user with the Subscription_Manage permission views and changes a
 * shooting range's subscription. The GET handler resolves the range id from the query or the
 * stored current range, then checks permission. It loads the range, both plan definitions and the
 * newest still-due sent proforma, and pre-fills the form from the range's stored preferences.
 * Three POST handlers start a one-time three-month Pro trial, save plan, billing period,
 * auto-renew and terms acceptance, or switch auto-renew off, each first setting the current range
 * and checking permission. Each handler audits denials, refusals, validation failures and
 * successful changes, and a successful post redirects back to the GET view.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Billing;
using RangeDesk.Services.Security;

namespace RangeDesk.Pages.Ranges;

/// <summary>
/// Requires an authenticated user for every handler; the per-range Subscription_Manage check is
/// made separately inside each handler.
/// </summary>
[Authorize]
public class SubscriptionModel : PageModel
{
    /// <summary>
    /// Data context used to load the range, invoices and plan definitions, and to save changes to
    /// the range.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly RangeContextService _rangeContext;
    private readonly IRangePermissionService _rangePermission;
    private readonly SubscriptionBillingService _billing;
    private readonly IAuditService _auditService;

    public SubscriptionModel(
        ApplicationDbContext db,
        RangeContextService rangeContext,
        IRangePermissionService rangePermission,
        SubscriptionBillingService billing,
        IAuditService auditService)
    {
        _db = db;
        _rangeContext = rangeContext;
        _rangePermission = rangePermission;
        _billing = billing;
        _auditService = auditService;
    }

    /// <summary>
    /// Set by OnGetAsync and OnPostSaveSettingsAsync before the page renders; the label and date
    /// properties below read it, so they would fail if a handler rendered the page without
    /// assigning it.
    /// </summary>
    public ShootingRange ShootingRange { get; set; } = default!;

    // Plány předplatného
    public SubscriptionPlanDefinition BasicPlan { get; set; } = default!;
    /// <summary>
    /// Both definitions are filled by LoadPlansAsync, and the price properties below read them, so
    /// any handler that returns Page() must load them first.
    /// </summary>
    public SubscriptionPlanDefinition ProPlan { get; set; } = default!;

    /// <summary>
    /// On GET this is overwritten from the range's preference or current plan, so the Basic
    /// initializer only survives when a post omits the field.
    /// </summary>
    [BindProperty]
    public SubscriptionPlan SelectedSubscriptionPlan { get; set; } = SubscriptionPlan.Basic;

    // Aktuální otevřená proforma (pokud existuje)
    public Invoice? OpenProforma { get; set; }

    /// <summary>
    /// True on GET when the query asks for edit mode, and always true after a failed settings post
    /// so the form is shown again with its errors.
    /// </summary>
    public bool IsEditMode { get; private set; }

    /// <summary>
    /// Zvolené období placení (Monthly / Yearly) pro nastavení předplatného
    /// </summary>
    [BindProperty]
    public BillingPeriod? SelectedBillingPeriod { get; set; }

    /// <summary>
    /// Checkbox pro automatické obnovování předplatného v UI
    /// </summary>
    [BindProperty]
    public bool AutoRenew { get; set; }

    /// <summary>
    /// Explicitní odsouhlasení aktuálních obchodních podmínek předplatného.
    /// Pokud střelnice podmínky dosud neodsouhlasila, checkbox musí být potvrzen.
    /// </summary>
    [BindProperty]
    public bool AcceptTerms { get; set; }

    /// <summary>
    /// Plan prices are stored in hundredths of a crown, so dividing by 100m gives crowns: a stored
    /// 49900 becomes 499.00.
    /// </summary>
    public decimal BasicMonthlyPriceKc =>
        (decimal)BasicPlan.MonthlyPrice / 100m;

    /// <summary>
    /// The yearly figure comes from GetPrice on the plan definition rather than from MonthlyPrice
    /// times twelve, so the page shows whatever that method returns.
    /// </summary>
    public decimal BasicYearlyPriceKc =>
        (decimal)BasicPlan.GetPrice(BillingPeriod.Yearly) / 100m;

    public decimal ProMonthlyPriceKc =>
        (decimal)ProPlan.MonthlyPrice / 100m;

    public decimal ProYearlyPriceKc =>
        (decimal)ProPlan.GetPrice(BillingPeriod.Yearly) / 100m;

    /// <summary>
    /// Null when no open proforma was found, which lets the view tell a missing invoice apart from
    /// a zero amount.
    /// </summary>
    public decimal? OpenProformaAmountKc =>
        OpenProforma is null ? null : (decimal)OpenProforma.Amount / 100m;

    /// <summary>
    /// Labels the range's current plan, not the selected preference; None and any other unlisted
    /// value fall through to the unselected label.
    /// </summary>
    public string SubscriptionPlanLabel
    {
        get
        {
            return ShootingRange.SubscriptionPlan switch
            {
                SubscriptionPlan.Basic => "Standard",
                SubscriptionPlan.Pro => "Premium",
                SubscriptionPlan.Custom => "Individuální tarif",
                _ => "Nezvolený tarif"
            };
        }
    }

    /// <summary>
    /// Only Active includes the plan name; Trial and Expired have fixed texts, and every other
    /// status shows the no-subscription text.
    /// </summary>
    public string SubscriptionLabel
    {
        get
        {
            return ShootingRange.SubscriptionStatus switch
            {
                SubscriptionStatus.Trial => "Zkušební období",
                SubscriptionStatus.Active => $"Placené předplatné – {SubscriptionPlanLabel}",
                SubscriptionStatus.Expired => "Neaktivní (vypršelo)",
                _ => "Žádné předplatné"
            };
        }
    }

    /// <summary>
    /// Converts the UTC expiry to the server's local time zone and formats it Czech-style, with day
    /// and month without leading zeros and a 24-hour clock; a missing expiry shows a dash.
    /// </summary>
    public string SubscriptionValidToLocalString =>
        ShootingRange.SubscriptionValidToUtc?
            .ToLocalTime()
            .ToString("d.M.yyyy HH:mm", new System.Globalization.CultureInfo("cs-CZ")) ?? "-";

    /// <summary>
    /// The id is optional here: when it is absent or empty, the stored current range is used, and
    /// only if that is missing too is the user sent to the accessible-ranges list.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(Guid? id, string? mode = null)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        if (id == null || id == Guid.Empty)
            id = _rangeContext.GetCurrentRangeId();

        if (id == null || id == Guid.Empty)
            return RedirectToPage("/Ranges/Accessable");

        // The resolved id is stored as the current range before the permission call; HasAsync is
        // passed only the permission, not the id.
        _rangeContext.SetCurrentRangeId(id.Value);

        var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Subscription_Manage);
        if (!hasPermission)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil zobrazit stránku předplatného střelnice {id}, " +
                          $"ke které nemá oprávnění Subscription_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, UserId = userId, Mode = mode })
            });
            // The denial is audited with the requested id and mode before returning 403, and no
            // range data is loaded.
            return Forbid();
        }

        // An unknown id makes FirstOrDefaultAsync return null, which becomes a 404 below.
        var range = await _db.ShootingRange
            .Include(r => r.CreatedByUser)
            .FirstOrDefaultAsync(r => r.Id == id.Value);

        if (range == null)
            return NotFound();

        ShootingRange = range;

        // Načtení plánů
        await LoadPlansAsync();

        // Selection precedence is a stored preference other than None, then the current plan if
        // not None, then Basic. For example, with no preference and a current plan of Pro, Pro is
        // preselected.
        if (ShootingRange.SubscriptionPlanPreference.HasValue &&
            ShootingRange.SubscriptionPlanPreference.Value != SubscriptionPlan.None)
        {
            SelectedSubscriptionPlan = ShootingRange.SubscriptionPlanPreference.Value;
        }
        else if (ShootingRange.SubscriptionPlan != SubscriptionPlan.None)
        {
            SelectedSubscriptionPlan = ShootingRange.SubscriptionPlan;
        }
        else
        {
            SelectedSubscriptionPlan = SubscriptionPlan.Basic;
        }

        // An unset billing preference preselects Monthly; the auto-renew and terms checkboxes
        // mirror the stored flags.
        SelectedBillingPeriod = ShootingRange.BillingPeriodPreference ?? BillingPeriod.Monthly;
        AutoRenew = ShootingRange.AutoRenewSubscription;
        AcceptTerms = ShootingRange.SubscriptionTermsAccepted;

        // Picks the newest sent proforma for this range whose due date is not before the server's
        // local date, so an invoice due today still qualifies.
        OpenProforma = await _db.Invoices
            .Where(i =>
                i.RangeId == ShootingRange.Id &&
                i.Type == InvoiceType.Proforma &&
                i.Status == InvoiceStatus.Sent &&
                i.DueDate >= DateTime.Today)
            .OrderByDescending(i => i.IssueDate)
            .FirstOrDefaultAsync();

        // Any casing of edit switches to edit mode; any other value, or none, gives the view mode.
        IsEditMode = string.Equals(mode, "edit", StringComparison.OrdinalIgnoreCase);

        // The view is audited after all data is loaded, so the record reflects what the page
        // displays, including whether a proforma was found.
        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.SubscriptionPageViewed,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} zobrazil stránku předplatného střelnice {ShootingRange.Id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                RangeId = ShootingRange.Id,
                RangeName = ShootingRange.Name,
                Status = ShootingRange.SubscriptionStatus.ToString(),
                Plan = ShootingRange.SubscriptionPlan.ToString(),
                PlanPreference = ShootingRange.SubscriptionPlanPreference?.ToString(),
                BillingPreference = ShootingRange.BillingPeriodPreference?.ToString(),
                AutoRenew = ShootingRange.AutoRenewSubscription,
                ValidToUtc = ShootingRange.SubscriptionValidToUtc,
                TrialStartedAtUtc = ShootingRange.TrialStartedAtUtc,
                HasOpenProforma = OpenProforma != null,
                IsEditMode
            })
        });

        return Page();
    }

    /// <summary>
    /// Unlike the GET handler, an empty id here does not fall back to the stored current range.
    /// </summary>
    public async Task<IActionResult> OnPostStartTrialAsync(Guid id)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        if (id == Guid.Empty)
            return RedirectToPage("/Ranges/Accessable");

        _rangeContext.SetCurrentRangeId(id);

        var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Subscription_Manage);
        if (!hasPermission)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil spustit trial na střelnici {id}, " +
                          $"ke které nemá oprávnění Subscription_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, UserId = userId, Action = "StartTrial" })
            });
            return Forbid();
        }

        var range = await _db.ShootingRange
            .FirstOrDefaultAsync(r => r.Id == id);

        if (range == null)
            return NotFound();

        // Pokud už střelnice má aktivní předplatné, trial se nenabízí ani se nespouští.
        if (range.HasActiveSubscription)
        {
            // The refusal is audited with the current status, plan and expiry, and the user is
            // sent back to the page with nothing changed.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionTrialStartDeniedAlreadyActive,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil spustit trial na střelnici {id}, " +
                          $"která už má aktivní předplatné.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, Status = range.SubscriptionStatus.ToString(), Plan = range.SubscriptionPlan.ToString(), ValidToUtc = range.SubscriptionValidToUtc })
            });

            return RedirectToPage(new { id });
        }

        // Trial lze spustit pouze jednou za životnost střelnice.
        if (range.TrialStartedAtUtc != null)
        {
            // A non-null TrialStartedAtUtc blocks a second trial even after the first has ended.
            // Because the active-subscription check runs first, a range that meets both conditions
            // is logged under the already-active event.
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionTrialStartDeniedAlreadyRan,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil spustit trial na střelnici {id}, " +
                          $"kde už trial v minulosti běžel.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, TrialStartedAtUtc = range.TrialStartedAtUtc })
            });

            return RedirectToPage(new { id });
        }

        // Nastavíme trial: 3 měsíce, Pro plán
        range.SubscriptionStatus = SubscriptionStatus.Trial;
        range.SubscriptionPlan = SubscriptionPlan.Pro;

        // A single timestamp feeds both fields, so the trial ends exactly three calendar months
        // after it starts; AddMonths clamps to the month's last day, so a start on the 31st ends
        // on the 30th when the target month has 30 days.
        var nowUtc = DateTime.UtcNow;
        range.TrialStartedAtUtc = nowUtc;
        range.SubscriptionValidToUtc = nowUtc.AddMonths(3);

        // The save happens before the success audit, so a failing save throws without recording a
        // trial start.
        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.SubscriptionTrialStarted,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} spustil trial předplatného na střelnici {id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                RangeId = id,
                Status = range.SubscriptionStatus.ToString(),
                Plan = range.SubscriptionPlan.ToString(),
                TrialStartedAtUtc = range.TrialStartedAtUtc,
                ValidToUtc = range.SubscriptionValidToUtc
            })
        });

        // Redirecting to the GET handler with the id reloads fresh state and avoids resubmitting
        // the post on refresh.
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// The plan, billing period, auto-renew and terms fields arrive through model binding; the
    /// range and plans are loaded before validation because an invalid post re-renders this same
    /// page.
    /// </summary>
    public async Task<IActionResult> OnPostSaveSettingsAsync(Guid id)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        if (id == Guid.Empty)
            return RedirectToPage("/Ranges/Accessable");

        _rangeContext.SetCurrentRangeId(id);

        var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Subscription_Manage);
        if (!hasPermission)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil uložit nastavení předplatného střelnice {id}, " +
                          $"ke které nemá oprávnění Subscription_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, UserId = userId, Action = "SaveSettings" })
            });
            return Forbid();
        }

        var range = await _db.ShootingRange
            .Include(r => r.CreatedByUser)
            .FirstOrDefaultAsync(r => r.Id == id);

        if (range == null)
            return NotFound();

        ShootingRange = range;

        await LoadPlansAsync();

        IsEditMode = true;

        // Null means no billing period was posted, which blocks saving.
        if (SelectedBillingPeriod == null)
        {
            ModelState.AddModelError(nameof(SelectedBillingPeriod),
                "Vyber, zda chceš měsíční nebo roční předplatné.");
        }

        // Nepovolujeme uložit žádný tarif bez volby v UI
        if (SelectedSubscriptionPlan == SubscriptionPlan.None)
        {
            ModelState.AddModelError(nameof(SelectedSubscriptionPlan),
                "Vyber tarif (Basic / Pro).");
        }

        // Odsouhlasení obchodních podmínek je povinné, pokud je střelnice dosud neodsouhlasila.
        if (!ShootingRange.SubscriptionTermsAccepted && !AcceptTerms)
        {
            // Once the range has accepted the terms, leaving the box unchecked on a later save
            // passes validation and does not revoke acceptance, because the update below only ever
            // sets the flag to true.
            ModelState.AddModelError(nameof(AcceptTerms),
                "Pro nastavení předplatného je potřeba odsouhlasit obchodní podmínky.");
        }

        // Reloaded here as well so a re-rendered page shows the same proforma information as the
        // GET view.
        OpenProforma = await _db.Invoices
            .Where(i =>
                i.RangeId == ShootingRange.Id &&
                i.Type == InvoiceType.Proforma &&
                i.Status == InvoiceStatus.Sent &&
                i.DueDate >= DateTime.Today)
            .OrderByDescending(i => i.IssueDate)
            .FirstOrDefaultAsync();

        // ModelState also carries binding errors for the bound properties, so they fail the post
        // together with the checks above.
        if (!ModelState.IsValid)
        {
            // Groups error messages by field key into arrays for the audit record, skipping
            // entries that have no errors.
            var modelErrors = ModelState
                .Where(ms => ms.Value != null && ms.Value.Errors.Any())
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value!.Errors.Select(e => e.ErrorMessage).ToArray());

            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionSettingsValidationFailed,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} zadal nevalidní údaje při ukládání nastavení předplatného střelnice {id}.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new
                {
                    RangeId = id,
                    SelectedPlan = SelectedSubscriptionPlan.ToString(),
                    SelectedBilling = SelectedBillingPeriod?.ToString(),
                    AutoRenew,
                    AcceptTerms,
                    ModelErrors = modelErrors
                })
            });

            // Returning Page() instead of redirecting keeps the posted values in the form, with
            // IsEditMode set.
            return Page();
        }

        // Uložíme předvolby včetně zvoleného tarifu
        var original = new
        {
            ShootingRange.SubscriptionPlanPreference,
            ShootingRange.BillingPeriodPreference,
            ShootingRange.AutoRenewSubscription,
            ShootingRange.SubscriptionTermsAccepted,
            ShootingRange.SubscriptionTermsAcceptedAtUtc,
            ShootingRange.SubscriptionCancelled,
            ShootingRange.SubscriptionCancelledAtUtc
        };

        // The before-snapshot above is built before these assignments because ShootingRange and
        // range are the same entity object, so reading it afterwards would show the new values.
        range.SubscriptionPlanPreference = SelectedSubscriptionPlan;
        range.BillingPeriodPreference = SelectedBillingPeriod;
        range.AutoRenewSubscription = AutoRenew;

        // Pokud střelnice podmínky dosud neodsouhlasila a teď je checkbox potvrzen,
        // uložíme aktuální stav odsouhlasení.
        if (!range.SubscriptionTermsAccepted && AcceptTerms)
        {
            // The acceptance time is stamped only on first acceptance, so later saves keep the
            // original timestamp.
            range.SubscriptionTermsAccepted = true;
            range.SubscriptionTermsAcceptedAtUtc = DateTime.UtcNow;
        }

        // Pokud uživatel zapnul auto-renew, resetujeme stav "zrušeno",
        // aby systém při expiraci fakturoval dál podle zvoleného období.
        if (AutoRenew)
        {
            // Only the enabled case touches the cancellation fields; saving with auto-renew off
            // leaves them as they were, and marking a cancellation is done only by
            // OnPostCancelAsync.
            range.SubscriptionCancelled = false;
            range.SubscriptionCancelledAtUtc = null;
        }

        // All preference changes are persisted in one save before the before/after audit is
        // written.
        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.SubscriptionSettingsChanged,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} změnil nastavení předplatného střelnice {id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                RangeId = id,
                Before = original,
                After = new
                {
                    range.SubscriptionPlanPreference,
                    range.BillingPeriodPreference,
                    range.AutoRenewSubscription,
                    range.SubscriptionTermsAccepted,
                    range.SubscriptionTermsAcceptedAtUtc,
                    range.SubscriptionCancelled,
                    range.SubscriptionCancelledAtUtc
                }
            })
        });

        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Uživatel chce jen vypnout automatické obnovování předplatného.
    /// Předplatné v DB zůstane platit až do SubscriptionValidTo.
    /// </summary>
    public async Task<IActionResult> OnPostCancelAsync(Guid id)
    {
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();

        if (id == Guid.Empty)
            return RedirectToPage("/Ranges/Accessable");

        _rangeContext.SetCurrentRangeId(id);

        var hasPermission = await _rangePermission.HasAsync(ShootingRangePermission.Subscription_Manage);
        if (!hasPermission)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.SubscriptionAccessDenied,
                UserId = userId,
                IpAddress = ip,
                Message = $"Uživatel {userId} se pokusil zrušit auto-renew předplatného střelnice {id}, " +
                          $"ke které nemá oprávnění Subscription_Manage.",
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { RangeId = id, UserId = userId, Action = "CancelAutoRenew" })
            });
            return Forbid();
        }

        var range = await _db.ShootingRange
            .FirstOrDefaultAsync(r => r.Id == id);

        if (range == null)
            return NotFound();

        // Captures the prior values for the audit record before they are overwritten.
        var original = new
        {
            range.AutoRenewSubscription,
            range.SubscriptionCancelled,
            range.SubscriptionCancelledAtUtc
        };

        // Only the renewal and cancellation fields change; status, plan and SubscriptionValidToUtc
        // stay as they are. The handler also runs when auto-renew is already off, which refreshes
        // the cancellation timestamp.
        range.AutoRenewSubscription = false;
        range.SubscriptionCancelled = true;
        range.SubscriptionCancelledAtUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        await _auditService.LogAsync(new AuditEvent
        {
            EventType = AuditEventType.SubscriptionAutoRenewCancelled,
            UserId = userId,
            IpAddress = ip,
            Message = $"Uživatel {userId} zrušil automatické obnovování předplatného střelnice {id}.",
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                RangeId = id,
                Before = original,
                After = new
                {
                    range.AutoRenewSubscription,
                    range.SubscriptionCancelled,
                    range.SubscriptionCancelledAtUtc
                }
            })
        });

        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Called by every handler that can return Page(). SingleAsync throws if the table holds no row
    /// or more than one row for Basic or Pro, so each of these plans needs exactly one definition.
    /// </summary>
    private async Task LoadPlansAsync()
    {
        // Načteme plány z databáze.
        BasicPlan = await _db.SubscriptionPlanDefinition
            .SingleAsync(p => p.Plan == SubscriptionPlan.Basic);

        ProPlan = await _db.SubscriptionPlanDefinition
            .SingleAsync(p => p.Plan == SubscriptionPlan.Pro);
    }
}
