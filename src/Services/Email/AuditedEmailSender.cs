/*
 * Wraps another IEmailSender so that each send attempt leaves an audit record. The caller's IP is
 * read from the current HTTP context. The message then goes to the inner sender. Afterwards either
 * an EmailSent event is logged, carrying the recipient, subject, a body preview and the attachment
 * name, or, if an exception is thrown, an EmailFailed event with the error message is logged and
 * the exception is rethrown to the caller.
 */
using Microsoft.AspNetCore.Http;
using RangeDesk.Services.Audit;
using System.Text.Json;

namespace RangeDesk.Services.Email;

public class AuditedEmailSender : IEmailSender
{
    private readonly IEmailSender _inner;
    private readonly IAuditService _auditService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public AuditedEmailSender(
        IEmailSender inner,
        IAuditService auditService,
        IHttpContextAccessor httpContextAccessor)
    {
        _inner = inner;
        _auditService = auditService;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The three-argument overload forwards with a null attachment, so both overloads share one
    /// audit path.
    /// </summary>
    public Task SendEmailAsync(string email, string subject, string htmlMessage)
        => SendEmailAsync(email, subject, htmlMessage, null);

    public async Task SendEmailAsync(string email, string subject, string htmlMessage, EmailAttachment? attachment)
    {
        // Outside a request, HttpContext is null and the IP is logged as null instead of throwing.
        var ip = _httpContextAccessor.HttpContext?
                    .Connection.RemoteIpAddress?.ToString();

        // malý "preview" těla, ne celý HTML (kvůli velikosti a hezkosti logu)
        string preview = htmlMessage.Length > 400
            ? htmlMessage.Substring(0, 400)
            : htmlMessage;

        try
        {
            // The success event is written only after the inner send returns. If that logging call
            // itself throws, the catch below records an EmailFailed event and rethrows.
            await _inner.SendEmailAsync(email, subject, htmlMessage, attachment);

            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.EmailSent,
                IpAddress = ip,
                Message = $"Email poslán na {email}",
                DataJson = JsonSerializer.Serialize(new
                {
                    To = email,
                    Subject = subject,
                    Preview = preview,
                    AttachmentFileName = attachment?.FileName
                })
            });
        }
        catch (Exception ex)
        {
            await _auditService.LogAsync(new AuditEvent
            {
                EventType = AuditEventType.EmailFailed,
                IpAddress = ip,
                Message = $"Chyba při odesílání emailu na {email}",
                DataJson = JsonSerializer.Serialize(new
                {
                    To = email,
                    Subject = subject,
                    Error = ex.Message,
                    AttachmentFileName = attachment?.FileName
                })
            });
            // A bare throw keeps the original exception and its stack trace after the failure is
            // recorded.
            throw;
        }
    }
}
