/*
 * Holds one ordered block of a read Word document: its type, its text and an optional table.
 */
namespace tab2bill.Models;

public sealed class WordDocumentBlock
{
    public int BlockIndex { get; set; }
    public WordDocumentBlockType BlockType { get; set; }
    public string Text { get; set; } = string.Empty;
    public WordTableData? Table { get; set; }
}
