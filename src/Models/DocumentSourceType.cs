/*
 * Names the document element a value comes from: paragraph, table cell or table row.
 */
namespace tab2bill.Models
{
    public enum DocumentSourceType
    {
        Paragraph,
        TableCell,
        TableRow
    }
}
