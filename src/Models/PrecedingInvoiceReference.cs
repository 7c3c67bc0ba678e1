/*
 * Refers to an earlier invoice. Number, date and amount stay as text, and any of them may be null.
 */
namespace tab2bill.Models
{
    public class PrecedingInvoiceReference
    {
        public string? InvoiceNumber { get; set; }
        public string? InvoiceDate { get; set; }
        public string? Amount { get; set; }
        public string? Note { get; set; }
    }
}
