/*
 * Drives the range's visit log through an owner's browser session and checks its search, date
 * filters, paging, Excel export and PDF export against the database. Every test first calls
 * WithThreeVisits, which creates a new owner, range, lane and instructor and checks in three
 * visitors, the last one with the instructor; the fields it sets are what the assertions read
 * afterwards. Expected dates and times come from the stored UTC starts converted to the machine's
 * local time, since the exports are expected to print local time. The PDF test also checks the
 * audit row the export writes, the verification code stored there, and the PDF's text as read by
 * the external pdftotext tool.
 */
using System.Diagnostics;
using System.Net;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RangeDesk.Services.Exports;

namespace RangeDesk.Tests;

/// <summary>The visit log: filters, paging and both exports, with the PDF's verification code.</summary>
public class VisitLogTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;
    /// <summary>
    /// These fields stay empty until WithThreeVisits runs. xUnit makes a new instance for each
    /// test, so each test sets them again. The AppFactory fixture is shared by the class's tests,
    /// which is why every test works in its own new range.
    /// </summary>
    private Browser _owner = null!;
    private Guid _rangeId;
    private string _instructor = null!;

    public VisitLogTests(AppFactory app) => _app = app;

    /// <summary>When the range's visitors came, in the time of the app's machine (the tests run in Prague time).</summary>
    private async Task<List<DateTime>> LocalStarts() =>
        (await _app.Db(db => db.ShootingRangeVisits.Where(v => v.ShootingRangeId == _rangeId).Select(v => v.StartAtUtc).ToListAsync()))
            .Select(start => start.ToLocalTime()).ToList();

    /// <summary>
    /// The check-in order is Alena, Bohumil, Cyril, so Cyril's visit has the latest start; the
    /// paging and Excel assertions rely on that order. Each check-in must answer with a redirect,
    /// the page's success result.
    /// </summary>
    private async Task WithThreeVisits()
    {
        (_owner, _rangeId, _) = await _app.OwnerWithTrial();
        var laneId = await LanesTests.SaveLane(_app, _owner, _rangeId, "Stav 1");
        _instructor = AppFactory.NewEmail("instructor");
        var instructorId = await EmployeesTests.Employ(_app, _owner, _rangeId, _instructor, ("Instruktor", "P_ReservationsInstructor"));
        foreach (var visitor in new[] { "Alena Horáková", "Bohumil Hrabal" })
            Assert.Equal(HttpStatusCode.Redirect, (await VisitsTests.CheckIn(_owner, _rangeId, visitor, laneId)).StatusCode);
        // Only this visit gets an instructor, so the Excel row found by the Nov search is the one
        // that carries the instructor's email.
        Assert.Equal(HttpStatusCode.Redirect, (await VisitsTests.CheckIn(_owner, _rangeId, "Cyril Novák", laneId,
            ("NewVisit.InstructorEmployeeId", instructorId.ToString()))).StatusCode);
    }

    [Fact]
    public async Task Search_and_date_filters_narrow_the_log_and_paging_splits_it()
    {
        await WithThreeVisits();
        var log = $"/Ranges/VisitLog?id={_rangeId}";
        var all = await _owner.Html(log);
        Assert.Contains("Nalezeno návštěv: 3", all);

        // Search matches part of the visitor name: Hrabal keeps Bohumil Hrabal and drops the
        // others.
        var searched = await _owner.Html(log + "&Filter.Search=Hrabal");
        Assert.Contains("Bohumil Hrabal", searched);
        Assert.DoesNotContain("Cyril Novák", searched);

        // From and To are sent as yyyy-MM-dd. Tomorrow as From, or yesterday as To, leaves none of
        // today's visits, while today to tomorrow keeps all three.
        var today = DateTime.UtcNow.Date;
        Assert.Contains("Nalezeno návštěv: 0", await _owner.Html(log + $"&Filter.From={today.AddDays(1):yyyy-MM-dd}"));
        Assert.Contains("Nalezeno návštěv: 0", await _owner.Html(log + $"&Filter.To={today.AddDays(-1):yyyy-MM-dd}"));
        Assert.Contains("Nalezeno návštěv: 3", await _owner.Html(log + $"&Filter.From={today:yyyy-MM-dd}&Filter.To={today.AddDays(1):yyyy-MM-dd}"));

        // With page size 2 the log is expected newest first. Page 1 holds Cyril and Bohumil plus a
        // link to Filter.Page=2, and page 2 holds only Alena.
        var first = await _owner.Html(log + "&Filter.PageSize=2");
        var second = await _owner.Html(log + "&Filter.PageSize=2&Filter.Page=2");
        Assert.Contains("Filter.Page=2", first);
        Assert.Contains("Cyril Novák", first);
        Assert.Contains("Bohumil Hrabal", first);
        Assert.DoesNotContain("Alena Horáková", first);
        Assert.Contains("Alena Horáková", second);
        Assert.DoesNotContain("Cyril Novák", second);
    }

    [Fact]
    public async Task The_excel_export_holds_the_filtered_visits()
    {
        await WithThreeVisits();
        // Search=Nov matches only Cyril Novák, so the sheet has the header in row 1 and one data
        // row, which is why the last used row is 2.
        var response = await _owner.Get($"/Ranges/VisitLog?id={_rangeId}&Filter.Search=Nov&export=excel");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);

        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet(1);
        Assert.Equal("Návštěvník", sheet.Cell(1, 4).GetString());
        Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal("Cyril Novák", sheet.Cell(2, 4).GetString());
        Assert.Equal("Stav 1", sheet.Cell(2, 5).GetString());
        Assert.Equal(_instructor, sheet.Cell(2, 8).GetString());
        // The maximum local start is Cyril's, the last check-in. Column 1 must show its date as
        // dd.MM.yyyy and column 2 its time as HH:mm.
        var start = (await LocalStarts()).Max();
        Assert.Equal((start.ToString("dd.MM.yyyy"), start.ToString("HH:mm")), (sheet.Cell(2, 1).GetString(), sheet.Cell(2, 2).GetString()));
        // The Excel export writes an audit entry keyed by the range id.
        Assert.True(await _app.Audited("VisitLogExportExcel", _rangeId.ToString()));
    }

    [Fact]
    public async Task The_pdf_export_is_audited_with_a_code_that_verifies_and_prints_the_visits()
    {
        await WithThreeVisits();
        var response = await _owner.Get($"/Ranges/VisitLog?id={_rangeId}&export=pdf");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        var pdf = await response.Content.ReadAsByteArrayAsync();

        // SingleAsync also proves that one PDF export writes exactly one audit row for the range.
        // That row holds the record count of 3 and the code printed in the PDF.
        var export = await _app.Db(db => db.VisitExportAudits.SingleAsync(e => e.ShootingRangeId == _rangeId));
        Assert.Equal(3, export.RecordCount);
        using (var scope = _app.Services.CreateScope())
        {
            var verification = scope.ServiceProvider.GetRequiredService<ExportVerificationService>();
            // Verify is expected to accept the stored code upper-cased, so the check ignores case.
            // It must reject the same code with a count of 4, so the record count is bound into
            // the code.
            Assert.True(verification.Verify(export.Id, _rangeId, 3, export.VerificationCode.ToUpperInvariant()));
            Assert.False(verification.Verify(export.Id, _rangeId, 4, export.VerificationCode));
        }
        // A service built from an empty configuration must refuse to generate a code, throwing
        // InvalidOperationException.
        var keyless = new ExportVerificationService(new ConfigurationBuilder().Build());
        Assert.Throws<InvalidOperationException>(() => keyless.GenerateCode(export.Id, _rangeId, 3));

        // pdftotext must be found on the PATH. The trailing dash makes it write the PDF's text to
        // standard output, and the temporary file is removed once the process exits.
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, pdf);
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"\"{file}\" -") { RedirectStandardOutput = true })!;
        var text = await pdftotext.StandardOutput.ReadToEndAsync();
        await pdftotext.WaitForExitAsync();
        File.Delete(file);

        Assert.Contains($"Ověřovací kód: {export.VerificationCode}", text);
        Assert.Contains("Počet záznamů: 3", text);
        Assert.Contains("Bohumil Hrabal", text);
        // Three visits are expected to fill two pages, with each page's footer numbered against
        // the total.
        Assert.Contains("Strana 2 / 2", text);
        // Whitespace is stripped so a date and time still match when the layout splits a cell
        // across lines. Each visit must appear as its dd.MM.yyyy date joined to its HH:mm start,
        // followed by the dash that precedes the end time.
        var cells = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        Assert.All(await LocalStarts(), start => Assert.Contains(start.ToString("dd.MM.yyyyHH:mm") + "-", cells));
    }
}
