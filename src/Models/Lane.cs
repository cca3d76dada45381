namespace RangeDesk.Models
{
    /// <summary>
    /// Form input of the lanes page. An empty Id creates a new lane; RangeId must be the range in the
    /// current context.
    /// </summary>
    public class Lane
    {
        public Guid Id { get; set; }
        public Guid RangeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int LengthMeters { get; set; }
        public string? Direction { get; set; }
        public bool IsCovered { get; set; }
        public string? TimeRestriction { get; set; }
        public bool HasSeasonRestriction { get; set; }
        public int? SeasonStartMonth { get; set; }
        public int? SeasonEndMonth { get; set; }
        public List<Guid> AllowedWeaponIds { get; set; } = new();
    }
}
