/*
 * Renders proforma and final invoices as PDF byte arrays from a range, the invoice and its plan
 * definition.
 */
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Billing
{
    public interface IInvoicePdfService
    {
        byte[] GenerateProformaPdf(ShootingRange range, Invoice invoice, SubscriptionPlanDefinition plan);

        byte[] GenerateFinalInvoicePdf(ShootingRange range, Invoice invoice, SubscriptionPlanDefinition plan);
    }
}
