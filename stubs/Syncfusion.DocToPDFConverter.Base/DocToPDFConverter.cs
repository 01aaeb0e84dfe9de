// Replaces Syncfusion.DocToPDFConverter.DocToPDFConverter of Syncfusion.DocToPDFConverter.Base: turns a
// Syncfusion.DocIO.Base WordDocument into a PDF. The document is rebuilt as a MigraDocCore document
// (sections, header and footer, paragraphs with tab stops, line breaks, pictures and page fields, tables with
// per-cell widths and merges) and rendered by MigraDocCore.Rendering with PdfSharpCore.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using MigraColor = MigraDocCore.DocumentObjectModel.Color;
using MigraImage = MigraDocCore.DocumentObjectModel.Shapes.Image;

namespace Syncfusion.DocToPDFConverter
{
    public class DocToPDFConverter
    {
        // A4 with 36 pt side margins: 523 pt of text width, the right edge the callers' footer tab (523) aims at.
        private const double SideMargin = 36;
        private const double HairlineWidth = 0.5;

        private WordDocument m_source;

        /// <summary>
        /// Every section comes out on A4 with 36 pt side margins, whatever page size or margins the
        /// source section would have; Syncfusion's converter lays each page out from the section's
        /// own page setup. The result wraps a PdfSharpCore document rather than Syncfusion's own
        /// PDF model.
        /// </summary>
        public Syncfusion.Pdf.PdfDocument ConvertToPDF(WordDocument document)
        {
            if (ImageSource.ImageSourceImpl == null)
                ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
            m_source = document;

            Document target = new Document();
            foreach (WSection section in document.Sections)
            {
                Section s = target.AddSection();
                s.PageSetup = target.DefaultPageSetup.Clone();
                s.PageSetup.PageFormat = PageFormat.A4;
                s.PageSetup.LeftMargin = Unit.FromPoint(SideMargin);
                s.PageSetup.RightMargin = Unit.FromPoint(SideMargin);
                s.PageSetup.DifferentFirstPageHeaderFooter = section.PageSetup.DifferentFirstPage;
                s.PageSetup.OddAndEvenPagesHeaderFooter = section.PageSetup.DifferentOddAndEvenPages;
                double width = Unit.FromCentimeter(21).Point - 2 * SideMargin;

                // As in a word processor, a header or footer taller than its margin pushes the body away from it.
                List<DocumentObject> header = new List<DocumentObject>();
                AddBody(section.HeadersFooters.Header, width, p => header.Add(p), t => header.Add(t));
                header.ForEach(o => AddTo(s.Headers.Primary, o));
                double top = s.PageSetup.HeaderDistance.Point + MeasureHeight(header, width);
                if (top > s.PageSetup.TopMargin.Point)
                    s.PageSetup.TopMargin = Unit.FromPoint(top);
                List<DocumentObject> footer = new List<DocumentObject>();
                AddBody(section.HeadersFooters.Footer, width, p => footer.Add(p), t => footer.Add(t));
                footer.ForEach(o => AddTo(s.Footers.Primary, o));
                double bottom = s.PageSetup.FooterDistance.Point + MeasureHeight(footer, width);
                if (bottom > s.PageSetup.BottomMargin.Point)
                    s.PageSetup.BottomMargin = Unit.FromPoint(bottom);
                AddBody(section.Body, width, p => s.Add(p), t => s.Add(t), () => s.AddPageBreak());
            }

            PdfDocumentRenderer renderer = new PdfDocumentRenderer(true) { Document = target };
            renderer.RenderDocument();
            return new Syncfusion.Pdf.PdfDocument(renderer.PdfDocument);
        }

        private static void AddTo(MigraDocCore.DocumentObjectModel.HeaderFooter target, DocumentObject item)
        {
            if (item is Table table)
                target.Add(table);
            else
                target.Add((Paragraph)item);
        }

        /// <summary>Adds the paragraphs and tables of a text body, in order, to a MigraDoc container of the given width.</summary>
        private void AddBody(WTextBody body, double width, Action<Paragraph> addParagraph, Action<Table> addTable, Action addPageBreak = null)
        {
            foreach (object item in body.ChildEntities)
            {
                if (item is WParagraph paragraph)
                {
                    addParagraph(BuildParagraph(paragraph, width));
                    if (paragraph.ParagraphFormat.PageBreakAfter && addPageBreak != null)
                        addPageBreak();
                }
                else if (item is WTable table)
                {
                    addTable(BuildTable(table));
                }
            }
        }

