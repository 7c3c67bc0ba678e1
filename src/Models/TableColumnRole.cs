/*
 * Roles for invoice table columns; Ignore is 0, so an unset role means the column is ignored.
 */
namespace tab2bill.Models
{
    public enum TableColumnRole
    {
        Ignore = 0,
        Description = 1,
        Quantity = 2,
        UnitPrice = 3,
        LineTotal = 4,
        TaxRate = 5,
        AdditionalInfo = 6,
        UnitCode = 7
    }
}
