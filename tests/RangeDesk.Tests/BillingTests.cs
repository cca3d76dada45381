using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using RangeDesk.Data;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Billing;

namespace RangeDesk.Tests;

/// <summary>This app's payment job reads the real inbox, every 2 seconds.</summary>
public class PaymentInboxApp : AppFactory
{
    public PaymentInboxApp()
    {
        // The mailbox user is the same address SendBankMail sends to, so mails from these tests
        // land in the inbox this app's payment job reads.
        With("PaymentEmail:User", "payments@rangedesk.local");
        With("PaymentEmail:CheckIntervalSeconds", "2");
    }
}

/// <summary>The renewal and payment jobs as the app starts them, and invoice numbering.</summary>
public class BillingTests : IClassFixture<PaymentInboxApp>
{
    private readonly PaymentInboxApp _app;

    public BillingTests(PaymentInboxApp app) => _app = app;

    /// <summary>
    /// Signs up a fresh owner and creates a range for that user. The range is read back untracked.
    /// The owner's e-mail is returned so tests can log in and pick that owner's mail out of the
    /// mailbox.
    /// </summary>
    private async Task<(ShootingRange Range, string OwnerEmail)> NewRange()
    {
        var email = AppFactory.NewEmail("owner");
        await Browser.SignUp(_app, email);
        var id = await _app.CreateRange(await _app.User(email));
        return (await _app.Db(db => db.ShootingRange.AsNoTracking().SingleAsync(r => r.Id == id)), email);
    }

    /// <summary>
    /// Amounts are in hundredths. For example, 29900 formats as 299.00, and the Replace over the
    /// whole body gives "299,00 CZK". The sender defaults to the configured
    /// PaymentEmail:SenderFilter, so the mail passes the sender check unless another from is given.
    /// </summary>
    private async Task SendBankMail(string variableSymbol, long amount, string? from = null)
    {
        from ??= _app.Services.GetRequiredService<IConfiguration>()["PaymentEmail:SenderFilter"];
        using var smtp = new SmtpClient("127.0.0.1", 2525);
        await smtp.SendMailAsync(new MailMessage(from!, "payments@rangedesk.local", "Příchozí platba",
            $"Variabilní symbol: {variableSymbol}\nČástka: {amount / 100m:0.00} CZK".Replace('.', ',')));
    }

    /// <summary>
    /// Polls the condition every half second for up to seconds × 2 tries (120 for the default 60,
    /// about a minute) and stops as soon as it holds. The closing Assert evaluates it once more, so
    /// a condition that never became true fails the test.
    /// </summary>
    private async Task Eventually(Func<Task<bool>> condition, int seconds = 60)
    {
        for (var i = 0; i < seconds * 2 && !await condition(); i++)
            await Task.Delay(500);
        Assert.True(await condition());
    }

