/*
 * Builds the effective template by walking the ParentTemplateId chain up to its root and merging
 * back down, so each descendant overrides its ancestors. ResolveRecursive resolves the parent
 * first, starting from an empty template at the root, and MergeInto then copies the current
 * template's set values onto that result. A visited set shared across the recursion stops cycles.
 * The result is a fresh object whose Id stays Guid.Empty and whose ParentTemplateId stays null,
 * and its field settings are copies, not shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public static class TemplateInheritanceResolver
    {
        public static TemplateDefinitionModel ResolveEffectiveTemplate(
            TemplateDefinitionModel template,
            IReadOnlyCollection<TemplateDefinitionModel> allTemplates)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));

            if (allTemplates == null)
                throw new ArgumentNullException(nameof(allTemplates));

            var visited = new HashSet<Guid>();
            return ResolveRecursive(template, allTemplates, visited);
        }

        private static TemplateDefinitionModel ResolveRecursive(
            TemplateDefinitionModel current,
            IReadOnlyCollection<TemplateDefinitionModel> allTemplates,
            HashSet<Guid> visited)
        {
            // A second visit to any Id, e.g. A → B → A, throws instead of recursing forever.
            if (!visited.Add(current.Id))
                throw new InvalidOperationException("Zyklische Vorlagen-Vererbung erkannt.");

            TemplateDefinitionModel merged;

            if (current.ParentTemplateId.HasValue)
            {
                var parent = allTemplates.FirstOrDefault(x => x.Id == current.ParentTemplateId.Value);
                // A parent Id that matches no template is treated like no parent, so the chain
                // ends there.
                merged = parent != null
                    ? ResolveRecursive(parent, allTemplates, visited)
                    : CreateEmpty();
            }
            else
            {
                merged = CreateEmpty();
            }

            MergeInto(merged, current);
            return merged;
        }

        private static TemplateDefinitionModel CreateEmpty()
        {
            return new TemplateDefinitionModel
            {
                Id = Guid.Empty,
                Name = string.Empty,
                Description = string.Empty,
                ParentTemplateId = null,
                MasterDataId = null,
                DefaultPaymentTermsId = null,
                AllowedBankAccountIds = new List<Guid>(),
                FieldSettings = new List<TemplateFieldSettingModel>(),
                IsActive = true
            };
        }

        /// <summary>
        /// Only set values override: a blank Name or Description and null ids keep the inherited
        /// value, so a child cannot clear what a parent set. Example: parent MasterDataId X with
        /// child null gives X; with child Y it gives Y.
        /// </summary>
        private static void MergeInto(TemplateDefinitionModel target, TemplateDefinitionModel source)
        {
            if (!string.IsNullOrWhiteSpace(source.Name))
                target.Name = source.Name;

            if (!string.IsNullOrWhiteSpace(source.Description))
                target.Description = source.Description;

            if (source.MasterDataId.HasValue)
                target.MasterDataId = source.MasterDataId;

            if (source.DefaultPaymentTermsId.HasValue)
                target.DefaultPaymentTermsId = source.DefaultPaymentTermsId;

            // A null or empty list inherits the ancestor's accounts; a non-empty one replaces them
            // entirely, with duplicates removed.
            if (source.AllowedBankAccountIds != null && source.AllowedBankAccountIds.Count > 0)
                target.AllowedBankAccountIds = source.AllowedBankAccountIds.Distinct().ToList();

            if (source.FieldSettings != null && source.FieldSettings.Count > 0)
            {
                foreach (var field in source.FieldSettings)
                {
                    // Settings are matched by key ignoring case. A match is updated in place and
                    // keeps the ancestor's setting Id, while a new key is added as a copy.
                    var existing = target.FieldSettings.FirstOrDefault(x =>
                        string.Equals(x.FieldKey, field.FieldKey, StringComparison.OrdinalIgnoreCase));

                    if (existing == null)
                    {
                        target.FieldSettings.Add(new TemplateFieldSettingModel
                        {
                            Id = field.Id,
                            FieldKey = field.FieldKey,
                            SourceType = field.SourceType,
                            FixedValue = field.FixedValue,
                            RuleType = field.RuleType
                        });
                    }
                    else
                    {
                        existing.SourceType = field.SourceType;
                        existing.FixedValue = field.FixedValue;
                        existing.RuleType = field.RuleType;
                    }
                }
            }

            // IsActive is copied unconditionally, so the requested template's own flag is the one
            // that survives.
            target.IsActive = source.IsActive;
        }
    }
}
