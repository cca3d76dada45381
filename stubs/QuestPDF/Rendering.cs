// Stand-in for the QuestPDF package, which no registry here serves: lays the recorded descriptors out as a
// MigraDocCore document and writes it as PDF with PdfSharpCore (unicode, font family "DejaVu Sans").
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Fluent;

namespace QuestPDF.Rendering
{
    /// <summary>
    /// Turns the recorded page descriptors into PDF bytes. Each page becomes a MigraDocCore section
    /// sized from its descriptor. Its header, content and footer boxes are walked recursively into
    /// paragraphs and tables. PdfSharpCore then renders the document and saves it to memory.
    /// Decorated boxes become one-cell tables, rows and tables split their width through
    /// ColumnWidths, and AddWrapped breaks any word too wide for its column. QuestPDF lays the
    /// header and footer out with the page and gives the content what is left; here Measure only
    /// estimates their heights, and that space is reserved through the body margins.
    /// </summary>
    internal static class PdfRenderer
    {
        private const string FontFamily = "DejaVu Sans";
        private const float LineFactor = 1.25f;

        public static byte[] Render(List<PageDescriptor> pages)
        {
            var document = new MigraDocCore.DocumentObjectModel.Document();
            document.Styles["Normal"].Font.Name = FontFamily;

            foreach (var page in pages)
            {
                var section = document.AddSection();
                var setup = section.PageSetup;
                var width = page.PageSize.Width - 2 * page.MarginSize;
                setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
                setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
                setup.LeftMargin = setup.RightMargin = Unit.FromPoint(page.MarginSize);

                // MigraDoc's header and footer do not push the body away, so the body margins make room for them.
                var headerHeight = Measure(page.HeaderBox, page.DefaultFontSize);
                var footerHeight = Measure(page.FooterBox, page.DefaultFontSize);
                setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(page.MarginSize);
                setup.TopMargin = Unit.FromPoint(page.MarginSize + headerHeight + (headerHeight > 0 ? 8 : 0));
                setup.BottomMargin = Unit.FromPoint(page.MarginSize + footerHeight + (footerHeight > 0 ? 8 : 0));

                Render(page.HeaderBox, section.Headers.Primary.Elements, width, page.DefaultFontSize, false);
                Render(page.ContentBox, section.Elements, width, page.DefaultFontSize, false);
                Render(page.FooterBox, section.Footers.Primary.Elements, width, page.DefaultFontSize, false);
            }

            var renderer = new PdfDocumentRenderer(true) { Document = document };
            renderer.RenderDocument();
            using var stream = new MemoryStream();
            renderer.PdfDocument.Save(stream, false);
            return stream.ToArray();
        }

        private static void Render(Box box, DocumentElements target, float width, float fontSize, bool alignRight)
        {
            alignRight |= box.AlignRight;
            if (!box.IsDecorated)
            {
                RenderContent(box.Content, target, width, fontSize, alignRight, null);
                return;
            }

            // Border, background and padding: a one-cell table around the content.
            var table = NewTable(target);
            table.TopPadding = Unit.FromPoint(box.PadTop);
            table.BottomPadding = Unit.FromPoint(box.PadBottom);
            table.LeftPadding = Unit.FromPoint(box.PadLeft);
            table.RightPadding = Unit.FromPoint(box.PadRight);
            table.AddColumn(Unit.FromPoint(width));
            var cell = table.AddRow().Cells[0];
            DecorateCell(cell, box);
            RenderContent(box.Content, cell.Elements, width - box.PadLeft - box.PadRight, fontSize, alignRight, null);
        }

        /// <summary>A box that is a table cell: its border and background go to the cell, its padding to the text.</summary>
        private static void RenderInCell(Box box, Cell cell, float width, float fontSize)
        {
            DecorateCell(cell, box);
            RenderContent(box.Content, cell.Elements, width - box.PadLeft - box.PadRight, fontSize, box.AlignRight, box);
        }

        private static void RenderContent(object? content, DocumentElements target, float width, float fontSize,
            bool alignRight, Box? textPadding)
        {
            switch (content)
            {
                case TextDescriptor text:
                    RenderText(text, target.AddParagraph(), width, fontSize, alignRight, textPadding);
                    break;
                case PageBreakMarker:
                    target.AddPageBreak();
                    break;
                case ColumnDescriptor column:
                    for (var i = 0; i < column.Items.Count; i++)
                    {
                        if (i > 0 && column.SpacingSize > 0 && column.Items[i - 1].Content is not PageBreakMarker
                            && column.Items[i].Content is not PageBreakMarker)
                        {
                            var spacer = target.AddParagraph();
                            spacer.Format.Font.Size = 1;
                            spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
                            spacer.Format.LineSpacing = Unit.FromPoint(column.SpacingSize);
                        }
                        Render(column.Items[i], target, width, fontSize, alignRight);
                    }
                    break;
                case RowDescriptor row:
                {
                    var widths = ColumnWidths(row.Items.Select(i => (i.Size, i.Constant)).ToList(), width);
                    var table = NewTable(target);
                    foreach (var w in widths)
                        table.AddColumn(Unit.FromPoint(w));
                    var tableRow = table.AddRow();
                    for (var i = 0; i < row.Items.Count; i++)
                        RenderInCell(row.Items[i].Box, tableRow.Cells[i], widths[i], fontSize);
                    break;
                }
                case TableDescriptor tableDescriptor:
                {
                    var widths = ColumnWidths(tableDescriptor.ColumnsDefinitionDescriptor.Columns, width);
                    var table = NewTable(target);
                    foreach (var w in widths)
                        table.AddColumn(Unit.FromPoint(w));
                    AddCells(table, tableDescriptor.HeaderCells.Cells, widths, fontSize, heading: true);
                    AddCells(table, tableDescriptor.BodyCells.Cells, widths, fontSize, heading: false);
                    break;
                }
            }
        }

