/*
 * Builds a two-page A4 PDF in memory with PdfPig, writes it to a temporary file and reads it back
 * with PdfTextReader.ReadDocument at twice the page width with a 28-point gap. The test checks
 * word order across pages, how the pages are stacked with the gap, and the flip from PDF's upward
 * y axis to the preview's downward one.
 */
using tab2bill.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace tab2bill.Tests;

public class PdfPreviewTests
{
    [Fact]
    public void ReadDocument_places_words_of_all_pages_top_down_in_preview_scale()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("Rechnung RE-4711", 12, new PdfPoint(50, 700), font);
        builder.AddPage(PageSize.A4).AddText("Gesamt", 12, new PdfPoint(50, 100), font);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, builder.Build());

        try
        {
            // Twice the A4 width in points: every coordinate is doubled.
            var page = PdfTextReader.ReadDocument(path, 595 * 2, pageGap: 28);

            Assert.Equal(2, page.PageCount);
            // "Rechnung RE-4711" is split at the space into two words, and OrderIndex runs on
            // across pages.
            Assert.Equal(new[] { "Rechnung", "RE-4711", "Gesamt" }, page.Words.Select(w => w.Text));
            Assert.Equal(new[] { 0, 1, 2 }, page.Words.Select(w => w.OrderIndex));

            double pageHeight = page.PageBounds[0].Height;
            Assert.Equal(pageHeight + 28, page.PageBounds[1].Top, 3);
            Assert.Equal(2 * pageHeight + 28, page.PdfHeight, 3);

            // PDF y grows upwards, the preview's downwards; the second page starts below the gap.
            var first = page.Words[0].PreviewRect;
            Assert.Equal(100, first.Left, 0);
            // The baseline at y 700 doubles to 1400 from the bottom; flipped, it lies at
            // pageHeight − 1400, within 8 units.
            Assert.InRange(first.Bottom, pageHeight - 2 * 700 - 8, pageHeight - 2 * 700 + 8);
            // "Gesamt" sits at y 100, which is 200 after scaling, so it falls in the lower half of
            // the second page.
            Assert.True(page.Words[2].PreviewRect.Top > page.PageBounds[1].Top + pageHeight / 2);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
