/*
 * Reads every page of a PDF file and merges them into one tall preview surface. Pages are scaled
 * to a common target width and stacked top to bottom with a gap between them, and each extracted
 * word gets a rectangle in that surface's top-left coordinate system. Page bounds, word rectangles
 * and the running order index all advance together in one loop, so words keep reading order across
 * pages and can be matched to the page rectangle they fall in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Util;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class PdfTextReader
    {
        /// <summary>
        /// An empty path or a missing file throws before the document is opened. The result
        /// describes all pages at once, so PageNumber is fixed at 1 while PageCount holds the real
        /// count.
        /// </summary>
        public static PdfTextPage ReadDocument(string pdfFilePath, double targetPageWidth, double pageGap = 28.0)
        {
            if (string.IsNullOrWhiteSpace(pdfFilePath))
                throw new ArgumentException("Der PDF-Dateipfad ist leer.", nameof(pdfFilePath));

            if (!System.IO.File.Exists(pdfFilePath))
                throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", pdfFilePath);

            using var document = PdfDocument.Open(pdfFilePath);

            var result = new PdfTextPage
            {
                PageNumber = 1,
                PageCount = document.NumberOfPages
            };

            // stitchedTop is where the next page starts in preview units; stitchedWidth tracks the
            // widest scaled page.
            double stitchedTop = 0.0;
            double stitchedWidth = 0.0;
            int orderIndex = 0;

            for (int pageNum = 1; pageNum <= document.NumberOfPages; pageNum++)
            {
                var page = document.GetPage(pageNum);

                double pageWidth = page.Width;
                double pageHeight = page.Height;

                // Each page is scaled to targetPageWidth, e.g. a 595-point-wide page with a target
                // of 1190 gets scale 2. A non-positive target keeps scale 1, and Math.Max stops a
                // zero page width from dividing by zero.
                double scale = targetPageWidth > 0.0
                    ? targetPageWidth / Math.Max(1.0, pageWidth)
                    : 1.0;

                double previewPageWidth = pageWidth * scale;
                double previewPageHeight = pageHeight * scale;

                result.PageBounds.Add(new Rect(
                    0.0,
                    stitchedTop,
                    previewPageWidth,
                    previewPageHeight));

                stitchedWidth = Math.Max(stitchedWidth, previewPageWidth);

                // Words come from PdfPig's nearest-neighbour grouping; whitespace-only words are
                // skipped and do not use up an order index.
                var extractor = NearestNeighbourWordExtractor.Instance;
                var words = page.GetWords(extractor).ToList();

                foreach (var word in words)
                {
                    string text = Normalize(word.Text);
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    PdfRectangle bbox = word.BoundingBox;

                    // PDF-Koordinaten haben unten-links den Ursprung:
                    // X nach rechts, Y nach oben.
                    //
                    // Für ein WPF-Overlay brauchen wir oben-links als Ursprung
                    // und Y nach unten. Deshalb wird die Seite an ihrer echten Fläche
                    // von unten her gespiegelt.
                    double left = bbox.Left * scale;
                    // Bottom + Height is the word's upper edge in PDF units, so subtracting its
                    // scaled value from the page height gives the distance from the page top.
                    // Example: page height 842, scale 1, word bottom 100 and height 10 give top
                    // 732 on the first page, plus the page offset on later pages.
                    double top = stitchedTop +
                                 (previewPageHeight - (bbox.Bottom + bbox.Height) * scale);
                    // Width and height are at least 1, so very thin words still get a usable
                    // rectangle.
                    double width = Math.Max(1.0, bbox.Width * scale);
                    double height = Math.Max(1.0, bbox.Height * scale);

                    result.Words.Add(new PdfTextWord
                    {
                        Text = text,
                        OrderIndex = orderIndex++,
                        PreviewRect = new Rect(left, top, width, height)
                    });
                }

                // The gap is added only between pages, so PdfHeight ends at the last page's bottom
                // edge. With two 842-high pages and the default gap of 28, the second page starts
                // at 870 and the total height is 1712.
                stitchedTop += previewPageHeight;

                if (pageNum < document.NumberOfPages)
                    stitchedTop += pageGap;
            }

            result.PdfWidth = stitchedWidth;
            result.PdfHeight = stitchedTop;

            return result;
        }

        /// <summary>
        /// Collapses every run of whitespace to one space and trims, e.g. 'Netto\n  Betrag '
        /// becomes 'Netto Betrag'.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = Regex.Replace(value, @"\s+", " ");
            return value.Trim();
        }
    }
}
