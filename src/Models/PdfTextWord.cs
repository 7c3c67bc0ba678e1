using System.Windows;

namespace tab2bill.Models;

/// <summary>
/// One word of a PDF page in reading order, with its bounds in preview coordinates.
/// </summary>
public sealed class PdfTextWord
{
    public string Text { get; set; } = string.Empty;
    public int OrderIndex { get; set; }
    public Rect PreviewRect { get; set; }
}
