/*
 * Holds a table read from Word, with an optional header row index and the source table indexes it
 * came from.
 */
namespace tab2bill.Models;

public sealed class WordTableData
{
    public int TableIndex { get; set; }
    public int? HeaderRowIndex { get; set; }
    public List<WordTableRow> Rows { get; set; } = new();
    public int RowCount => Rows.Count;
    /// <summary>
    /// The widest row sets the count, so rows of 3 and 5 cells give 5, and no rows give 0. The
    /// value is recomputed on every access.
    /// </summary>
    public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Count);
    public List<int> SourceTableIndexes { get; set; } = new();
}
