/*
 * Sends an HTML email with a subject to one address; an overload adds one attachment.
 */
using System.Threading.Tasks;

namespace RangeDesk.Services.Email
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string htmlMessage);
        Task SendEmailAsync(string email, string subject, string htmlMessage, EmailAttachment attachment);
    }
}
