/*
 * Decides whether a given shooting range has an active license.
 */
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Billing
{
    public interface ILicenseService
    {
        bool HasActiveLicense(ShootingRange range);
    }
}
