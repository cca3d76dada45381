/*
 * Sends an HTML email over SMTP, optionally with one in-memory attachment, using settings read
 * from the Email configuration section on every call. The three-argument overload forwards to the
 * four-argument one with no attachment.
 */
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Mail;

namespace RangeDesk.Services.Email;

public class SmtpEmailSender : IEmailSender
{
    private readonly IConfiguration _config;

    public SmtpEmailSender(IConfiguration config)
    {
        _config = config;
    }

    public Task SendEmailAsync(string to, string subject, string htmlBody)
        => SendEmailAsync(to, subject, htmlBody, null);

    public async Task SendEmailAsync(string to, string subject, string htmlBody, EmailAttachment? attachment)
    {
        var emailSection = _config.GetSection("Email");

        var host = emailSection["Host"];
        // Port defaults to 587 and UseSsl to true when unset. A present but malformed value makes
        // Parse throw.
        var port = int.Parse(emailSection["Port"] ?? "587");
        var useSsl = bool.Parse(emailSection["UseSsl"] ?? "true");
        var user = emailSection["User"];
        var password = emailSection["Password"];
        var fromName = emailSection["FromName"] ?? "RangeDesk";

        using var client = new SmtpClient(host, port)
        {
            EnableSsl = useSsl,
            Credentials = new NetworkCredential(user, password)
        };

        // The configured User doubles as the From address, displayed with FromName.
        using var message = new MailMessage
        {
            From = new MailAddress(user!, fromName),
            Subject = subject,
            Body = htmlBody,
            IsBodyHtml = true
        };

        message.To.Add(to);

        // Pokud je attachment, přidej ho do message
        if (attachment is not null)
        {
            // The attachment bytes are wrapped in a MemoryStream, which the Attachment reads when
            // the message is sent.
            var stream = new MemoryStream(attachment.Content);
            var att = new System.Net.Mail.Attachment(stream, attachment.FileName, attachment.ContentType);
            message.Attachments.Add(att);
        }

        await client.SendMailAsync(message);
    }
}
