namespace RangeDesk.Services.Visits
{
    /// <summary>
    /// Filter and paging of the visit log, bound from the query string.
    /// </summary>
    public class VisitLogFilter
    {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string? Search { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }
}
