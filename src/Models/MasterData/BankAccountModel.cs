namespace tab2bill.Models.MasterData
{
    /// <summary>
    /// A bank account of the supplier; templates refer to it by Id.
    /// </summary>
    public class BankAccountModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string AccountName { get; set; } = string.Empty;
        public string AccountHolder { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public string IBAN { get; set; } = string.Empty;
        public string BIC { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }
}
