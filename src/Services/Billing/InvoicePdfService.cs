/*
 * Renders an invoice as an A4 PDF. Two public entry points differ only in the title and share one
 * builder. The builder lays out a header with the title and number, a customer box for the range,
 * a box of invoice identifiers and dates, a one-row item table, a total and a page-number footer.
 * Amounts are stored in hundredths of the currency, and the thread culture set in Program decides
 * their number format. The result is the finished PDF as a byte array.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Billing
{
    /// <summary>
    /// Writes the proforma and the final invoice as PDF: numbers, the range as customer, variable
    /// symbol, dates, the billed period and plan, and the amount.
    /// </summary>
    public class InvoicePdfService : IInvoicePdfService
    {
        public byte[] GenerateProformaPdf(ShootingRange range, Invoice invoice, SubscriptionPlanDefinition plan)
            => Generate("Zálohová faktura", range, invoice, plan);

        public byte[] GenerateFinalInvoicePdf(ShootingRange range, Invoice invoice, SubscriptionPlanDefinition plan)
            => Generate("Faktura – daňový doklad", range, invoice, plan);

        private static byte[] Generate(string title, ShootingRange range, Invoice invoice, SubscriptionPlanDefinition plan)
        {
            // The QuestPDF license type is set before any document is built, on every call.
            QuestPDF.Settings.License = LicenseType.Community;

            // Divides hundredths into units with the current culture. Under cs-CZ, 29900 gives
            // "299,00 CZK" and 322920 gives "3 229,20 CZK".
            var amount = $"{invoice.Amount / 100m:N2} {invoice.Currency}";
            // Any period other than Yearly is labelled monthly.
            var period = invoice.BillingPeriod == BillingPeriod.Yearly ? "roční" : "měsíční";

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(title).FontSize(18).SemiBold();
                            col.Item().Text("RangeDesk – předplatné střelnice");
                        });
                        // A fixed 160-point column on the right holds the number. The title column
                        // takes the rest of the width.
                        row.ConstantItem(160).AlignRight().Text(text =>
                        {
                            text.Span("Číslo: ").SemiBold();
                            text.Span(invoice.Number);
                        });
                    });

                    page.Content().Column(col =>
                    {
                        col.Spacing(10);

                        col.Item().Border(0.5f).Padding(10).Column(c =>
                        {
                            c.Item().Text("Odběratel").SemiBold();
                            c.Item().Text(range.Name);
                            // A range without an address prints a dash.
                            c.Item().Text(range.Address ?? "-");
                        });

                        col.Item().Border(0.5f).Padding(10).Column(c =>
                        {
                            // The reference line appears only when the invoice carries a related
                            // number.
                            if (!string.IsNullOrEmpty(invoice.RelatedNumber))
                                c.Item().Text($"K zálohové faktuře: {invoice.RelatedNumber}");
                            c.Item().Text($"Variabilní symbol: {invoice.VariableSymbol}");
                            // IssueDate and DueDate are printed as stored, while the payment time
                            // is converted from UTC to the server's local time first.
                            c.Item().Text($"Datum vystavení: {invoice.IssueDate:dd.MM.yyyy}");
                            if (invoice.DueDate.HasValue)
                                c.Item().Text($"Datum splatnosti: {invoice.DueDate.Value:dd.MM.yyyy}");
                            if (invoice.PaidAtUtc.HasValue)
                                c.Item().Text($"Uhrazeno: {invoice.PaidAtUtc.Value.ToLocalTime():dd.MM.yyyy}");
                        });

                        col.Item().Table(table =>
                        {
                            // The third column is fixed at 100 points. The first two share the
                            // remaining width 3:2.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(100);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Položka");
                                header.Cell().Element(HeaderCellStyle).Text("Období");
                                header.Cell().Element(HeaderCellStyle).AlignRight().Text("Částka");
                            });

                            // A single item row, so the total below repeats the same amount.
                            table.Cell().Element(CellStyle).Text($"Předplatné {plan.Name} ({period})");
                            table.Cell().Element(CellStyle).Text($"{invoice.PeriodFrom:dd.MM.yyyy} – {invoice.PeriodTo:dd.MM.yyyy}");
                            table.Cell().Element(CellStyle).AlignRight().Text(amount);
                        });

                        col.Item().AlignRight().Text($"Celkem k úhradě: {amount}").FontSize(12).SemiBold();
                    });

                    // The footer reads "Strana 1 / 2" style page counts on every page.
                    page.Footer().AlignRight().Text(text =>
                    {
                        text.Span("Strana ");
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Shared cell styles passed to Element, grey-filled for headings and underlined for body
        /// cells.
        /// </summary>
        private static IContainer HeaderCellStyle(IContainer container) =>
            container.Background(Colors.Grey.Lighten3).Padding(4);

        private static IContainer CellStyle(IContainer container) =>
            container.BorderBottom(0.5f).Padding(4);
    }
}
