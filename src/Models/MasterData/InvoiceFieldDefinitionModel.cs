/*
 * Describes one invoice field for configuration: key, label, group and sort position, requirement
 * level, value mode, and which ways of supplying a value are allowed.
 */
namespace tab2bill.Models.MasterData
{
    public class InvoiceFieldDefinitionModel
    {
        /// <summary>
        /// FieldKey is a string here, while InvoiceFieldMapping uses the InvoiceFieldKey enum.
        /// </summary>
        public string FieldKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public InvoiceFieldGroupType Group { get; set; }
        public int SortOrder { get; set; }

        /// <summary>
        /// AllowMapping defaults to true. Every other bool here defaults to false.
        /// </summary>
        public bool AllowMapping { get; set; } = true;
        public InvoiceFieldRequirementType Requirement { get; set; }

        public InvoiceFieldValueModeType ValueMode { get; set; }
        public bool AllowManualEditInInvoiceMode { get; set; }
        public bool AllowTemplateRule { get; set; }
        public bool AllowFixedValue { get; set; }

        public bool ComesFromMasterDataByDefault { get; set; }
        public string Description { get; set; } = string.Empty;
    }
}
