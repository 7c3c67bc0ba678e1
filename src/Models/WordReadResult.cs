/*
 * Holds the result of reading a Word document: the full raw text, the ordered blocks and the
 * tables.
 */
namespace tab2bill.Models;

public sealed class WordReadResult
{
    public string RawText { get; set; } = string.Empty;
    public List<WordDocumentBlock> Blocks { get; set; } = new();
    public List<WordTableData> Tables { get; set; } = new();
}
