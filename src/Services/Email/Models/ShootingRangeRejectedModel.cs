/*
 * Model for the rejection email: greeting, range name, info link.
 */
namespace RangeDesk.Services.Email.Models;

public class ShootingRangeRejectedModel
{
    public string? UserDisplayName { get; set; }
    public string? RangeName { get; set; }
    public string? MoreInfoUrl { get; set; }
}
