/*
 * Renders a list of visit rows into an A4 PDF in memory with QuestPDF and returns its bytes. Every
 * page has a header with the title, the range name and a "page X / Y" counter, plus a footer with
 * the export ID. The first page holds only a bordered summary of who exported the list, when, how
 * many records and which filters were used. A forced page break then starts a seven-column table
 * with one row per visit, whose cells are shaped by the two style helpers at the end.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;

namespace RangeDesk.Services.Visits
{
    public static class VisitLogPdfExporter
    {
        public static byte[] Generate(List<VisitLogRow> rows, VisitLogPdfSettings settings)
        {
            // This sets QuestPDF's process-wide license setting, and it is assigned again on each
            // call before the document is built.
            QuestPDF.Settings.License = LicenseType.Community;

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    // =========================
                    // HEADER (každá stránka)
                    // =========================
                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("Evidence návštěv").FontSize(16).SemiBold();
                            col.Item().Text(settings.RangeName).FontSize(10);
                        });

                        // A fixed 140-point slot holds the counter. QuestPDF fills in
                        // CurrentPageNumber and TotalPages during layout, so the total is correct
                        // on every page.
                        row.ConstantItem(140).AlignRight().Text(text =>
                        {
                            text.Span("Strana ");
                            text.CurrentPageNumber();
                            text.Span(" / ");
                            text.TotalPages();
                        });
                    });

                    // =========================
                    // CONTENT
                    // =========================
                    page.Content().Column(col =>
                    {
                        col.Spacing(8);

                        // ====== METADATA ====== //
                        col.Item().Border(0.5f).Padding(10).Column(m =>
                        {
                            m.Item().Text("Souhrn exportu").SemiBold();
                            // ExportedAt is converted to the server machine's local time zone and
                            // shown as day.month.year with a 24-hour clock.
                            m.Item().Text($"Exportováno: {settings.ExportedAt.ToLocalTime():dd.MM.yyyy HH:mm}");
                            m.Item().Text($"Exportoval: {settings.ExportedBy}");
                            m.Item().Text($"Počet záznamů: {settings.RecordCount}");
                            m.Item().Text($"Export ID: {settings.ExportId}");
                            m.Item().Text($"Ověřovací kód: {settings.VerificationCode}");

                            // The filter list appears when any of From, To or Search is set. A
                            // search made only of whitespace counts as unset, so it produces the
                            // "no restriction" line instead.
                            if (settings.Filter.From.HasValue ||
                                settings.Filter.To.HasValue ||
                                !string.IsNullOrWhiteSpace(settings.Filter.Search))
                            {
                                // The empty text item serves only as a blank spacer line before
                                // the filter heading.
                                m.Item().Text("");
                                m.Item().Text("Použité filtry:").SemiBold();

                                if (settings.Filter.From.HasValue)
                                    m.Item().Text($"Od: {settings.Filter.From.Value:dd.MM.yyyy}");

                                if (settings.Filter.To.HasValue)
                                    m.Item().Text($"Do: {settings.Filter.To.Value:dd.MM.yyyy}");

                                if (!string.IsNullOrWhiteSpace(settings.Filter.Search))
                                    m.Item().Text($"Hledaný text: {settings.Filter.Search}");
                            }
                            else
                            {
                                m.Item().Text("Filtr: bez omezení (všechny návštěvy)");
                            }
                        });

                        // ====== PAGE BREAK ====== //
                        col.Item().PageBreak();

                        // ====== TABLE ====== //
                        col.Item().Table(table =>
                        {
                            // The date column gets 50 points and each time column 30. The rest is
                            // split by weights that add up to 5.8. On A4 (about 595 points wide,
                            // minus 60 of margins) that leaves roughly 425 points, so the weapons
                            // column at 2.0/5.8 gets about 147 points.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(50); // Datum
                                columns.ConstantColumn(30); // Od
                                columns.ConstantColumn(30); // Do
                                columns.RelativeColumn(1.3f); // Návštěvník
                                columns.RelativeColumn(1.3f); // Ověření
                                columns.RelativeColumn(2.0f); // Zbraně
                                columns.RelativeColumn(1.2f); // Dohled
                            });

                            // HEADER ROW
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Datum");
                                header.Cell().Element(HeaderCellStyle).Text("Od");
                                header.Cell().Element(HeaderCellStyle).Text("Do");
                                header.Cell().Element(HeaderCellStyle).Text("Návštěvník");
                                header.Cell().Element(HeaderCellStyle).Text("Ověření");
                                header.Cell().Element(HeaderCellStyle).Text("Zbraně");
                                header.Cell().Element(HeaderCellStyle).Text("Dohled");
                            });

                            // DATA ROWS
                            foreach (var row in rows)
                            {
                                // The date and the start time both come from StartAtUtc converted
                                // to local time.
                                table.Cell().Element(CellStyle)
                                    .Text(row.StartAtUtc.ToLocalTime().ToString("dd.MM.yyyy"));

                                table.Cell().Element(CellStyle)
                                    .Text(row.StartAtUtc.ToLocalTime().ToString("HH:mm"));

                                // An unset EndAtUtc, such as a visit still in progress, is shown
                                // as "-".
                                table.Cell().Element(CellStyle)
                                    .Text(row.EndAtUtc?.ToLocalTime().ToString("HH:mm") ?? "-");

                                // VisitorName is printed as given, with no "-" substitute when it
                                // is empty.
                                table.Cell().Element(CellStyle)
                                    .Text(row.VisitorName);

                                // Empty or whitespace-only text in the last three columns is shown
                                // as "-" so cells never look accidentally blank.
                                table.Cell().Element(CellStyle)
                                    .Text(string.IsNullOrWhiteSpace(row.IdentityVerification)
                                        ? "-"
                                        : row.IdentityVerification);

                                table.Cell().Element(CellStyle)
                                    .Text(string.IsNullOrWhiteSpace(row.WeaponsFull)
                                        ? "-"
                                        : row.WeaponsFull);

                                table.Cell().Element(CellStyle)
                                    .Text(string.IsNullOrWhiteSpace(row.Supervisor)
                                        ? "-"
                                        : row.Supervisor);
                            }
                        });
                    });

                    // =========================
                    // FOOTER
                    // =========================
                    page.Footer().AlignRight().Text(text =>
                    {
                        // The footer repeats the export ID on every page, so each printed page can
                        // be matched to its export.
                        text.Span("Export ID: ").SemiBold();
                        text.Span(settings.ExportId.ToString());
                    });
                });
            });

            // The whole document is laid out and written into a single byte array in memory.
            return document.GeneratePdf();
        }

        // ============================
        // Styles
        // ============================

        private static IContainer HeaderCellStyle(IContainer container)
        {
            // The header cells get a light grey fill and a 1-point bottom rule, which is thicker
            // than the 0.5-point rule under data cells.
            return container
                .PaddingVertical(2)
                .PaddingHorizontal(4)
                .Background(Colors.Grey.Lighten3)
                .BorderBottom(1);
        }

        /// <summary>
        /// Data cells share the header's padding so the text in each column lines up.
        /// </summary>
        private static IContainer CellStyle(IContainer container)
        {
            return container
                .PaddingVertical(2)
                .PaddingHorizontal(4)
                .BorderBottom(0.5f);
        }
    }
}
