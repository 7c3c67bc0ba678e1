/*
 * Looks up per-template field settings by field key, ignoring case, and derives a field's source
 * type, rule and fixed value from them. Only the given template's own FieldSettings are searched
 * and ParentTemplateId is not followed, so inherited settings are seen only if the template passed
 * in was already merged.
 */
using System;
using System.Linq;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class TemplateFieldSettingResolverService
    {
        public TemplateFieldSettingModel? GetResolvedFieldSetting(TemplateDefinitionModel template, string fieldKey)
        {
            if (template == null || string.IsNullOrWhiteSpace(fieldKey))
                return null;

            // The first setting with a matching key wins; a null FieldSettings list yields null.
            return template.FieldSettings?.FirstOrDefault(x =>
                string.Equals(x.FieldKey, fieldKey, StringComparison.OrdinalIgnoreCase));
        }

        public TemplateFieldSourceType ResolveSourceType(TemplateDefinitionModel template, InvoiceFieldDefinitionModel fieldDefinition)
        {
            if (fieldDefinition == null)
                throw new ArgumentNullException(nameof(fieldDefinition));

            var setting = GetResolvedFieldSetting(template, fieldDefinition.FieldKey);
            if (setting != null)
                return setting.SourceType;

            // With no setting, the field definition's default decides between master data and
            // mapping.
            return fieldDefinition.ComesFromMasterDataByDefault
                ? TemplateFieldSourceType.MasterData
                : TemplateFieldSourceType.Mapping;
        }

        public TemplateRuleType ResolveRuleType(TemplateDefinitionModel template, string fieldKey)
        {
            return GetResolvedFieldSetting(template, fieldKey)?.RuleType ?? TemplateRuleType.None;
        }

        public string ResolveFixedValue(TemplateDefinitionModel template, string fieldKey)
        {
            return GetResolvedFieldSetting(template, fieldKey)?.FixedValue ?? string.Empty;
        }
    }
}
