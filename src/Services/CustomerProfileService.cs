/*
 * Customer profiles are kept as one repository in "customers.json" under the data root. The file
 * is read again on every lookup or update, so each change is a full load, modify and save of the
 * whole file. Lookups by id or match key skip inactive profiles. SaveOrUpdate recomputes the match
 * key, an uppercase, pipe-joined form of the name and address, and uses it to keep a new id from
 * adding a second active profile for the same address. CustomerProfileFactory uses the same
 * BuildMatchKey, so keys made there and here agree.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class CustomerProfileService
    {
        private readonly string _filePath;

        public CustomerProfileService()
        {
            // The path is fixed when the instance is built; if the data root changes later, this
            // instance keeps using the old file.
            _filePath = Path.Combine(tab2bill.Helpers.AppPaths.GetDataRoot(), "customers.json");
        }

        public CustomerRepositoryModel Load()
        {
            // On first access an empty repository is written, so the file exists for later reads.
            if (!File.Exists(_filePath))
            {
                var empty = new CustomerRepositoryModel();
                Save(empty);
                return empty;
            }

            var json = File.ReadAllText(_filePath);
            // JSON "null" gives an empty repository; malformed JSON throws a JsonException back to
            // the caller.
            return JsonSerializer.Deserialize<CustomerRepositoryModel>(json)
                   ?? new CustomerRepositoryModel();
        }

        public void Save(CustomerRepositoryModel model)
        {
            var json = JsonSerializer.Serialize(model, new JsonSerializerOptions
                       {
                WriteIndented = true
            });

            File.WriteAllText(_filePath, json);
        }

        public CustomerProfileModel? FindById(Guid id)
        {
            var repo = Load();
            // A profile whose id matches but which is inactive counts as not found.
            return repo.Customers.FirstOrDefault(x => x.Id == id && x.IsActive);
        }

        public CustomerProfileModel? FindByMatchKey(string matchKey)
        {
            if (string.IsNullOrWhiteSpace(matchKey))
                return null;

            var repo = Load();
            // The argument is trimmed and compared case-insensitively; an empty or blank key
            // returns null without reading the file.
            return repo.Customers.FirstOrDefault(x =>
                x.IsActive &&
                string.Equals(x.MatchKey, matchKey.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public void UpdateExtensionFields(
            Guid profileId,
            string? registrationName,
            string? vatId,
            string? electronicAddress,
            string? electronicAddressSchemeId)
        {
            var repo = Load();
            // Unlike FindById, this also finds inactive profiles.
            var profile = repo.Customers.FirstOrDefault(x => x.Id == profileId);
            if (profile == null)
                return;

            // Null leaves a field unchanged and an empty string clears it; the scheme id, in
            // contrast, is only set when it has text, so this method cannot clear it.
            if (registrationName != null)
                profile.RegistrationName = registrationName.Trim();

            if (vatId != null)
                profile.VatId = vatId.Trim();

            if (electronicAddress != null)
                profile.ElectronicAddress = electronicAddress.Trim();

            if (!string.IsNullOrWhiteSpace(electronicAddressSchemeId))
                profile.ElectronicAddressSchemeId = electronicAddressSchemeId.Trim();

            Save(repo);
        }

        public CustomerProfileModel SaveOrUpdate(CustomerProfileModel model)
        {
            // The key is always rebuilt from the current fields, so any key the caller set is
            // ignored.
            model.MatchKey = BuildMatchKey(
                model.Name,
                model.Street,
                model.HouseNumber,
                model.PostalCode,
                model.City,
                model.Country);

            var repo = Load();

            // The id lookup includes inactive profiles, while the match-key lookup below only
            // considers active ones.
            var existingById = repo.Customers.FirstOrDefault(x => x.Id == model.Id);
            if (existingById == null)
            {
                var existingByMatchKey = repo.Customers.FirstOrDefault(x =>
                    x.IsActive &&
                    string.Equals(x.MatchKey, model.MatchKey, StringComparison.OrdinalIgnoreCase));

                // The incoming model is not stored, so callers must use the returned profile,
                // whose Id may differ from the one they passed.
                if (existingByMatchKey != null)
                {
                    // Keine parallele Zweitanlage des gleichen Kunden.
                    // Für den MVP behalten wir den bestehenden Stammdatensatz.
                    return existingByMatchKey;
                }

                repo.Customers.Add(model);
            }
            else
            {
                var index = repo.Customers.IndexOf(existingById);
                // The stored entry is replaced at the same index, so the list keeps its order.
                repo.Customers[index] = model;
            }

            Save(repo);
            return model;
        }

        public static string BuildMatchKey(
            string? name,
            string? street,
            string? houseNumber,
            string? postalCode,
            string? city,
            string? country)
        {
            var parts = new[]
            {
                Normalize(name),
                Normalize(street),
                Normalize(houseNumber),
                Normalize(postalCode),
                Normalize(city),
                Normalize(country)
            };

            // Example: "Müller GmbH", "Haupt-Str.", "5", "12345", "Köln", "DE" gives "MULLER
            // GMBH|HAUPTSTR|5|12345|KOLN|DE"; empty parts keep their place, so the key has "||"
            // where a part is missing.
            return string.Join("|", parts);
        }

        private static string Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Uppercasing comes before diacritic removal; characters without a base letter A–Z,
            // such as "ß" (which the invariant uppercasing keeps), are dropped by the filter
            // below.
            var text = value.Trim().ToUpperInvariant();
            text = RemoveDiacritics(text);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"[^A-Z0-9 ]", string.Empty);
            return text.Trim();
        }

        private static string RemoveDiacritics(string text)
        {
            // FormD splits letters such as "Ü" into "U" plus a combining mark; dropping the
            // non-spacing marks keeps the base letter, and FormC recomposes what is left.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
