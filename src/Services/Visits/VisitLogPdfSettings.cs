namespace RangeDesk.Services.Visits
{
    /// <summary>
    /// The export summary printed on the first page of the visit log PDF.
    /// </summary>
    public class VisitLogPdfSettings
    {
        public string RangeName { get; set; } = string.Empty;
        public string ExportedBy { get; set; } = string.Empty;
        public DateTime ExportedAt { get; set; }
        public VisitLogFilter Filter { get; set; } = new();
        public Guid ExportId { get; set; }
        public string VerificationCode { get; set; } = string.Empty;
        public int RecordCount { get; set; }
    }
}
