/*
 * Groups the master-data enums for template fields: where a field's value comes from, which
 * automatic rule applies, whether a discount is based on gross or net, a field's group, its
 * requirement level and whether it takes one or several values.
 */
namespace tab2bill.Models.MasterData
{
    public enum TemplateFieldSourceType
    {
        Mapping,
        MasterData,
        FixedValue,
        Rule,
        Manual
    }

    public enum TemplateRuleType
    {
        None,
        PerformanceDateEqualsInvoiceDate
    }

    public enum DiscountBaseKind
    {
        Gross,
        Net
    }

    public enum InvoiceFieldGroupType
    {
        Header,
        Supplier,
        Customer,
        Service,
        Totals,
        Payment,
        References,
        Technical,
        Lines
    }

    public enum InvoiceFieldRequirementType
    {
        Optional,
        Required,
        Conditional
    }

    public enum InvoiceFieldValueModeType
    {
        SingleValue,
        MultipleValue
    }
}
