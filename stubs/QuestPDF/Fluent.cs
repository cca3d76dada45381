// Stand-in for the QuestPDF package, which no registry here serves: only the members RangeDesk calls.
// The descriptors only record what the caller builds; Rendering.cs lays it out with MigraDocCore.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    internal sealed class Box : IContainer
    {
        public float PadTop, PadRight, PadBottom, PadLeft, Border, BorderBottom;
        public string? Background;
        public bool AlignRight;
        public object? Content;

        public bool IsDecorated => PadTop + PadRight + PadBottom + PadLeft + Border + BorderBottom > 0 || Background != null;
    }

    internal sealed class PageBreakMarker
    {
    }

    public class Document : IDocumentContainer
    {
        internal List<PageDescriptor> Pages { get; } = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }

        public byte[] GeneratePdf() => Rendering.PdfRenderer.Render(Pages);
    }

    public class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginSize { get; private set; }
        internal float DefaultFontSize { get; private set; } = 12;
        internal Box HeaderBox { get; } = new();
        internal Box ContentBox { get; } = new();
        internal Box FooterBox { get; } = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value) => MarginSize = value;

        /// <summary>
        /// Keeps only the font size from the style, whereas QuestPDF applies the whole default text
        /// style.
        /// </summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) =>
            DefaultFontSize = handler(new TextStyle()).Size ?? DefaultFontSize;

        public IContainer Header() => HeaderBox;

        public IContainer Content() => ContentBox;

        public IContainer Footer() => FooterBox;
    }

    public class ColumnDescriptor
    {
        internal float SpacingSize { get; private set; }
        internal List<Box> Items { get; } = new();

        public void Spacing(float value) => SpacingSize = value;

        public IContainer Item()
        {
            var box = new Box();
            Items.Add(box);
            return box;
        }
    }

    public class RowDescriptor
    {
        internal List<(Box Box, float Size, bool Constant)> Items { get; } = new();

        public IContainer RelativeItem(float size = 1) => Add(size, false);

        public IContainer ConstantItem(float size) => Add(size, true);

        private Box Add(float size, bool constant)
        {
            var box = new Box();
            Items.Add((box, size, constant));
            return box;
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal List<(float Size, bool Constant)> Columns { get; } = new();

        public void ConstantColumn(float width) => Columns.Add((width, true));

        public void RelativeColumn(float size = 1) => Columns.Add((size, false));
    }

    public class TableCellDescriptor
    {
        internal List<Box> Cells { get; } = new();

        public IContainer Cell()
        {
            var box = new Box();
            Cells.Add(box);
            return box;
        }
    }

    public class TableDescriptor
    {
        internal TableColumnsDefinitionDescriptor ColumnsDefinitionDescriptor { get; } = new();
        internal TableCellDescriptor HeaderCells { get; } = new();
        internal TableCellDescriptor BodyCells { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(ColumnsDefinitionDescriptor);

        /// <summary>Header rows repeat on every page the table spans.</summary>
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

        public IContainer Cell() => BodyCells.Cell();
    }

    internal enum SpanKind
    {
        Text,
        PageNumber,
        TotalPages
    }

    public class TextSpanDescriptor
    {
        internal SpanKind Kind { get; init; }
        internal string Text { get; init; } = "";
        internal float? Size { get; private set; }
        internal bool Bold { get; private set; }

        public TextSpanDescriptor FontSize(float size)
        {
            Size = size;
            return this;
        }

        /// <summary>
        /// Records a single bold flag, whereas QuestPDF sets the font weight to semi-bold.
        /// </summary>
        public TextSpanDescriptor SemiBold()
        {
            Bold = true;
            return this;
        }
    }

    public class TextDescriptor
    {
        internal List<TextSpanDescriptor> Spans { get; } = new();

        public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor { Text = text ?? "" });

        public void CurrentPageNumber() => Add(new TextSpanDescriptor { Kind = SpanKind.PageNumber });

        public void TotalPages() => Add(new TextSpanDescriptor { Kind = SpanKind.TotalPages });

        private TextSpanDescriptor Add(TextSpanDescriptor span)
        {
            Spans.Add(span);
            return span;
        }
    }

    public static class ContainerExtensions
    {
        /// <summary>
        /// Every decoration changes the same box in place. QuestPDF instead wraps the container in
        /// a new element per call, where order matters, for example whether a background covers the
        /// padding.
        /// </summary>
        private static Box Decorate(IContainer container, Action<Box> change)
        {
            var box = (Box)container;
            change(box);
            return box;
        }

        public static IContainer Padding(this IContainer c, float value) =>
            Decorate(c, b => { b.PadTop += value; b.PadBottom += value; b.PadLeft += value; b.PadRight += value; });

        public static IContainer PaddingVertical(this IContainer c, float value) =>
            Decorate(c, b => { b.PadTop += value; b.PadBottom += value; });

        public static IContainer PaddingHorizontal(this IContainer c, float value) =>
            Decorate(c, b => { b.PadLeft += value; b.PadRight += value; });

        public static IContainer Border(this IContainer c, float width) => Decorate(c, b => b.Border = width);

        public static IContainer BorderBottom(this IContainer c, float width) => Decorate(c, b => b.BorderBottom = width);

        public static IContainer Background(this IContainer c, string color) => Decorate(c, b => b.Background = color);

        public static IContainer AlignRight(this IContainer c) => Decorate(c, b => b.AlignRight = true);

        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> style) => style(c);

        public static void PageBreak(this IContainer c) => Decorate(c, b => b.Content = new PageBreakMarker());

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => Fill(c, handler);

        public static void Row(this IContainer c, Action<RowDescriptor> handler) => Fill(c, handler);

        public static void Table(this IContainer c, Action<TableDescriptor> handler) => Fill(c, handler);

        public static void Text(this IContainer c, Action<TextDescriptor> handler) => Fill(c, handler);

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var descriptor = new TextDescriptor();
            ((Box)c).Content = descriptor;
            return descriptor.Span(text);
        }

        /// <summary>
        /// A second call on the same container replaces its earlier content. QuestPDF instead
        /// raises an error when a single-child container is given another child.
        /// </summary>
        private static void Fill<T>(IContainer c, Action<T> handler) where T : new()
        {
            var descriptor = new T();
            handler(descriptor);
            ((Box)c).Content = descriptor;
        }
    }
}
