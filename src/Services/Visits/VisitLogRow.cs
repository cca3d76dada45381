/*
 * A visit flattened to display strings. Times stay in UTC and the exporters convert them to local
 * time. The Excel export writes WeaponsFull and ignores WeaponsShort and Id.
 */
namespace RangeDesk.Services.Visits
{
    /// <summary>
    /// One visit as the log page and both exports show it.
    /// </summary>
    public class VisitLogRow
    {
        public Guid Id { get; set; }
        public DateTime StartAtUtc { get; set; }
        public DateTime? EndAtUtc { get; set; }
        public string VisitorName { get; set; } = string.Empty;
        public string LaneName { get; set; } = string.Empty;
        public string IdentityVerification { get; set; } = string.Empty;
        public string WeaponsFull { get; set; } = string.Empty;
        public string WeaponsShort { get; set; } = string.Empty;
        public string Supervisor { get; set; } = string.Empty;
        public bool HasIssues { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
    }
}