        /// <summary>Cells fill the table left to right, a new row each time the columns run out.</summary>
        private static void AddCells(Table table, List<Box> cells, float[] widths, float fontSize, bool heading)
        {
            Row? row = null;
            for (var i = 0; i < cells.Count; i++)
            {
                var columnIndex = i % widths.Length;
                if (columnIndex == 0)
                {
                    row = table.AddRow();
                    row.HeadingFormat = heading;
                }
                RenderInCell(cells[i], row!.Cells[columnIndex], widths[columnIndex], fontSize);
            }
        }

        private static void RenderText(TextDescriptor text, Paragraph paragraph, float width, float fontSize, bool alignRight,
            Box? padding)
        {
            paragraph.Format.Font.Size = fontSize;
            if (alignRight)
                paragraph.Format.Alignment = ParagraphAlignment.Right;
            if (padding != null)
            {
                paragraph.Format.SpaceBefore = Unit.FromPoint(padding.PadTop);
                paragraph.Format.SpaceAfter = Unit.FromPoint(padding.PadBottom);
                paragraph.Format.LeftIndent = Unit.FromPoint(padding.PadLeft);
                paragraph.Format.RightIndent = Unit.FromPoint(padding.PadRight);
            }

            foreach (var span in text.Spans)
            {
                var formatted = paragraph.AddFormattedText();
                formatted.Font.Size = span.Size ?? fontSize;
                formatted.Font.Bold = span.Bold;
                switch (span.Kind)
                {
                    case SpanKind.PageNumber:
                        formatted.AddPageField();
                        break;
                    case SpanKind.TotalPages:
                        formatted.AddNumPagesField();
                        break;
                    default:
                        AddWrapped(formatted, span.Text, new XFont(FontFamily, span.Size ?? fontSize,
                            span.Bold ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode)), width);
                        break;
                }
            }
        }

        /// <summary>
        /// Text stays inside its column: MigraDoc wraps after spaces and hyphens, and a word wider than the column is
        /// broken here where it reaches the column's edge, measured with the font it is laid out with.
        /// </summary>
        private static void AddWrapped(FormattedText formatted, string text, XFont font, float width)
        {
            var graphics = XGraphics.CreateMeasureContext(new XSize(width, width), XGraphicsUnit.Point, XPageDirection.Downwards);
            bool Fits(string part) => graphics.MeasureString(part.TrimEnd(' '), font).Width <= width;
            var line = new StringBuilder();
            foreach (var word in Regex.Split(text, "(?<=[ -])"))
            {
                if (Fits(word))
                {
                    line.Append(word);
                    continue;
                }
                var piece = "";
                foreach (var c in word)
                {
                    if (piece.Length > 0 && !Fits(piece + c))
                    {
                        formatted.AddText(line.Append(piece).ToString());
                        formatted.AddLineBreak();
                        line.Clear();
                        piece = "";
                    }
                    piece += c;
                }
                line.Append(piece);
            }
            formatted.AddText(line.ToString());
        }

        private static Table NewTable(DocumentElements target)
        {
            var table = target.AddTable();
            table.Rows.LeftIndent = 0;
            table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = 0;
            return table;
        }

        private static void DecorateCell(Cell cell, Box box)
        {
            if (box.Border > 0)
                cell.Borders.Width = Unit.FromPoint(box.Border);
            if (box.BorderBottom > 0)
                cell.Borders.Bottom.Width = Unit.FromPoint(box.BorderBottom);
            if (box.Background is { Length: 7 } hex && hex[0] == '#')
            {
                var rgb = int.Parse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                cell.Shading.Color = new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            }
        }

        /// <summary>Constant columns keep their width in points; relative ones share what is left.</summary>
        private static float[] ColumnWidths(List<(float Size, bool Constant)> columns, float width)
        {
            var constant = columns.Where(c => c.Constant).Sum(c => c.Size);
            var relative = columns.Where(c => !c.Constant).Sum(c => c.Size);
            var rest = Math.Max(0, width - constant);
            return columns.Select(c => c.Constant ? c.Size : rest * c.Size / relative).ToArray();
        }

        /// <summary>Approximate height in points, used to keep the body clear of the header and footer.</summary>
        private static float Measure(Box box, float fontSize)
        {
            float content = box.Content switch
            {
                TextDescriptor text => text.Spans.Select(s => s.Size ?? fontSize).DefaultIfEmpty(fontSize).Max() * LineFactor,
                ColumnDescriptor column => column.Items.Sum(i => Measure(i, fontSize))
                                           + column.SpacingSize * Math.Max(0, column.Items.Count - 1),
                RowDescriptor row => row.Items.Select(i => Measure(i.Box, fontSize)).DefaultIfEmpty(0).Max(),
                _ => 0
            };
            return content > 0 ? content + box.PadTop + box.PadBottom : 0;
        }
    }
}
