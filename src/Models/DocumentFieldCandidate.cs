/*
 * Describes one value found in a source document: an ID, a display label, the raw text and its
 * source type, plus nullable block, table, row and column indexes.
 */
namespace tab2bill.Models
{
    public sealed class DocumentFieldCandidate
    {
        public string Id { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public string RawValue { get; set; } = string.Empty;
        public DocumentSourceType SourceType { get; set; }
        public int? BlockIndex { get; set; }
        public int? TableIndex { get; set; }
        public int? RowIndex { get; set; }
        public int? ColumnIndex { get; set; }
    }
}
