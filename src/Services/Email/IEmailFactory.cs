/*
 * Builds ComposedEmail values for account and shooting range events. For a user these are a
 * registration confirmation and a resent confirmation, both carrying a callback URL, and a notice
 * that a range creation request was received. For admins it is a request to approve a new range,
 * and for the user again an approval or rejection notice.
 */
using System.Threading.Tasks;
using RangeDesk.Data.Entities;
using RangeDesk.Models;

namespace RangeDesk.Services.Email
{
    public interface IEmailFactory
    {
        Task<ComposedEmail> CreateRegistrationConfirmEmailAsync(ApplicationUser user, string callbackUrl);
        Task<ComposedEmail> CreateResendConfirmEmailAsync(ApplicationUser user, string callbackUrl);
        
        Task<ComposedEmail> CreateShootingRangeCreationRequestReceivedEmailAsync(ApplicationUser user,string shootingRangeName);
        
        // emails for admins
        Task<ComposedEmail> CreateNewShootingRangeForApprovalEmailAsync(ApplicationUser user,
            ShootingRange shootingRange);

        Task<ComposedEmail> CreateShootingRangeApprovedEmailAsync(ApplicationUser user, ShootingRange shootingRange);
        Task<ComposedEmail> CreateShootingRangeRejectedEmailAsync(ApplicationUser user, ShootingRange shootingRange);
    }
}
