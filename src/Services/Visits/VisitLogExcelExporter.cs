/*
 * Writes the visit log as a one-sheet Excel workbook and returns its bytes. Row 1 holds bold
 * headings and each VisitLogRow fills the next row in list order. Times are shown in the server's
 * local time, and an empty list still yields a workbook with only the heading row.
 */
using ClosedXML.Excel;

namespace RangeDesk.Services.Visits
{
    /// <summary>
    /// Builds the visit log workbook: a header row, then one row per visit in the order given.
    /// </summary>
    public static class VisitLogExcelExporter
    {
        public static byte[] Generate(List<VisitLogRow> rows)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Návštěvy");

            string[] headers = { "Datum", "Od", "Do", "Návštěvník", "Stav", "Ověření", "Zbraně", "Dohled", "Incident", "Zapsal" };
            // ClosedXML cells are 1-based, so heading c goes to column c + 1.
            for (var c = 0; c < headers.Length; c++)
                sheet.Cell(1, c + 1).Value = headers[c];
            sheet.Row(1).Style.Font.Bold = true;

            // Data starts below the heading row, and r advances once per visit.
            var r = 2;
            foreach (var row in rows)
            {
                // Stored UTC times are converted to the server's local zone before formatting.
                sheet.Cell(r, 1).Value = row.StartAtUtc.ToLocalTime().ToString("dd.MM.yyyy");
                sheet.Cell(r, 2).Value = row.StartAtUtc.ToLocalTime().ToString("HH:mm");
                // A visit without an end time shows a dash.
                sheet.Cell(r, 3).Value = row.EndAtUtc?.ToLocalTime().ToString("HH:mm") ?? "-";
                sheet.Cell(r, 4).Value = row.VisitorName;
                sheet.Cell(r, 5).Value = row.LaneName;
                sheet.Cell(r, 6).Value = row.IdentityVerification;
                sheet.Cell(r, 7).Value = row.WeaponsFull;
                sheet.Cell(r, 8).Value = row.Supervisor;
                sheet.Cell(r, 9).Value = row.HasIssues ? "ano" : "ne";
                sheet.Cell(r, 10).Value = row.CreatedBy;
                r++;
            }

            // Runs after all rows are written so each column fits its longest value.
            sheet.Columns().AdjustToContents();

            // The workbook is saved to memory and copied out as bytes. The using statements
            // dispose both on return.
            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }
    }
}
