/*
 * Kinds of Word document block: paragraph or table.
 */
namespace tab2bill.Models
{
    public enum WordDocumentBlockType
    {
        Paragraph,
        Table
    }
}
