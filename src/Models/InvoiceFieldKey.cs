/*
 * Keys for the invoice fields: supplier and customer with address parts, invoice number and dates,
 * performance period, due text, amounts, description and prepayment.
 */
namespace tab2bill.Models
{
    public enum InvoiceFieldKey
    {
        SupplierName,
        CustomerName,
        CustomerStreet,
        CustomerHouseNumber,
        CustomerPostalCode,
        CustomerCity,
        CustomerCountry,
        InvoiceNumber,
        InvoiceDate,
        PerformanceDate,
        PerformancePeriodStart,
        PerformancePeriodEnd,
        DueText,
        NetAmount,
        VatAmount,
        TotalAmount,
        Description,
        PrepaidAmount
    }
}
