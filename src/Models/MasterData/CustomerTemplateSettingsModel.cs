/*
 * Holds settings for one customer with one template: buyer reference, preceding invoice defaults,
 * a preferred bank account and an active flag, linked by two Guid ids.
 */
namespace tab2bill.Models.MasterData
{
    public class CustomerTemplateSettingsModel
    {
        /// <summary>
        /// Each construction makes a new Id. When deserialized data carries an Id, it replaces this
        /// one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CustomerProfileId { get; set; }
        public Guid TemplateDefinitionId { get; set; }

        public string BuyerReference { get; set; } = string.Empty;
        public string DefaultPrecedingInvoiceReferenceText { get; set; } = string.Empty;
        public List<PrecedingInvoiceReference> SavedPrecedingInvoices { get; set; } = new();
        public Guid? PreferredBankAccountId { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
