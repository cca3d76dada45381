/*
 * Validates a reCAPTCHA token together with the client's remote IP address.
 */
using System.Threading.Tasks;

namespace RangeDesk.Services.Security
{
    public interface IRecaptchaValidator
    {
        Task<bool> IsValidAsync(string token, string remoteIp);
    }
}
