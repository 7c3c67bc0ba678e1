/*
 * Pairs a table column role with the text shown for it.
 */
namespace tab2bill.Models;

public sealed class TableColumnRoleOption
{
    public TableColumnRole Role { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
