/*
 * Gives a short list entry for a stored template that points to its file.
 */
namespace tab2bill.Models;

public sealed class InvoiceTemplateListItem
{
    public string TemplateName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// A blank description shows the name alone. Otherwise the result is "Name – Description",
    /// joined with an en dash.
    /// </summary>
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Description)
            ? TemplateName
            : $"{TemplateName} – {Description}";
    }
}
