namespace tab2bill.Models.MasterData
{
    /// <summary>
    /// A display group of the field catalog.
    /// </summary>
    public class InvoiceFieldGroupDefinitionModel
    {
        public InvoiceFieldGroupType Group { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public int SortOrder { get; set; }
    }
}
