/*
 * Holds a proforma or final invoice for one shooting range. It records the invoice's status,
 * number and optional related number, and its optional variable symbol. It also carries the issue
 * and due dates, the billed period with its monthly or yearly cycle, the optional plan and an
 * integer amount in a currency that defaults to CZK.
 */
using System;
using RangeDesk.Models;

namespace RangeDesk.Data.Entities
{
    public class Invoice
    {
        public int Id { get; set; }

        public InvoiceType Type { get; set; }
        public InvoiceStatus Status { get; set; }

        public string Number { get; set; } = null!;
        public string? RelatedNumber { get; set; }

        public Guid RangeId { get; set; }
        public ShootingRange ShootingRange { get; set; } = null!;

        public string? VariableSymbol { get; set; }

        public DateTime IssueDate { get; set; }
        /// <summary>
        /// DueDate and PaidAtUtc are nullable, unlike IssueDate and the period bounds, so both can
        /// stay unset on an invoice row.
        /// </summary>
        public DateTime? DueDate { get; set; }

        public DateTime PeriodFrom { get; set; }
        public DateTime PeriodTo { get; set; }

        public BillingPeriod BillingPeriod { get; set; }

        public SubscriptionPlan? SubscriptionPlan { get; set; }

        public long Amount { get; set; }
        public string Currency { get; set; } = "CZK";
        public DateTime? PaidAtUtc { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
