/*
 * Model for the approval email; the factory leaves ManageUrl null.
 */
namespace RangeDesk.Services.Email.Models;

public class ShootingRangeApprovedModel
{
    public string? UserDisplayName { get; set; }
    public string? RangeName { get; set; }
    public string? ManageUrl { get; set; }
}
