// Stand-in for the QuestPDF package, which no registry here serves: only the members RangeDesk calls.
using QuestPDF.Fluent;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Kept for the callers; the stand-in needs no licence to write a PDF.</summary>
        public static Infrastructure.LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }

    /// <summary>A slot in the layout that takes decorations (padding, border, ...) and one piece of content.</summary>
    public interface IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public class TextStyle
    {
        internal float? Size { get; private init; }

        public TextStyle FontSize(float size) => new() { Size = size };
    }
}
