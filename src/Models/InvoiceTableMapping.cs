/*
 * Holds the settings for one source table: which table, whether it holds positions, fallback
 * quantity, tax rate and unit, and the column roles.
 */
namespace tab2bill.Models;

public sealed class InvoiceTableMapping
{
    public int TableIndex { get; set; }
    public string TableTitle { get; set; } = string.Empty;
    /// <summary>
    /// IsPositionTable defaults to true, so a new mapping counts as a position table until it is
    /// cleared.
    /// </summary>
    public bool IsPositionTable { get; set; } = true;
    public bool DefaultQuantityIsOne { get; set; }
    public bool UseDocumentTaxRate { get; set; }
    public string? DefaultTaxRate { get; set; }
    public string? DefaultUnitCode { get; set; }
    public List<InvoiceTableColumnMapping> Columns { get; set; } = new();
}
