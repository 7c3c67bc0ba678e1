/*
 * Builds a new customer profile from address parts: each value is trimmed, null becomes an empty
 * string, the country defaults to "DE", and the match key comes from
 * CustomerProfileService.BuildMatchKey.
 */
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public static class CustomerProfileFactory
    {
        public static CustomerProfileModel Create(
            string? name,
            string? street,
            string? houseNumber,
            string? postalCode,
            string? city,
            string? country,
            string? rawText = null,
            string? displayName = null)
        {
            // DisplayName uses the given display name only when it has text, otherwise the trimmed
            // name; for example, display name "  " with name " Muster GmbH " gives "Muster GmbH".
            // The match key gets the raw values because BuildMatchKey normalizes them itself.
            return new CustomerProfileModel
            {
                DisplayName = !string.IsNullOrWhiteSpace(displayName)
                    ? displayName.Trim()
                    : name?.Trim() ?? string.Empty,

                Name = name?.Trim() ?? string.Empty,
                Street = street?.Trim() ?? string.Empty,
                HouseNumber = houseNumber?.Trim() ?? string.Empty,
                PostalCode = postalCode?.Trim() ?? string.Empty,
                City = city?.Trim() ?? string.Empty,
                Country = string.IsNullOrWhiteSpace(country) ? "DE" : country.Trim(),
                RawText = rawText?.Trim() ?? string.Empty,
                MatchKey = CustomerProfileService.BuildMatchKey(
                    name,
                    street,
                    houseNumber,
                    postalCode,
                    city,
                    string.IsNullOrWhiteSpace(country) ? "DE" : country)
            };
        }
    }
}
