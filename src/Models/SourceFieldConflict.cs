/*
 * Puts one field's value from the Word source next to its value from the PDF source, with a label
 * for display.
 */
namespace tab2bill.Models;

public class SourceFieldConflict
{
    public InvoiceFieldKey FieldKey { get; set; }
    public string FieldLabel { get; set; } = string.Empty;
    public string WordValue { get; set; } = string.Empty;
    public string PdfValue { get; set; } = string.Empty;
}
