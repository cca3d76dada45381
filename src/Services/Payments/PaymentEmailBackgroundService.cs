/*
 * Runs a hosted loop that polls an IMAP inbox and tries to match each unseen message to a sent
 * proforma by variable symbol and amount. Each pass connects, authenticates and opens the inbox
 * read-write. Only when there is something to process does it create a DI scope for the database
 * context, billing and audit services. Messages from another sender, or without a parsable symbol
 * and amount, are audited and skipped. A match is handed to the billing service. Every fetched
 * message is flagged Seen in a finally block, so a later pass does not retry it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using RangeDesk.Data.Entities;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Billing;

namespace RangeDesk.Services.Payments;

/// <summary>
/// Periodicky kontroluje poštovní schránku (IMAP) a hledá nepřečtené e-maily s platebním
/// potvrzením z banky. Při shodě s variabilním symbolem i částkou odeslané proformy ji
/// udělá uhrazenou přes <see cref="SubscriptionBillingService.ApplyPaidProformaAsync"/>.
///
/// <para>Každá zpráva se po zpracování (i po chybě) označí jako SEEN, takže ji další
/// průchod znovu nezpracuje.</para>
/// </summary>
public class PaymentEmailBackgroundService : BackgroundService
{
    /// <summary>
    /// A hosted service is a singleton. The scope factory lets each pass resolve scoped services
    /// such as the DbContext from a fresh scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PaymentEmailOptions _options;
    private readonly ILogger<PaymentEmailBackgroundService> _logger;

    public PaymentEmailBackgroundService(
        IServiceScopeFactory scopeFactory,
        IOptions<PaymentEmailOptions> options,
        ILogger<PaymentEmailBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        // Options are read once at construction, so configuration changes after startup are not
        // picked up.
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Any exception from a pass, such as a connection, login or search failure, is logged.
            // The loop then continues after the delay, so one bad pass does not stop the service.
            try
            {
                await ProcessInboxAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PaymentEmail] Unhandled error při zpracování inboxu.");
            }

            // On shutdown the delay throws OperationCanceledException, which ends ExecuteAsync
            // without waiting out the interval. With the default of 120 seconds, each pass starts
            // about two minutes after the previous one finishes.
            await Task.Delay(TimeSpan.FromSeconds(_options.CheckIntervalSeconds), stoppingToken);
        }
    }

    private async Task ProcessInboxAsync(CancellationToken ct)
    {
        using var client = new ImapClient();
        // When UseSsl is false, StartTls is requested rather than a plain connection. The default
        // port 993 fits the SslOnConnect case.
        await client.ConnectAsync(
            _options.Host,
            _options.Port,
            _options.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
            ct);
        await client.AuthenticateAsync(_options.User, _options.Password, ct);

        // SearchAsync (i níže použité flagy/stahování) vyžadují otevřenou schránku.
        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadWrite, ct);

        var uids = await inbox.SearchAsync(SearchQuery.NotSeen, ct);
        // If nothing is unseen, the pass disconnects early and skips the scope and all database
        // work.
        if (!uids.Any())
        {
            await client.DisconnectAsync(true, ct);
            return;
        }

        // One scope, and so one DbContext, serves every message of this pass.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var billing = scope.ServiceProvider.GetRequiredService<SubscriptionBillingService>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();

        foreach (var uid in uids)
        {
            try
            {
                var message = await inbox.GetMessageAsync(uid, ct);
                // The plain-text part is preferred and HTML is used only when there is none. A
                // message with neither part is parsed from its subject alone.
                var body = message.TextBody ?? message.HtmlBody ?? string.Empty;

                // Ověření, že je e-mail opravdu od nastaveného odesílatele — jinak by se
                // dal podvrhnout platební e-mail. Kontrolu lze vypnout prázdným SenderFilter.
                if (!string.IsNullOrWhiteSpace(_options.SenderFilter))
                {
                    // Only the first From mailbox is compared, ignoring case. A message with no
                    // From mailbox gives null, which counts as a mismatch.
                    var fromAddress = message.From.Mailboxes.FirstOrDefault()?.Address;
                    if (!string.Equals(fromAddress, _options.SenderFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        await audit.LogAsync(new AuditEvent
                        {
                            EventType = AuditEventType.PaymentEmailSenderMismatch,
                            Message = $"E-mail z neznámého odesílatele: {fromAddress}",
                        });
                        await inbox.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
                        continue;
                    }
                }

                var parsed = TryParsePaymentInfo(body, message.Subject);

                // Both values are required. If either is missing, the event records the subject
                // and the first 500 characters of the body.
                if (parsed.VariableSymbol is null || parsed.Amount is null)
                {
                    await audit.LogAsync(new AuditEvent
                    {
                        EventType = AuditEventType.PaymentEmailParseFailed,
                        Message = "Nepodařilo se parsovat VS nebo částku z platebního e-mailu.",
                        DataJson = JsonSerializer.Serialize(new
                        {
                            Subject = message.Subject,
                            BodyPreview = body.Length > 500 ? body[..500] + "…" : body,
                        }),
                    });
                    await inbox.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
                    continue;
                }

                // Only proformas still in Sent status match, and the stored amount must equal the
                // parsed value in hundredths exactly. When several match, the most recently issued
                // one is taken.
                var proforma = await db.Invoices
                    .Where(i => i.Type == InvoiceType.Proforma
                             && i.Status == InvoiceStatus.Sent
                             && i.VariableSymbol == parsed.VariableSymbol
                             && i.Amount == parsed.Amount.Value)
                    .OrderByDescending(i => i.IssueDate)
                    .FirstOrDefaultAsync(ct);

                if (proforma is not null)
                {
                    // Billing runs before the audit entry, so if it fails, a PaymentEmailError is
                    // recorded instead of a match.
                    await billing.ApplyPaidProformaAsync(proforma);
                    await audit.LogAsync(new AuditEvent
                    {
                        EventType = AuditEventType.PaymentEmailProformaMatched,
                        Message = $"Spárována platba VS {parsed.VariableSymbol} s fakturou {proforma.Id}.",
                        DataJson = JsonSerializer.Serialize(new
                        {
                            ProformaId = proforma.Id,
                            parsed.VariableSymbol,
                            parsed.Amount,
                        }),
                    });
                }
                else
                {
                    await audit.LogAsync(new AuditEvent
                    {
                        EventType = AuditEventType.PaymentEmailProformaNotFound,
                        Message = $"Nebylo možné najít proformu pro VS {parsed.VariableSymbol} a částku {parsed.Amount}.",
                        DataJson = JsonSerializer.Serialize(new { parsed.VariableSymbol, parsed.Amount }),
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure on one message is logged and audited, and the loop then moves to the
                // next message.
                _logger.LogError(ex, "[PaymentEmail] Chyba při zpracování jednoho e-mailu.");
                await audit.LogAsync(new AuditEvent
                {
                    EventType = AuditEventType.PaymentEmailError,
                    Message = "Chyba při zpracování platebního e-mailu.",
                    DataJson = ex.ToString(),
                });
            }
            finally
            {
                // This runs on every path, including the skip branches and errors. If the flag
                // call itself throws, the exception leaves the pass and is caught by the loop in
                // ExecuteAsync.
                await inbox.AddFlagsAsync(uid, MessageFlags.Seen, true, ct);
            }
        }

        await client.DisconnectAsync(true, ct);
    }

    /// <summary>
    /// Vyparsuje variabilní symbol a částku z těla platebního e-mailu.
    /// </summary>
    private (string? VariableSymbol, long? Amount) TryParsePaymentInfo(string body, string? subject)
    {
        // Očekávaný formát:
        //   "Variabilní symbol: 1234567890"
        //   "Částka: 2 420,00 CZK"
        var combined = (subject ?? string.Empty) + "\n" + (body ?? string.Empty);
        // Subject and body are joined so that either can carry the values, with the subject first,
        // so a match there wins. Removing carriage returns normalises line endings.
        combined = combined.Replace("\r", "");

        // Accepts the accented and unaccented spelling and takes 1 to 10 digits, so a longer digit
        // run is cut to its first 10 digits.
        var vsMatch = Regex.Match(combined, @"Variabiln[ií]\s*symbol[:\s]+(\d{1,10})", RegexOptions.IgnoreCase);
        var vs = vsMatch.Success ? vsMatch.Groups[1].Value : null;

        // Requires exactly two decimals after a dot or comma, followed by CZK. Digit groups may be
        // separated by whitespace.
        var amountMatch = Regex.Match(combined, @"Částka[:\s]+([\d\s]+[.,]\d{2})\s*CZK", RegexOptions.IgnoreCase);
        long? amount = null;
        if (amountMatch.Success)
        {
            // For example, "2 420,00" becomes "2420.00", which parses with the invariant culture
            // to 2420.00.
            var raw = Regex.Replace(amountMatch.Groups[1].Value, @"\s", "").Replace(",", ".");
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var asDecimal))
            {
                // With exactly two decimals the multiplication is exact, so 2420.00 becomes 242000
                // and the cast loses nothing.
                amount = (long)(asDecimal * 100m);
            }
        }

        return (vs, amount);
    }
}
