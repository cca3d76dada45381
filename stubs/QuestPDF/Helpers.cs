// Stand-in for the QuestPDF package, which no registry here serves: only the members RangeDesk calls.
namespace QuestPDF.Helpers
{
    public record PageSize(float Width, float Height);

    public static class PageSizes
    {
        private const float PointsPerMillimetre = 72f / 25.4f;

        public static PageSize A4 { get; } = new(210 * PointsPerMillimetre, 297 * PointsPerMillimetre);
    }

    /// <summary>Colours as "#RRGGBB" text.</summary>
    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
        }
    }
}
