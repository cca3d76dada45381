/*
 * Issues subscription invoices for a shooting range in two steps. CreateProformaAsync works out
 * the next billing period from the range's current validity, stores a Sent proforma, then emails
 * its PDF to the range's creator. ApplyPaidProformaAsync marks such a proforma Paid, adds a Final
 * invoice copying it, extends the range's validity and may switch its plan, then emails the final
 * PDF. Both save to the database before sending mail, so a failed send leaves the stored invoices
 * in place and the exception reaches the caller.
 */
using System;


using System.Linq;

using System.Threading.Tasks;

using Microsoft.AspNetCore.Identity;

using Microsoft.EntityFrameworkCore;

using RangeDesk.Data.Entities;

using RangeDesk.Services.Email;



namespace RangeDesk.Services.Billing

{
    public class SubscriptionBillingService

    {

        private readonly ApplicationDbContext _db;

        private readonly IInvoiceNumberGenerator _numberGen;

        private readonly IEmailSender           _emailSender;

        private readonly IInvoicePdfService     _invoicePdf;



        public SubscriptionBillingService(

            ApplicationDbContext db,

            IInvoiceNumberGenerator numberGen,

            IEmailSender emailSender,

            IInvoicePdfService invoicePdf)

        {

            _db          = db;

            _numberGen   = numberGen;

            _emailSender = emailSender;

            _invoicePdf  = invoicePdf;

        }



        /// <summary>
        /// Expects range.CreatedByUser to be loaded, since its Email is the recipient; the renewal
        /// job includes it in its query.
        /// </summary>
        public async Task<Invoice> CreateProformaAsync(

            ShootingRange range,

            SubscriptionPlanDefinition plan,

            BillingPeriod period,

            SubscriptionPlan selectedPlan)

        {

            var now = DateTime.UtcNow;

            var today = DateTime.Today;



            // The variable symbol is assigned and saved once per range, so every later invoice of
            // the range reuses it.
            if (string.IsNullOrWhiteSpace(range.BillingVariableSymbol))

            {

                range.BillingVariableSymbol = GenerateVariableSymbol(range);

                await _db.SaveChangesAsync();

            }



            // A Trial or Active subscription whose validity date (local time) is today or later
            // continues from the day after it ends; otherwise the period starts today. The renewal
            // job computes its start the same way and matches on it, so both must change together.
            var periodFrom = (range.SubscriptionValidToUtc.HasValue &&

                              (range.SubscriptionStatus == SubscriptionStatus.Trial ||

                               range.SubscriptionStatus == SubscriptionStatus.Active) &&

                              range.SubscriptionValidToUtc.Value.ToLocalTime().Date >= today

                              ? range.SubscriptionValidToUtc.Value.ToLocalTime().Date.AddDays(1)

                              : today);



            // Inclusive end date: a monthly period from the 15th ends on the 14th of the next
            // month, a yearly one on the 14th a year later.
            var periodTo = period == BillingPeriod.Monthly

                ? periodFrom.AddMonths(1).AddDays(-1)

                : periodFrom.AddYears(1).AddDays(-1);



            var amount = plan.GetPrice(period); // halire



            // Created as Sent; the renewal job treats a Sent proforma whose period covers its start
            // as already issued.
            var invoice = new Invoice

            {

                Type = InvoiceType.Proforma,

                Status = InvoiceStatus.Sent,

                Number = _numberGen.NextProformaNumber(),

                RangeId = range.Id,

                VariableSymbol = range.BillingVariableSymbol!,

                IssueDate = today,

                DueDate = today.AddDays(14),

                PeriodFrom = periodFrom,

                PeriodTo = periodTo,

                BillingPeriod = period,

                Amount = amount,

                Currency = plan.Currency,

                SubscriptionPlan = selectedPlan,

                CreatedUtc = now,

                UpdatedUtc = now

            };



            // Saved before the PDF and email, so the invoice stays stored even if rendering or
            // sending throws.
            _db.Invoices.Add(invoice);

            await _db.SaveChangesAsync();



            var pdf = _invoicePdf.GenerateProformaPdf(range, invoice, plan);



            var supplierEmail = range.CreatedByUser.Email ?? "info@range-billing.example";

            var subject = "Zálohová faktura za RangeDesk";

            var body =

                $"Byla vystavena zálohová faktura {invoice.Number} " +

                $"na období {invoice.PeriodFrom:d} – {invoice.PeriodTo:d}.<br/>" +

                $"Částka: {amount / 100m} {invoice.Currency}, " +

                $"VS: {invoice.VariableSymbol}.<br/><br/>" +

                "Zálohovou fakturu najdeš v příloze tohoto e-mailu.";



            var att = new EmailAttachment(

                FileName: $"Zalohova_faktura_{invoice.Number}.pdf",

                ContentType: "application/pdf",

                Content: pdf);



            await _emailSender.SendEmailAsync(supplierEmail, subject, body, att);



            return invoice;

        }



