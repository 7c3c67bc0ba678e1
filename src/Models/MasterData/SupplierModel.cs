namespace tab2bill.Models.MasterData
{
    /// <summary>
    /// The supplier's own data; null fields leave the invoice's values as they are.
    /// </summary>
    public class SupplierModel
    {
        public string? Name { get; set; }
        public string? RegistrationName { get; set; }
        public string? Street { get; set; }
        public string? HouseNumber { get; set; }
        public string? PostalCode { get; set; }
        public string? City { get; set; }
        public string? Country { get; set; }
        public string? VatId { get; set; }
        public string? TaxNumber { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? ElectronicAddress { get; set; }
        public string? ElectronicAddressSchemeId { get; set; }
        public string? TaxExemptionReason { get; set; }
        public string? TaxExemptionReasonCode { get; set; }
        public string? TaxCategoryCode { get; set; }
    }
}
