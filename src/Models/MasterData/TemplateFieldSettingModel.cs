/*
 * Holds one field rule inside a template. Source type and rule type are set per field key, and the
 * fixed value defaults to an empty string.
 */
namespace tab2bill.Models.MasterData
{
    public class TemplateFieldSettingModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string FieldKey { get; set; } = string.Empty;

        public TemplateFieldSourceType SourceType { get; set; }
        public TemplateRuleType RuleType { get; set; }

        public string FixedValue { get; set; } = string.Empty;
    }
}