        /// <summary>
        /// The proforma's new status is written by the single SaveChangesAsync below only if this
        /// context tracks that proforma.
        /// </summary>
        public async Task ApplyPaidProformaAsync(Invoice proforma)

        {

            var now = DateTime.UtcNow;

            var today = DateTime.Today;



            proforma.Status = InvoiceStatus.Paid;

            proforma.PaidAtUtc = now;

            proforma.UpdatedUtc = now;



            // FirstAsync throws if the range row is missing; CreatedByUser is included because its
            // Email is the recipient.
            var range = await _db.ShootingRange

                .Include(r => r.CreatedByUser)

                .FirstAsync(r => r.Id == proforma.RangeId);



            // A proforma without a plan falls back to the range's current plan for the PDF;
            // SingleAsync throws unless exactly one definition matches.
            var planForInvoice = proforma.SubscriptionPlan ?? range.SubscriptionPlan;

            var planDefinition = await _db.SubscriptionPlanDefinition

                .SingleAsync(p => p.Plan == planForInvoice);



            // Mirrors the proforma's period, plan and amount, links back through RelatedNumber,
            // and takes a number from the final sequence.
            var finalInvoice = new Invoice

            {

                Type = InvoiceType.Final,

                Status = InvoiceStatus.Paid,

                Number = _numberGen.NextFinalNumber(),

                RelatedNumber = proforma.Number,

                RangeId = proforma.RangeId,

                VariableSymbol = proforma.VariableSymbol,

                IssueDate = DateTime.Today,

                PeriodFrom = proforma.PeriodFrom,

                PeriodTo = proforma.PeriodTo,

                BillingPeriod = proforma.BillingPeriod,

                SubscriptionPlan = proforma.SubscriptionPlan,

                Amount = proforma.Amount,

                Currency = proforma.Currency,

                PaidAtUtc = now,

                CreatedUtc = now,

                UpdatedUtc = now

            };



            _db.Invoices.Add(finalInvoice);



            if (proforma.SubscriptionPlan.HasValue)

            {

                var selected = proforma.SubscriptionPlan.Value;

                // A Pro range paying for Basic in a period starting after today keeps Pro in this
                // call; a Basic payment for a period starting today or earlier switches at once.
                var hasFutureDowngrade =

                    range.SubscriptionPlan == SubscriptionPlan.Pro &&

                    selected == SubscriptionPlan.Basic &&

                    proforma.PeriodFrom.Date > today;



                if (!hasFutureDowngrade)

                    range.SubscriptionPlan = selected;

            }



            // Status becomes Active whatever it was, and ValidTo moves to the proforma's last day,
            // so the renewal job's next start shifts past this period.
            range.SubscriptionStatus = SubscriptionStatus.Active;

            range.SubscriptionValidToUtc = proforma.PeriodTo.ToUniversalTime();



            await _db.SaveChangesAsync();



            var pdf = _invoicePdf.GenerateFinalInvoicePdf(range, finalInvoice, planDefinition);



            var supplierEmail = range.CreatedByUser.Email ?? "info@range-billing.example";

            var subject = "Daňový doklad za RangeDesk";

            var body =

                $"Evidujeme úhradu zálohové faktury {proforma.Number}. " +

                $"Předplatné je nyní platné do {proforma.PeriodTo:d}.<br/><br/>" +

                $"V příloze najdeš daňový doklad {finalInvoice.Number}.";



            var att = new EmailAttachment(

                FileName: $"Faktura_{finalInvoice.Number}.pdf",

                ContentType: "application/pdf",

                Content: pdf);



            await _emailSender.SendEmailAsync(supplierEmail, subject, body, att);

        }



        /// <summary>
        /// Keeps the decimal digits of the Id's "N"-formatted text, at most the last 10; for
        /// example 14 digits yield the final 10, and no digits yield "1".
        /// </summary>
        private string GenerateVariableSymbol(ShootingRange range)

        {

            var digits = new string(range.Id

                .ToString("N")

                .Where(char.IsDigit)

                .ToArray());



            if (digits.Length > 10)

                digits = digits[^10..];

            if (string.IsNullOrWhiteSpace(digits))

                digits = "1";

            return digits;

        }

    }

}
