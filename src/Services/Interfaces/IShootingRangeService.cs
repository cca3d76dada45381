/*
 * Data access for shooting ranges. It lists all ranges or those accessible to a user, looks one up
 * by id with a nullable result, and creates, updates or deletes by id. It also checks whether a
 * user has access to a range.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RangeDesk.Data.Entities;

namespace RangeDesk.Services.Interfaces
{
    public interface IShootingRangeService
    {
        Task<List<ShootingRange>> GetAllAsync();
        Task<List<ShootingRange>> GetAllAccessibleForUser(string ownerId);

        Task<ShootingRange?> GetByIdAsync(Guid id);
        Task<ShootingRange> CreateAsync(ShootingRange range);
        Task UpdateAsync(ShootingRange range);
        Task DeleteAsync(Guid id);
        Task<bool> UserHasAccessAsync(Guid rangeId, string userId);
    }
}
