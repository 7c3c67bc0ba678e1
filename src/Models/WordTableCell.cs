/*
 * Holds one table cell with its row and column. IsEmpty is true for empty or whitespace-only text.
 */
namespace tab2bill.Models;

public sealed class WordTableCell
{
    public int RowIndex { get; set; }
    public int ColumnIndex { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}
