/*
 * Keeps the master data in one indented JSON file whose path comes from AppPaths. Load and Save
 * both pass the model through EnsureDefaults, which replaces null collections, adds the preset
 * payment terms by name and migrates older tax and discount fields. Load creates and writes a
 * default file when none exists. It does not write a migrated model back, so those changes reach
 * the file only on the next Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using tab2bill.Helpers;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class MasterDataService
    {
        /// <summary>
        /// Resolved once in the constructor; every Load and Save uses this same path.
        /// </summary>
        private readonly string _filePath;

        public MasterDataService()
        {
            _filePath = AppPaths.GetMasterDataFilePath();
        }

        public MasterDataModel Load()
        {
            // On first run the defaults are written to disk at once, so later loads read them from
            // the file.
            if (!File.Exists(_filePath))
            {
                MasterDataModel defaultModel = CreateDefaultModel();
                Save(defaultModel);
                return defaultModel;
            }

            string json = File.ReadAllText(_filePath);
            // A file holding JSON null deserialises to null and is replaced by an empty model;
            // malformed JSON makes Deserialize throw, and that exception is not caught.
            MasterDataModel model = JsonSerializer.Deserialize<MasterDataModel>(json) ?? new MasterDataModel();
            EnsureDefaults(model);
            return model;
        }

        public void Save(MasterDataModel model)
        {
            // EnsureDefaults changes the caller's model, so after Save the caller also sees the
            // filled collections and added presets.
            EnsureDefaults(model);

            string json = JsonSerializer.Serialize(model, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(_filePath, json);
        }

        private static MasterDataModel CreateDefaultModel()
        {
            MasterDataModel model = new MasterDataModel();
            EnsureDefaults(model);
            return model;
        }

        /// <summary>
        /// Null collections are filled before the preset step because AddIfMissing calls
        /// PaymentTerms.Any. Repeated calls add nothing new, since presets are matched by name.
        /// MigrateDiscountStages runs after the presets are added, and presets that already carry
        /// stages are skipped there.
        /// </summary>
        public static void EnsureDefaults(MasterDataModel model)
        {
            if (model.Supplier == null)
            {
                model.Supplier = new SupplierModel();
            }

            if (model.BankAccounts == null)
            {
                model.BankAccounts = new List<BankAccountModel>();
            }

            if (model.PaymentTerms == null)
            {
                model.PaymentTerms = new List<PaymentTermsModel>();
            }

            AddDefaultPaymentTermsIfMissing(model);
            MigrateTaxCategoryCode(model);
            MigrateDiscountStages(model);
        }

        private static void MigrateDiscountStages(MasterDataModel model)
        {
            if (model.PaymentTerms == null)
            {
                return;
            }

            foreach (PaymentTermsModel entry in model.PaymentTerms)
            {
                if (entry.DiscountStages == null)
                {
                    entry.DiscountStages = new List<DiscountStage>();
                }

                // A non-empty list means stages are already set, so the old single-discount fields
                // are not read again.
                if (entry.DiscountStages.Count > 0)
                {
                    continue;
                }

                // Example: DiscountPercent 2 with DiscountDays 10 becomes one stage with Days 10
                // and Percent 2. Zero, negative or null values produce no stage, and the old
                // fields are left unchanged.
                if (entry.DiscountPercent is decimal oldPercent && entry.DiscountDays is int oldDays
                    && oldPercent > 0m && oldDays > 0)
                {
                    entry.DiscountStages.Add(new DiscountStage { Days = oldDays, Percent = oldPercent });
                }
            }
        }

        /// <summary>
        /// Versorgt ältere Mandantendaten, die noch keinen BT-121-Code hatten, aus dem
        /// gewählten BT-120-Preset automatisch — transaktionale Mandanten sind dadurch
        /// nach dem Update nicht mehr ungültig. Greift nur, wenn noch kein BT-121-Code
        /// eingetragen ist; eine ausdrückliche spätere Auswahl in den Stammdaten wird
        /// danach respektiert.
        /// </summary>
        private static void MigrateTaxCategoryCode(MasterDataModel model)
        {
            if (model.Supplier == null)
            {
                return;
            }

            bool hasExemption = !string.IsNullOrWhiteSpace(model.Supplier.TaxExemptionReasonCode);
            // A trimmed S in any case counts the same as no code at all; any other existing code
            // is kept.
            bool noCategoryChosen = string.IsNullOrWhiteSpace(model.Supplier.TaxCategoryCode)
                || string.Equals(model.Supplier.TaxCategoryCode.Trim(), "S", StringComparison.OrdinalIgnoreCase);

            if (!hasExemption || !noCategoryChosen)
            {
                return;
            }

            TaxExemptionPresets.Preset preset = TaxExemptionPresets.FindByCode(model.Supplier.TaxExemptionReasonCode);
            // The preset code is applied only when a preset is found and brings a non-empty code
            // other than S.
            if (preset != null && !string.IsNullOrWhiteSpace(preset.TaxCategoryCode)
                && !string.Equals(preset.TaxCategoryCode, "S", StringComparison.OrdinalIgnoreCase))
            {
                model.Supplier.TaxCategoryCode = preset.TaxCategoryCode;
            }
        }

        /// <summary>
        /// Presets are keyed by name, so a preset that was renamed or removed is added again on the
        /// next Load or Save.
        /// </summary>
        private static void AddDefaultPaymentTermsIfMissing(MasterDataModel model)
        {
            AddIfMissing(model, "Sofort fällig", netDays: null);
            AddIfMissing(model, "Zahlbar innerhalb 7 Tagen", netDays: 7);
            AddIfMissing(model, "Zahlbar innerhalb 14 Tagen", netDays: 14);
            AddIfMissing(model, "Zahlbar innerhalb 30 Tagen", netDays: 30);

            // Skonto-Presets (Stufen direkt als DiscountStage-Liste).
            AddIfMissing(model, "3 % Skonto innerhalb 7 Tagen, netto 14 Tage", netDays: 14,
                stages: new[] { new DiscountStage { Days = 7, Percent = 3m } });

            AddIfMissing(model, "2 % Skonto innerhalb 10 Tagen, netto 30 Tage", netDays: 30,
                stages: new[] { new DiscountStage { Days = 10, Percent = 2m } });

            AddIfMissing(model, "3 % / 2 % Skonto-Staffel, netto 30 Tage", netDays: 30,
                stages: new[]
                {
                    new DiscountStage { Days = 7, Percent = 3m },
                    new DiscountStage { Days = 14, Percent = 2m }
                });
        }

        private static void AddIfMissing(MasterDataModel model, string name, int? netDays, params DiscountStage[] stages)
        {
            // Names are compared trimmed and without regard to case; an entry with a null Name
            // never matches.
            if (model.PaymentTerms.Any(x => string.Equals(x.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Without stages the params array is empty, so DiscountStages becomes an empty list
            // rather than null.
            model.PaymentTerms.Add(new PaymentTermsModel
            {
                Name = name,
                NetDays = netDays,
                DiscountStages = stages.ToList(),
                AdditionalText = string.Empty
            });
        }
    }
}
