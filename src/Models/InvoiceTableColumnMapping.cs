/*
 * Gives one source table column a TableColumnRole, and keeps its header text and a sample value
 * alongside.
 */
namespace tab2bill.Models;

public sealed class InvoiceTableColumnMapping
{
    public int ColumnIndex { get; set; }
    public string HeaderText { get; set; } = string.Empty;
    public string SampleValue { get; set; } = string.Empty;
    public TableColumnRole Role { get; set; }
}
