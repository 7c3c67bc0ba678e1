/*
 * Holds the words and rectangles read from one PDF page, with its page number, the document's page
 * count and the page size in PDF units.
 */
using System.Collections.Generic;
using System.Windows;

namespace tab2bill.Models;

public sealed class PdfTextPage
{
    public int PageNumber { get; set; }
    public int PageCount { get; set; }

    public double PdfWidth { get; set; }
    public double PdfHeight { get; set; }

    public List<Rect> PageBounds { get; set; } = new();
    public List<PdfTextWord> Words { get; set; } = new();
}
