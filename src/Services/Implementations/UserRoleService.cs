/*
 * Changes a user's global Identity roles and writes a UserRoleChanged audit event for each role
 * actually added or removed. A failed change throws InvalidOperationException listing Identity's
 * error descriptions, and no event is written for it. SetGlobalRolesAsync diffs the current roles
 * against a target set and delegates each change, removals first. Events without an acting user id
 * are attributed to "SYSTEM".
 */
namespace RangeDesk.Services.Implementations;

using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using RangeDesk.Models;
using RangeDesk.Services.Audit;
using RangeDesk.Services.Interfaces;

public class UserRoleService : IUserRoleService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IAuditService _audit;

    public UserRoleService(UserManager<ApplicationUser> userManager, IAuditService audit)
    {
        _userManager = userManager;
        _audit = audit;
    }

    public async Task AddGlobalRoleAsync(ApplicationUser user, string roleName,
        string? changedByUserId = null, string? ip = null)
    {
        // If the user already holds the role, the method returns without calling Identity or
        // auditing, so repeated adds are no-ops.
        if (await _userManager.IsInRoleAsync(user, roleName))
            return;

        var result = await _userManager.AddToRoleAsync(user, roleName);
        if (!result.Succeeded)
            throw new InvalidOperationException(
                $"Cannot add role {roleName}: {string.Join(", ", result.Errors.Select(e => e.Description))}");

        await _audit.LogAsync(new AuditEvent
        {
            OccurredAt = DateTime.UtcNow,
            EventType = AuditEventType.UserRoleChanged,
            UserId = changedByUserId ?? "SYSTEM",
            IpAddress = ip,
            Message = $"Role '{roleName}' was ADDED to user '{user.Id}'.",
            DataJson = JsonSerializer.Serialize(new
            {
                TargetUserId = user.Id,
                RoleName = roleName,
                Action = "Add",
                IsGlobal = true
            }),
        });
    }

    public async Task RemoveGlobalRoleAsync(ApplicationUser user, string roleName,
        string? changedByUserId = null, string? ip = null)
    {
        // Unlike the add path there is no membership check first, so Identity's result decides
        // what happens when the user does not hold the role.
        var result = await _userManager.RemoveFromRoleAsync(user, roleName);
        if (!result.Succeeded)
            throw new InvalidOperationException(
                $"Cannot remove role {roleName}: {string.Join(", ", result.Errors.Select(e => e.Description))}");

        await _audit.LogAsync(new AuditEvent
        {
            OccurredAt = DateTime.UtcNow,
            EventType = AuditEventType.UserRoleChanged,
            UserId = changedByUserId ?? "SYSTEM",
            IpAddress = ip,
            Message = $"Role '{roleName}' was REMOVED from user '{user.Id}'.",
            DataJson = JsonSerializer.Serialize(new
            {
                TargetUserId = user.Id,
                RoleName = roleName,
                Action = "Remove",
                IsGlobal = true
            }),
        });
    }

    public async Task SetGlobalRolesAsync(ApplicationUser user, IEnumerable<string> newRoles,
        string? changedByUserId = null, string? ip = null)
    {
        var current = await _userManager.GetRolesAsync(user);
        // Except is set-based and, for strings, case-sensitive by default. With current {Admin,
        // Operator} and new {Operator, Viewer}, Viewer is added and Admin removed.
        var toAdd = newRoles.Except(current).ToList();
        var toRemove = current.Except(newRoles).ToList();

        // Each change is saved and audited on its own. If one throws, earlier changes stay applied
        // and later ones are skipped.
        foreach (var r in toRemove)
              await RemoveGlobalRoleAsync(user, r, changedByUserId, ip);
        foreach (var r in toAdd)
            await AddGlobalRoleAsync(user, r, changedByUserId, ip);
    }
}
