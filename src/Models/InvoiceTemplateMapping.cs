/*
 * Holds a named template's field and table mappings with an optional description. Both lists start
 * empty.
 */
namespace tab2bill.Models;

public sealed class InvoiceTemplateMapping
{
    public string TemplateName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<InvoiceFieldMapping> FieldMappings { get; set; } = new();
    public List<InvoiceTableMapping> TableMappings { get; set; } = new();
}
