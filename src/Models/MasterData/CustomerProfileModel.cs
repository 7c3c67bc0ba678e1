namespace tab2bill.Models.MasterData
{
    /// <summary>
    /// A saved customer, found again by MatchKey; inactive profiles are ignored by the lookups.
    /// </summary>
    public class CustomerProfileModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsActive { get; set; } = true;

        public string DisplayName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string HouseNumber { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string RawText { get; set; } = string.Empty;
        public string MatchKey { get; set; } = string.Empty;

        public string? RegistrationName { get; set; }
        public string? VatId { get; set; }
        public string? ElectronicAddress { get; set; }
        public string? ElectronicAddressSchemeId { get; set; }
    }
}