        private Paragraph BuildParagraph(WParagraph source, double width)
        {
            Paragraph p = new Paragraph();
            p.Format.Alignment = source.ParagraphFormat.HorizontalAlignment == HorizontalAlignment.Center
                ? ParagraphAlignment.Center : ParagraphAlignment.Left;
            foreach (Tab tab in source.ParagraphFormat.Tabs.Items)
            {
                TabAlignment alignment = tab.Justification == TabJustification.Centered ? TabAlignment.Center : TabAlignment.Right;
                // The leader given to AddTab is ignored and every tab stop gets a leader of
                // spaces, while Syncfusion's converter draws the leader each tab was given.
                p.Format.TabStops.AddTabStop(Unit.FromPoint(tab.Position), alignment, MigraDocCore.DocumentObjectModel.TabLeader.Spaces);
            }
            WParagraphStyle style = source.StyleName == null ? null : m_source.Styles.FindByName(source.StyleName);

            foreach (object item in source.ChildEntities)
            {
                if (item is WField field)
                {
                    FormattedText text = p.AddFormattedText();
                    ApplyFont(text.Font, style, field.CharacterFormat);
                    if (field.FieldType == FieldType.FieldPage)
                        text.AddPageField();
                }
                else if (item is WTextRange range)
                {
                    FormattedText text = p.AddFormattedText();
                    ApplyFont(text.Font, style, range.CharacterFormat);
                    // A tab character moves on to the paragraph's next tab stop.
                    string[] parts = (range.Text ?? string.Empty).Split('\t');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (i > 0)
                            text.AddTab();
                        if (parts[i].Length > 0)
                            text.AddText(parts[i]);
                    }
                }
                else if (item is WBreak)
                {
                    p.AddLineBreak();
                }
                else if (item is WPicture picture)
                {
                    AddPicture(p, picture.Image, width);
                }
            }
            return p;
        }

        /// <summary>The style's font, overridden by what the run's own format sets.</summary>
        private static void ApplyFont(Font font, WParagraphStyle style, WCharacterFormat own)
        {
            WCharacterFormat format = new WCharacterFormat(null);
            if (style != null)
                format.CopyFrom(style.CharacterFormat);
            format.CopyFrom(own);
            if (!string.IsNullOrEmpty(format.FontName))
                font.Name = format.FontName;
            font.Size = Unit.FromPoint(format.FontSize);
            font.Bold = format.Bold;
            font.Color = ToColor(format.TextColor);
        }

        private static MigraColor ToColor(System.Drawing.Color color)
        {
            return new MigraColor(color.A, color.R, color.G, color.B);
        }

        /// <summary>The picture at its own size (pixels at its resolution), scaled down to fit the width it is placed in.</summary>
        private static void AddPicture(Paragraph p, System.Drawing.Image image, double width)
        {
            byte[] png;
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            double dpiX = image.HorizontalResolution > 0 ? image.HorizontalResolution : 96;
            double dpiY = image.VerticalResolution > 0 ? image.VerticalResolution : 96;
            double w = image.Width * 72.0 / dpiX;
            double h = image.Height * 72.0 / dpiY;
            if (w > width && width > 0)
            {
                h = h * width / w;
                w = width;
            }
            MigraImage picture = p.AddImage(ImageSource.FromBinary(Guid.NewGuid().ToString("N") + ".png", () => png, 100));
            picture.Width = Unit.FromPoint(w);
            picture.Height = Unit.FromPoint(h);
        }

