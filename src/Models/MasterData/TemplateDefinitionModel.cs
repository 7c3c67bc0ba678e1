/*
 * Describes a stored template: name, optional parent, links to master data and default payment
 * terms, allowed bank account ids, field settings and mappings, table mappings and an active flag.
 */
namespace tab2bill.Models.MasterData
{
    public class TemplateDefinitionModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// The id stays null for a template without a parent.
        /// </summary>
        public Guid? ParentTemplateId { get; set; }

        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public Guid? MasterDataId { get; set; }
        public Guid? DefaultPaymentTermsId { get; set; }

        /// <summary>
        /// Bank accounts are held by Guid only, so they must be looked up elsewhere.
        /// </summary>
        public List<Guid> AllowedBankAccountIds { get; set; } = new();

        public List<TemplateFieldSettingModel> FieldSettings { get; set; } = new();
        public List<InvoiceFieldMapping> FieldMappings { get; set; } = new();
        public List<InvoiceTableMapping> TableMappings { get; set; } = new();

        public bool IsActive { get; set; } = true;
    }
}
