namespace RangeDesk.Services.Email.Models;

public class ShootingRangeRequestReceivedModel
{
    public string? UserDisplayName { get; set; }
    public string? RangeName { get; set; }   // název nové střelnice
}

/// <summary>
/// All fields are nullable, and the view must render when any of them is missing. The creator
/// fields are null when no creator is loaded.
/// </summary>
public class NewShootingRangeForApprovalModel
{
    public string? AdminDisplayName { get; set; }   // oslovení adminu (nebo "Admin")
    public string? RangeName { get; set; }          // název nové střelnice
    public string? CreatedByName { get; set; }      // kdo ji chce vytvořit
    public string? CreatedByEmail { get; set; }     // kontakt na žadatele
    public string? ApprovalUrl { get; set; }      // kam má admin kliknout
}