        /// <summary>
        /// Builds the table on a grid made of every cell edge of every row, so that rows with other cell widths
        /// line up; a cell spans the grid columns between its edges, a horizontal merge the cells it joins, and
        /// a vertical merge the rows it joins.
        /// </summary>
        private Table BuildTable(WTable source)
        {
            Table table = new Table();
            if (source.Rows.Count == 0)
                return table;

            List<double> edges = new List<double> { 0 };
            foreach (WTableRow row in source.Rows)
            {
                double x = 0;
                foreach (WTableCell cell in row.Cells)
                {
                    x = Math.Round(x + cell.Width, 2);
                    if (!edges.Contains(x))
                        edges.Add(x);
                }
            }
            edges.Sort();
            for (int i = 1; i < edges.Count; i++)
                table.AddColumn(Unit.FromPoint(edges[i] - edges[i - 1]));

            // Padding and borders are read from the first row's format alone and applied to the
            // whole table; Syncfusion keeps a format per row, so there later rows with other
            // settings would look different from the first.
            RowFormat format = source.FirstRow.RowFormat;
            table.LeftPadding = Unit.FromPoint(format.Paddings.Left);
            if (format.Borders.BorderType == Syncfusion.DocIO.DLS.BorderStyle.Hairline)
                table.Borders.Width = Unit.FromPoint(HairlineWidth);

            for (int r = 0; r < source.Rows.Count; r++)
            {
                Row row = table.AddRow();
                List<WTableCell> cells = source.Rows[r].Cells;
                double x = 0;
                for (int c = 0; c < cells.Count; c++)
                {
                    WTableCell cell = cells[c];
                    double left = x;
                    x = Math.Round(x + cell.Width, 2);
                    if (cell.CellFormat.HorizontalMerge == CellMerge.Continue)
                        continue;
                    // The cells this one joins across.
                    int last = c;
                    while (last + 1 < cells.Count && cells[last + 1].CellFormat.HorizontalMerge == CellMerge.Continue)
                        last++;
                    double right = left;
                    for (int k = c; k <= last; k++)
                        right = Math.Round(right + cells[k].Width, 2);

                    int gridStart = edges.IndexOf(Math.Round(left, 2));
                    int gridEnd = edges.IndexOf(right);
                    Cell target = row.Cells[gridStart];
                    if (gridEnd - gridStart > 1)
                        target.MergeRight = gridEnd - gridStart - 1;
                    if (cell.CellFormat.VerticalMerge == CellMerge.Continue)
                        continue;
                    if (cell.CellFormat.VerticalMerge == CellMerge.Start)
                    {
                        int down = 0;
                        while (r + down + 1 < source.Rows.Count && c < source.Rows[r + down + 1].Cells.Count
                               && source.Rows[r + down + 1].Cells[c].CellFormat.VerticalMerge == CellMerge.Continue)
                            down++;
                        target.MergeDown = down;
                    }
                    if (!cell.CellFormat.BackColor.IsEmpty)
                        target.Shading.Color = ToColor(cell.CellFormat.BackColor);

                    double inner = right - left - format.Paddings.Left - table.RightPadding.Point;
                    for (int k = c; k <= last; k++)
                        AddBody(cells[k], inner, p => target.Add(p), t => target.Add(Frame(t, inner)));
                }
            }
            return table;
        }

        /// <summary>A table inside a cell goes into a text frame as wide as the cell and as high as the table lays out.</summary>
        private static TextFrame Frame(Table table, double width)
        {
            TextFrame frame = new TextFrame();
            frame.Width = Unit.FromPoint(width);
            frame.Height = Unit.FromPoint(MeasureHeight(new List<DocumentObject> { table }, width));
            frame.Add(table);
            return frame;
        }

        /// <summary>Height the paragraphs and tables take when laid out at the given width.</summary>
        private static double MeasureHeight(List<DocumentObject> content, double width)
        {
            if (content.Count == 0)
                return 0;
            Document probe = new Document();
            Section section = probe.AddSection();
            section.PageSetup = probe.DefaultPageSetup.Clone();
            section.PageSetup.PageWidth = Unit.FromPoint(width + 10);
            section.PageSetup.PageHeight = Unit.FromPoint(14400);
            section.PageSetup.LeftMargin = Unit.FromPoint(5);
            section.PageSetup.RightMargin = Unit.FromPoint(5);
            section.PageSetup.TopMargin = Unit.FromPoint(0);
            section.PageSetup.BottomMargin = Unit.FromPoint(0);
            foreach (DocumentObject item in content)
            {
                if (item is Table table)
                    section.Add(table.Clone());
                else
                    section.Add(((Paragraph)item).Clone());
            }
            DocumentRenderer renderer = new DocumentRenderer(probe);
            renderer.PrepareDocument();
            return renderer.GetRenderInfoFromPage(1).Sum(info => info.LayoutInfo.ContentArea.Height.Point);
        }
    }
}
