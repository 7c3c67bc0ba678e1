/*
 * Carries one bank account's name, holder, bank, IBAN and BIC as nullable strings, plus a
 * default-account flag.
 */
namespace tab2bill.Models
{
    public class InvoiceBankAccountExportModel
    {
        public string? AccountName { get; set; }
        public string? AccountHolder { get; set; }
        public string? BankName { get; set; }
        public string? IBAN { get; set; }
        public string? BIC { get; set; }
        public bool IsDefault { get; set; }
    }
}
