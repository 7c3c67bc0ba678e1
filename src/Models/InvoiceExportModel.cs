/*
 * Holds the flat set of invoice values passed on for export. It has the same data fields as
 * InvoiceModel, without detection flags, table mappings or applied ids. Every scalar value is a
 * nullable string, so amounts, dates and codes stay as text, and nothing in this class parses or
 * checks them. The three lists start empty rather than null.
 */
using System.Collections.Generic;

namespace tab2bill.Models
{
    public class InvoiceExportModel
    {
        /// <summary>
        /// The specification, profile and format version are kept as plain text with the invoice
        /// data.
        /// </summary>
        public string? SpecificationIdentifier { get; set; }
        public string? ProfileName { get; set; }
        public string? ExportFormatVersion { get; set; }

        public string? InvoiceTypeCode { get; set; }
        public string? CurrencyCode { get; set; }
        public string? TaxCategoryCode { get; set; }

        public string? SupplierName { get; set; }
        public string? SupplierStreet { get; set; }
        public string? SupplierHouseNumber { get; set; }
        public string? SupplierPostalCode { get; set; }
        public string? SupplierCity { get; set; }
        public string? SupplierCountry { get; set; }
        public string? SupplierVatId { get; set; }
        public string? SupplierTaxNumber { get; set; }
        public string? SupplierEmail { get; set; }
        public string? SupplierPhone { get; set; }

        /// <summary>
        /// Registration name and electronic address with its scheme id are kept apart from the
        /// postal fields.
        /// </summary>
        public string? SupplierRegistrationName { get; set; }
        public string? SupplierElectronicAddress { get; set; }
        public string? SupplierElectronicAddressSchemeId { get; set; }

        public string? CustomerName { get; set; }
        public string? CustomerStreet { get; set; }
        public string? CustomerHouseNumber { get; set; }
        public string? CustomerPostalCode { get; set; }
        public string? CustomerCity { get; set; }
        public string? CustomerCountry { get; set; }

        public string? CustomerRegistrationName { get; set; }
        public string? CustomerVatId { get; set; }
        public string? CustomerElectronicAddress { get; set; }
        public string? CustomerElectronicAddressSchemeId { get; set; }

        public string? TaxExemptionReason { get; set; }
        public string? TaxExemptionReasonCode { get; set; }

        /// <summary>
        /// Dates are strings in whatever form the filler supplies.
        /// </summary>
        public string? InvoiceNumber { get; set; }
        public string? InvoiceDate { get; set; }
        public string? PerformanceDate { get; set; }
        public string? PerformancePeriodStart { get; set; }
        public string? PerformancePeriodEnd { get; set; }
        public string? DueText { get; set; }

        /// <summary>
        /// Amounts and the tax rate are text, so any rounding or formatting must already have been
        /// done by whoever fills them.
        /// </summary>
        public string? NetAmount { get; set; }
        public string? VatAmount { get; set; }
        public string? TotalAmount { get; set; }
        public string? PrepaidAmount { get; set; }
        public string? Description { get; set; }
        public string? DocumentTaxRate { get; set; }

        public string? BuyerReference { get; set; }

        /// <summary>
        /// Payment terms come in two forms, one for display and one for XML. This matches the
        /// DisplayText and XmlText pair of ResolvedPaymentTermsTextModel.
        /// </summary>
        public string? PaymentTermsDisplayText { get; set; }
        public string? PaymentTermsXmlText { get; set; }

        public List<InvoiceBankAccountExportModel> BankAccounts { get; set; } = new();
        public List<InvoiceLine> Lines { get; set; } = new();
        public List<PrecedingInvoiceReference> PrecedingInvoices { get; set; } = new();
    }
}
