/*
 * Builds a two-page report through ExperimentReport's private helpers, converts it to PDF with the
 * DocIO converter and reads the PDF's text and images back with PdfPig. The report's private
 * document field is pointed at a new WordDocument first, so the helpers reached through Call write
 * into the document this test lays out. Header, footer, a plate table, a protocol table with a
 * merged cell and a duration line fill page one. A page break then puts a run-data heading on page
 * two.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using DataExport;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocToPDFConverter;
using UglyToad.PdfPig;
using Xunit;

// ExperimentReport.ExportDocument reads ApplicationModel.Experiment, which holds WPF images (PresentationCore), so it
// cannot run under Mono. This test builds the report's parts with ExperimentReport's own helpers (setTableHeader,
// setTableCell, appendText, appendField, Resources.ReportHeaderImage) in the order and shape ExportDocument uses,
// then converts and saves as ExportDocument does, and reads the PDF back.
public class ExperimentReportDocumentTests
{
    private readonly ExperimentReport m_report = ExperimentReport.Instance();

    private object Call(string name, params object[] args)
    {
        // Finds a non-public instance method by name and invokes it on the shared report. The
        // arguments must match the helper's parameters in order and type, or Invoke throws.
        return typeof(ExperimentReport).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_report, args);
    }

    private static WCharacterFormat Format(WordDocument doc, float size, Color color, bool bold)
    {
        // Every format is Arial; only size, colour and weight differ between the three built
        // below.
        return new WCharacterFormat(doc) { FontName = "Arial", FontSize = size, TextColor = color, Bold = bold };
    }

    [Fact]
    public void ReportDocumentIsSavedAsPdfHoldingTheExperimentValues()
    {
        WordDocument document = new WordDocument();
        // Set before any helper is called, so the helpers work on this document and not on
        // whatever the shared report held before.
        typeof(ExperimentReport).GetField("document", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m_report, document);
        IWSection section = document.AddSection();
        WCharacterFormat charBold = Format(document, 11, Color.White, true);
        WCharacterFormat charBoldBlack = Format(document, 12, Color.Black, true);
        WCharacterFormat charRegular = Format(document, 10, Color.Black, false);

        WParagraph headerPara = section.HeadersFooters.Header.AddParagraph() as WParagraph;
        // A centred tab stop at 250 points. The leading tab in the title text moves the title
        // there, beside the logo.
        headerPara.ParagraphFormat.Tabs.AddTab(250, TabJustification.Centered, TabLeader.NoLeader);
        Image logo = (Image)typeof(ExperimentReport).Assembly.GetType("DataExport.Resources")
            .GetProperty("ReportHeaderImage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        headerPara.AppendPicture(new Bitmap(logo));
        Call("appendText", headerPara, "\tIxraNo® VALVATRO2 Experiment Report", charBoldBlack);
        WParagraph footerPara = section.HeadersFooters.Footer.AddParagraph() as WParagraph;
        // A right tab stop at 523 points puts the file name on the left and the page number on the
        // right. The page field renders as 1 and 2, which is why the last word of each page is
        // checked below.
        footerPara.ParagraphFormat.Tabs.AddTab(523, TabJustification.Right, TabLeader.NoLeader);
        Call("appendText", footerPara, "Run7.ValvatroExp", charBoldBlack);
        Call("appendText", footerPara, "\t", charBoldBlack);
        Call("appendField", footerPara, "Page", FieldType.FieldPage, charBoldBlack);

        IWTable table = section.Body.AddTable();
        RowFormat rf = new RowFormat();
        rf.Paddings.Left = 5;
        rf.Borders.BorderType = BorderStyle.Hairline;
        // Three rows of two 120-point cells: row 0 for the header, rows 1 and 2 for label and
        // value.
        table.ResetCells(3, 2, rf, 120);
        Call("setTableHeader", table, "PLATE INFORMATION", charBold, Color.Black);
        Call("setTableCell", table, 1, 0, "Plate", charRegular, HorizontalAlignment.Left);
        // The plate name passes through cleanupString and is expected unchanged in the PDF.
        Call("setTableCell", table, 1, 1, m_report.cleanupString("M04S-03 Plate"), charRegular, HorizontalAlignment.Left);
        Call("setTableCell", table, 2, 0, "Gas A", charRegular, HorizontalAlignment.Left);
        Call("setTableCell", table, 2, 1, "Nitrogen", charRegular, HorizontalAlignment.Left);

        // Protocol rows 2 and 3 are one repeat group: the repeat count is written once and merged down.
        table = section.Body.AddTable();
        // Four rows of three 82.5-point cells: header, column titles and two protocol steps.
        table.ResetCells(4, 3, rf, 82.5f);
        Call("setTableHeader", table, "PROTOCOL", charBold, Color.Black);
        Call("setTableCell", table, 1, 0, "Step", charRegular, HorizontalAlignment.Center);
        Call("setTableCell", table, 1, 1, "Repeat count", charRegular, HorizontalAlignment.Center);
        Call("setTableCell", table, 1, 2, "Type", charRegular, HorizontalAlignment.Center);
        Call("setTableCell", table, 2, 0, "1", charRegular, HorizontalAlignment.Left);
        Call("setTableCell", table, 2, 1, "37", charRegular, HorizontalAlignment.Left);
        Call("setTableCell", table, 2, 2, "Perfusion", charRegular, HorizontalAlignment.Left);
        Call("setTableCell", table, 3, 0, "2", charRegular, HorizontalAlignment.Left);
        // Merges column 1 from row 2 down to row 3, so row 3 has no repeat-count cell of its own.
        // The page then reads "1 37 Perfusion 2 Pause", with 37 only once.
        table.ApplyVerticalMerge(1, 2, 3);
        Call("setTableCell", table, 3, 2, "Pause", charRegular, HorizontalAlignment.Left);
        WParagraph paragraph = section.Body.AddParagraph() as WParagraph;
        // 3725 seconds is 3600 + 120 + 5, which the check below expects as "1 hour, 2 minutes, 5
        // seconds".
        Call("appendText", paragraph, string.Format("Total Protocol Duration: {0}", ExperimentReport.humanFormattedDuration(3725)), charRegular);
        // This break is what makes the document two pages, with RUN DATA on the second.
        paragraph.ParagraphFormat.PageBreakAfter = true;
        section.Body.AddParagraph().AppendText("RUN DATA");

        // A GUID in the name keeps repeated or parallel runs from sharing a file. The finally
        // block deletes it whether or not an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), "DataExportTest-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            new DocToPDFConverter().ConvertToPDF(document).Save(path);
            using (PdfDocument pdf = PdfDocument.Open(path))
            {
                Assert.Equal(2, pdf.NumberOfPages);
                // Words come back one by one and are joined with single spaces, so the phrase
                // checks below do not depend on the gaps between table cells.
                string[] first = pdf.GetPage(1).GetWords().Select(w => w.Text).ToArray();
                string text = string.Join(" ", first);
                Assert.Contains("IxraNo® VALVATRO2 Experiment Report", text);
                Assert.Contains("PLATE INFORMATION Plate M04S-03 Plate Gas A Nitrogen", text);
                Assert.Contains("1 37 Perfusion 2 Pause", text);
                Assert.Contains("Total Protocol Duration: 1 hour, 2 minutes, 5 seconds", text);
                Assert.Equal("1", first.Last());
                // The logo is the only picture added, so exactly one image is expected on the
                // first page.
                Assert.Single(pdf.GetPage(1).GetImages());
                Assert.Contains("RUN DATA", string.Join(" ", pdf.GetPage(2).GetWords().Select(w => w.Text)));
                Assert.Equal("2", pdf.GetPage(2).GetWords().Last().Text);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
