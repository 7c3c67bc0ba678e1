/*
 * Bundles supplier data with bank accounts and payment terms. A new instance gets a fresh Id and
 * an empty supplier, not null.
 */
namespace tab2bill.Models.MasterData
{
    public class MasterDataModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public SupplierModel Supplier { get; set; } = new();
        public List<BankAccountModel> BankAccounts { get; set; } = new();
        public List<PaymentTermsModel> PaymentTerms { get; set; } = new();
    }
}
