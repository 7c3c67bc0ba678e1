/*
 * Bundles the context resolved for one invoice: template, master data, payment terms, customer
 * profile and its template settings, plus allowed bank accounts and suggested values. The nullable
 * members stay null when nothing was found. MasterData, the lists and the suggestion strings
 * default to empty objects, so they need no null checks.
 */
namespace tab2bill.Models.MasterData
{
    public class ResolvedInvoiceContextModel
    {
        public TemplateDefinitionModel? Template { get; set; }
        public MasterDataModel MasterData { get; set; } = new();

        public PaymentTermsModel? PaymentTerms { get; set; }
        public CustomerProfileModel? CustomerProfile { get; set; }
        public CustomerTemplateSettingsModel? CustomerTemplateSettings { get; set; }

        public List<BankAccountModel> AllowedBankAccounts { get; set; } = new();
        /// <summary>
        /// The suggestions start as empty strings, not null.
        /// </summary>
        public string SuggestedBuyerReference { get; set; } = string.Empty;
        public string SuggestedPrecedingInvoiceReferenceText { get; set; } = string.Empty;
        public List<PrecedingInvoiceReference> SuggestedPrecedingInvoices { get; set; } = new();
    }
}
