/*
 * Background loop that creates renewal proformas for auto-renewing ranges. Every six hours it
 * opens a fresh scope, loads eligible ranges, and works out each one's next period start the same
 * way as CreateProformaAsync. Once that start is within LeadDays, it asks the billing service for
 * a proforma unless an unpaid one already covers it. Errors in a pass are logged and the next pass
 * still runs.
 */
using Microsoft.Extensions.Hosting;

using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;

using Microsoft.EntityFrameworkCore;

using RangeDesk.Data.Entities;



namespace RangeDesk.Services.Billing

{

    public class SubscriptionRenewalBackgroundService : BackgroundService

    {

        private readonly IServiceScopeFactory _scopeFactory;

        private readonly ILogger<SubscriptionRenewalBackgroundService> _logger;

        /// <summary>
        /// Days before the next period start at which a proforma is first generated.
        /// </summary>
        private const int LeadDays = 14;



        public SubscriptionRenewalBackgroundService(

            IServiceScopeFactory scopeFactory,

            ILogger<SubscriptionRenewalBackgroundService> logger)

        {

            _scopeFactory = scopeFactory;

            _logger = logger;

        }



        protected override async Task ExecuteAsync(CancellationToken stoppingToken)

        {

            // The first pass runs at startup; Task.Delay throws when the token is cancelled during
            // the wait, which ends the loop.
            while (!stoppingToken.IsCancellationRequested)

            {

                try

                {

                    await ProcessAsync(stoppingToken);

                }

                catch (Exception ex)

                {

                    _logger.LogError(ex,

                        "Error while generating subscription proformas.");

                }



                await Task.Delay(TimeSpan.FromHours(6), stoppingToken);

            }

        }



        private async Task ProcessAsync(CancellationToken ct)

        {

            // Each pass gets its own scope, DbContext and billing service, since a hosted service
            // lives as a singleton.
            using var scope = _scopeFactory.CreateScope();

            var db      = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var billing = scope.ServiceProvider.GetRequiredService<SubscriptionBillingService>();



            var today = DateTime.Today;



            // A null plan preference still passes the None check and is billed as Basic below; the
            // BillingPeriodPreference filter guarantees the value read at the CreateProformaAsync
            // call.
            var ranges = await db.ShootingRange

                .Include(r => r.CreatedByUser)

                .Where(r => !r.IsDeleted &&

                            r.AutoRenewSubscription &&

                            !r.SubscriptionCancelled &&

                            r.SubscriptionPlanPreference != SubscriptionPlan.None &&

                            r.BillingPeriodPreference != null)

                .ToListAsync(ct);



            foreach (var range in ranges)

            {

                var plan = range.SubscriptionPlanPreference ?? SubscriptionPlan.Basic;



                var planDef = await db.SubscriptionPlanDefinition

                    .SingleAsync(p => p.Plan == plan, ct);



                DateTime start;

                if (range.SubscriptionValidToUtc.HasValue &&

                    (range.SubscriptionStatus == SubscriptionStatus.Trial ||

                     range.SubscriptionStatus == SubscriptionStatus.Active) &&

                    range.SubscriptionValidToUtc.Value.ToLocalTime().Date >= today)

                {

                    start = range.SubscriptionValidToUtc.Value.ToLocalTime().Date.AddDays(1);

                }

                else

                {

                    start = today;

                }



                // Example: validity ending on day D gives start D+1, so proformas begin on D−13; a
                // lapsed range starts today and qualifies at once.
                var renewalStart = start.AddDays(-LeadDays);

                if (today < renewalStart) continue;



                // Only unpaid proformas whose period covers start count; once one is paid, ValidTo
                // moves forward and so does start. A lapsed range's start moves with today, so its
                // unpaid proforma from an earlier day still counts until its period ends.
                var exists = await db.Invoices.AnyAsync(i =>

                    i.Type == InvoiceType.Proforma &&

                    i.Status == InvoiceStatus.Sent &&

                    i.RangeId == range.Id &&

                    i.PeriodFrom <= start && i.PeriodTo >= start, ct);



                if (exists) continue;



                // An exception for one range ends the rest of this pass; ExecuteAsync logs it and
                // the next pass retries.
                await billing.CreateProformaAsync(

                    range: range,

                    plan: planDef,

                    period: range.BillingPeriodPreference!.Value,

                    selectedPlan: plan);

            }

        }

    }

}
