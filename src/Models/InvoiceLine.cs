namespace tab2bill.Models;

/// <summary>
/// One invoice position read from a table row; TableIndex and RowIndex point back to its source.
/// </summary>
public sealed class InvoiceLine
{
    public int TableIndex { get; set; }
    public int RowIndex { get; set; }
    public string? Description { get; set; }
    public string? Quantity { get; set; }
    public string? UnitPrice { get; set; }
    public string? LineTotal { get; set; }
    public string? TaxRate { get; set; }
    public string? AdditionalInfo { get; set; }
    public string? UnitCode { get; set; }
}