    /// <summary>
    /// Expects exactly one MIME part with the given file name and checks that its decoded content
    /// begins with the PDF signature "%PDF".
    /// </summary>
    private static void AssertPdfAttachment(MimeMessage message, string fileName)
    {
        var attachment = Assert.Single(message.Attachments.OfType<MimePart>());
        Assert.Equal(fileName, attachment.FileName);
        using var content = new MemoryStream();
        attachment.Content!.DecodeTo(content);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(content.ToArray(), 0, 4));
    }

    [Fact]
    public async Task The_renewal_job_issues_one_proforma_for_an_auto_renewing_range_and_mails_it()
    {
        var (range, ownerEmail) = await NewRange();
        var owner = new Browser(_app);
        await owner.Post("/Identity/Account/Login", "/Identity/Account/Login", ("Input.Email", ownerEmail), ("Input.Password", "Heslo123!"));
        // Turns on automatic monthly renewal of the Basic plan through the subscription page; a
        // redirect means the settings were accepted.
        var saved = await owner.Post($"/Ranges/Subscription?id={range.Id}&mode=edit", "/Ranges/Subscription?handler=SaveSettings",
            ("id", range.Id.ToString()), ("SelectedSubscriptionPlan", "Basic"), ("SelectedBillingPeriod", "Monthly"),
            ("AutoRenew", "true"), ("AcceptTerms", "true"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);

        Task<List<Invoice>> Proformas() => _app.Db(db => db.Invoices.Where(i => i.RangeId == range.Id).ToListAsync());
        // The restarted app reads a different inbox, so its payment job leaves the fixture's
        // payments inbox alone. The using block disposes the restarted app once the proforma
        // appears.
        using (var restarted = _app.Restart(("PaymentEmail:User", "idle@rangedesk.local")))
        {
            // The value is discarded; the property is read only so that the restarted host starts
            // and its jobs run.
            _ = restarted.Services;
            await Eventually(async () => (await Proformas()).Count > 0);
        }
        var proforma = Assert.Single(await Proformas());
        Assert.Equal(InvoiceType.Proforma, proforma.Type);
        Assert.Equal(InvoiceStatus.Sent, proforma.Status);
        // Proforma numbers carry the PF prefix, the current year and a four-digit sequence.
        Assert.Matches($"^PF-{DateTime.Today.Year}-\\d{{4}}$", proforma.Number);
        Assert.Equal(29900, proforma.Amount);
        // A monthly period ends the day before the same date next month. For example, 10 March
        // gives 10 March to 9 April, and 31 January gives AddMonths' end of February minus one
        // day.
        Assert.Equal((DateTime.Today, DateTime.Today.AddMonths(1).AddDays(-1)), (proforma.PeriodFrom, proforma.PeriodTo));

        var mail = await Mailbox.WaitFor(m => m.IsTo(ownerEmail) && m.Subject == "Zálohová faktura za RangeDesk");
        Assert.Contains(proforma.Number, mail.HtmlBody);
        Assert.Contains($"na období {proforma.PeriodFrom:dd.MM.yyyy} – {proforma.PeriodTo:dd.MM.yyyy}", mail.HtmlBody);
        AssertPdfAttachment(mail, $"Zalohova_faktura_{proforma.Number}.pdf");

        // Runs a fresh restart for five seconds with no condition, giving the renewal job time to
        // act. The count checks that follow then show it added nothing.
        async Task RestartAndWait()
        {
            using var again = _app.Restart(("PaymentEmail:User", "idle@rangedesk.local"));
            _ = again.Services;
            await Task.Delay(5000);
        }
        await RestartAndWait();
        // A second run while the proforma is still open issues no duplicate.
        Assert.Single(await Proformas());

        // Unpaid since yesterday: the range has no running subscription, so its renewal start is today.
        await _app.Db(db => db.Invoices.Where(i => i.Id == proforma.Id).ExecuteUpdateAsync(i => i
            .SetProperty(p => p.PeriodFrom, p => p.PeriodFrom.AddDays(-1)).SetProperty(p => p.PeriodTo, p => p.PeriodTo.AddDays(-1))));
        await RestartAndWait();
        // Still one: the shifted unpaid proforma is not replaced by a new one starting today.
        Assert.Single(await Proformas());
    }

    [Fact]
    public async Task A_bank_mail_pays_the_proforma_issues_the_final_invoice_and_extends_the_subscription()
    {
        var (range, ownerEmail) = await NewRange();
        var proforma = await _app.BasicProforma(range.Id);
        // Symbol and amount match the proforma, and the default sender passes the filter, so this
        // mail should be matched.
        await SendBankMail(proforma.VariableSymbol!, proforma.Amount);

        await Eventually(() => _app.Db(db => db.Invoices.AnyAsync(i => i.Id == proforma.Id && i.Status == InvoiceStatus.Paid)));
        var paidRange = await _app.Db(db => db.ShootingRange.AsNoTracking().SingleAsync(r => r.Id == range.Id));
        Assert.Equal(SubscriptionStatus.Active, paidRange.SubscriptionStatus);
        Assert.Equal(SubscriptionPlan.Basic, paidRange.SubscriptionPlan);
        // The subscription's end is the proforma's PeriodTo converted to UTC.
        Assert.Equal(proforma.PeriodTo.ToUniversalTime(), paidRange.SubscriptionValidToUtc);
        Assert.True(paidRange.HasActiveSubscription);

        // The final invoice points back to the proforma through RelatedNumber and is numbered
        // year-NNNN, without the PF prefix.
        var final = await _app.Db(db => db.Invoices.SingleAsync(i => i.RelatedNumber == proforma.Number));
        Assert.Equal((InvoiceType.Final, InvoiceStatus.Paid, proforma.Amount), (final.Type, final.Status, final.Amount));
        Assert.Matches($"^{DateTime.Today.Year}-\\d{{4}}$", final.Number);
        var mail = await Mailbox.WaitFor(m => m.IsTo(ownerEmail) && m.Subject == "Daňový doklad za RangeDesk");
        AssertPdfAttachment(mail, $"Faktura_{final.Number}.pdf");
        // The job audits the match after the final invoice e-mail has gone out.
        await Eventually(() => _app.Audited("PaymentEmailProformaMatched", proforma.VariableSymbol));
    }

    [Fact]
    public async Task A_wrong_amount_or_a_wrong_sender_leaves_the_proforma_unpaid()
    {
        var (range, _) = await NewRange();
        var proforma = await _app.BasicProforma(range.Id);
        // One crown over: 29900 + 100 formats as "300,00", which is audited as no matching
        // proforma.
        await SendBankMail(proforma.VariableSymbol!, proforma.Amount + 100);
        await Eventually(() => _app.Audited("PaymentEmailProformaNotFound", proforma.VariableSymbol));

        var impostor = AppFactory.NewEmail("impostor");
        // Right symbol and amount from an unknown sender: the mismatch is audited under the
        // sender's address.
        await SendBankMail(proforma.VariableSymbol!, proforma.Amount, impostor);
        await Eventually(() => _app.Audited("PaymentEmailSenderMismatch", impostor));

        // Neither mail changed the proforma or the range's subscription.
        Assert.Equal(InvoiceStatus.Sent, await _app.Db(db => db.Invoices.Where(i => i.Id == proforma.Id).Select(i => i.Status).SingleAsync()));
        Assert.Equal(SubscriptionStatus.None, await _app.Db(db => db.ShootingRange.Where(r => r.Id == range.Id).Select(r => r.SubscriptionStatus).SingleAsync()));
    }

    [Fact]
    public async Task Invoice_numbers_run_per_year_with_separate_proforma_and_final_sequences()
    {
        var (range, _) = await NewRange();
        var year = DateTime.Today.Year;
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var numbers = scope.ServiceProvider.GetRequiredService<IInvoiceNumberGenerator>();
        // Reads the trailing four-digit sequence; for example, "PF-2025-0007" gives 7.
        int Sequence(string number) => int.Parse(Regex.Match(number, @"(\d{4})$").Value);

        // Invoices are added to the scope's context and stored only when SaveChangesAsync runs.
        void Add(InvoiceType type, string number) => db.Invoices.Add(new Invoice
        {
            Type = type, Number = number, RangeId = range.Id, IssueDate = DateTime.Today,
            PeriodFrom = DateTime.Today, PeriodTo = DateTime.Today, BillingPeriod = BillingPeriod.Monthly
        });

        // Getting the next numbers saves nothing, so until an invoice with that number is stored
        // the same number comes back.
        var proformaNumber = numbers.NextProformaNumber();
        var finalNumber = numbers.NextFinalNumber();
        Assert.Matches($"^PF-{year}-\\d{{4}}$", proformaNumber);
        Assert.Matches($"^{year}-\\d{{4}}$", finalNumber);

        Add(InvoiceType.Proforma, proformaNumber);
        // Last year's 9998 entries must not carry into this year's sequences.
        Add(InvoiceType.Proforma, $"PF-{year - 1}-9998");
        Add(InvoiceType.Final, $"{year - 1}-9998");
        await db.SaveChangesAsync();
        Assert.Equal(Sequence(proformaNumber) + 1, Sequence(numbers.NextProformaNumber()));
        // Only proformas were saved this year, so the final sequence has not moved.
        Assert.Equal(finalNumber, numbers.NextFinalNumber());

        Add(InvoiceType.Final, finalNumber);
        await db.SaveChangesAsync();
        // D4 pads the sequence to four digits; for example, 7 + 1 gives "0008".
        Assert.Equal($"{year}-{Sequence(finalNumber) + 1:D4}", numbers.NextFinalNumber());
        // Saving a final invoice leaves the proforma sequence where it was.
        Assert.Equal(Sequence(proformaNumber) + 1, Sequence(numbers.NextProformaNumber()));
    }
}
