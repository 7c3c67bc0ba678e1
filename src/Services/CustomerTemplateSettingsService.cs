/*
 * Per-customer, per-template settings (buyer reference, default preceding-invoice reference text,
 * preferred bank account) are kept in "customer-template-settings.json" under the data root. Every
 * call loads and rewrites the whole file. Find returns only an active entry for a customer and
 * template pair. SaveOrUpdate replaces an entry that has the same Id; for a new Id it merges into
 * an existing entry for the same pair rather than adding a second one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class CustomerTemplateSettingsService
    {
        private readonly string _filePath;

        public CustomerTemplateSettingsService()
        {
            _filePath = Path.Combine(tab2bill.Helpers.AppPaths.GetDataRoot(), "customer-template-settings.json");
        }

        public CustomerTemplateSettingsRepositoryModel Load()
        {
            // A missing file is created with an empty repository, so later reads find it.
            if (!File.Exists(_filePath))
            {
                var empty = new CustomerTemplateSettingsRepositoryModel();
                Save(empty);
                return empty;
            }

            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<CustomerTemplateSettingsRepositoryModel>(json)
                   ?? new CustomerTemplateSettingsRepositoryModel();
        }

        public void Save(CustomerTemplateSettingsRepositoryModel model)
        {
            var json = JsonSerializer.Serialize(model, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(_filePath, json);
        }

        public CustomerTemplateSettingsModel? Find(Guid customerProfileId, Guid templateDefinitionId)
        {
            var repo = Load();
            return repo.Items
                .FirstOrDefault(x =>
                    x.IsActive &&
                    x.CustomerProfileId == customerProfileId &&
                    x.TemplateDefinitionId == templateDefinitionId);
        }

        public void SaveOrUpdate(CustomerTemplateSettingsModel model)
        {
            var repo = Load();

            var existingById = repo.Items.FirstOrDefault(x => x.Id == model.Id);
            if (existingById == null)
            {
                // Unlike Find, this pair lookup includes inactive entries, so saving a model with
                // IsActive true reactivates a deactivated entry.
                var existingByProfileAndTemplate = repo.Items.FirstOrDefault(x =>
                    x.CustomerProfileId == model.CustomerProfileId &&
                    x.TemplateDefinitionId == model.TemplateDefinitionId);

                if (existingByProfileAndTemplate != null)
                {
                    // Only these four fields are copied; the stored entry keeps its own Id, and
                    // the Id of the passed model is not stored.
                    existingByProfileAndTemplate.BuyerReference = model.BuyerReference;
                    existingByProfileAndTemplate.DefaultPrecedingInvoiceReferenceText = model.DefaultPrecedingInvoiceReferenceText;
                    existingByProfileAndTemplate.PreferredBankAccountId = model.PreferredBankAccountId;
                    existingByProfileAndTemplate.IsActive = model.IsActive;
                }
                else
                {
                    repo.Items.Add(model);
                }
            }
            else
            {
                var index = repo.Items.IndexOf(existingById);
                // Matched by Id, the whole entry is replaced in place, including its customer and
                // template ids.
                repo.Items[index] = model;
            }

            Save(repo);
        }
    }
}
