/*
 * Provides queries and CRUD for shooting ranges through the EF Core context, plus access checks
 * based on Identity roles. The list methods return only Approved ranges, ordered by name, while
 * GetByIdAsync returns a range of any status. Users in the "Administrátor" role see every approved
 * range. Anyone else sees only ranges where an employee row links their user id to the range.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Data.Entities;
using RangeDesk.Models;
using RangeDesk.Services.Interfaces;

namespace RangeDesk.Services.Implementations;

public class ShootingRangeService : IShootingRangeService
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;

    public ShootingRangeService(
        ApplicationDbContext db,
        UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    /// <summary>
    /// This list is not tied to a user and uses the same filter and order as the administrator
    /// branch below.
    /// </summary>
    public Task<List<ShootingRange>> GetAllAsync()
        => _db.ShootingRange
            .Where(r => r.Status == ShootingRangeStatus.Approved)
            .OrderBy(r => r.Name)
            .ToListAsync();

    /// <summary>
    /// Strelnice, které uživatel s daným UserId smí vidět:
    ///   • Administrátor → všechny
    ///   • Operátor      → pouze strelnice, kde je v ShootingRangeEmployee
    /// </summary>
    public async Task<List<ShootingRange>> GetAllAccessibleForUser(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        // An unknown user id yields an empty list, not an error.
        if (user is null) return new List<ShootingRange>();

        bool isAdmin = await _userManager.IsInRoleAsync(user, "Administrátor");
        if (isAdmin)
        {
            return await _db.ShootingRange
                .Where(r => r.Status == ShootingRangeStatus.Approved)
                .OrderBy(r => r.Name)
                .ToListAsync();
        }

        // operátor — vrátit jen ty, kde má záznam v ShootingRangeEmployee
        return await _db.ShootingRange
            .Join(_db.ShootingRangeEmployee.Where(e => e.UserId == userId),
                r => r.Id,
                e => e.ShootingRangeId,
                (r, e) => r)
            .Where(r => r.Status == ShootingRangeStatus.Approved)
            .Distinct()
            .OrderBy(r => r.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Unlike the list methods, this one does not filter by status, so non-approved ranges are
    /// returned too.
    /// </summary>
    public Task<ShootingRange?> GetByIdAsync(Guid id)
        => _db.ShootingRange.FirstOrDefaultAsync(r => r.Id == id);

    public async Task<ShootingRange> CreateAsync(ShootingRange range)
    {
        _db.ShootingRange.Add(range);
        await _db.SaveChangesAsync();
        return range;
    }

    public async Task UpdateAsync(ShootingRange range)
    {
        // Update attaches the entity and marks it modified, so a detached instance with an
        // existing Id is written in full.
        _db.ShootingRange.Update(range);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Smaže strelnici. Neexistující Id se ignoruje.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        var range = await _db.ShootingRange.FindAsync(id);
        if (range is null) return;
        _db.ShootingRange.Remove(range);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Kontrola práv: může daný user vidět/použít danou strelnici?
    ///   • Administrátor → ano
    ///   • Operátor      → pouze pokud má záznam v ShootingRangeEmployee
    /// </summary>
    public async Task<bool> UserHasAccessAsync(Guid rangeId, string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null) return false;

        bool isAdmin = await _userManager.IsInRoleAsync(user, "Administrátor");
        // Administrators pass without any employee row. Neither branch checks the range's status,
        // so access to a non-approved range can still return true.
        if (isAdmin) return true;

        return await _db.ShootingRangeEmployee.AnyAsync(
            e => e.UserId == userId && e.ShootingRangeId == rangeId);
    }
}
