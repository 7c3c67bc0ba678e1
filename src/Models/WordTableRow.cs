/*
 * Holds one table row with its index and cells.
 */
namespace tab2bill.Models;

public sealed class WordTableRow
{
    public int RowIndex { get; set; }
    public List<WordTableCell> Cells { get; set; } = new();
}
