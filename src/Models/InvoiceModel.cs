/*
 * Holds the working state of one invoice. That covers extracted or entered text values, supplier
 * and customer details, lines, table mappings, detection flags per header field, and the ids of
 * the template, customer profile and payment terms that were applied. Its data fields match
 * InvoiceExportModel, plus the detection flags, TableMappings and the applied ids. All values are
 * nullable strings, so nothing here parses amounts or dates. Lists start empty, not null.
 */
using System;
using System.Collections.Generic;

namespace tab2bill.Models
{
    public class InvoiceModel
    {
        public string? SupplierName { get; set; }
        public string? CustomerName { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? InvoiceDate { get; set; }
        public string? PerformanceDate { get; set; }
        public string? PerformancePeriodStart { get; set; }
        public string? PerformancePeriodEnd { get; set; }
        public string? DueText { get; set; }
        /// <summary>
        /// Amounts and DocumentTaxRate are stored as text, exactly as set.
        /// </summary>
        public string? NetAmount { get; set; }
        public string? VatAmount { get; set; }
        public string? TotalAmount { get; set; }
        public string? PrepaidAmount { get; set; }
        public string? Description { get; set; }
        public string? DocumentTaxRate { get; set; }

        public string? CurrencyCode { get; set; }
        public string? InvoiceTypeCode { get; set; }
        public string? SpecificationIdentifier { get; set; }
        public string? TaxCategoryCode { get; set; }
        public string? ProfileName { get; set; }
        public string? ExportFormatVersion { get; set; }

        public string? SupplierStreet { get; set; }
        public string? SupplierHouseNumber { get; set; }
        public string? SupplierPostalCode { get; set; }
        public string? SupplierCity { get; set; }
        public string? SupplierCountry { get; set; }
        public string? SupplierVatId { get; set; }
        public string? SupplierTaxNumber { get; set; }
        public string? SupplierEmail { get; set; }
        public string? SupplierPhone { get; set; }

        public string? SupplierRegistrationName { get; set; }
        public string? SupplierElectronicAddress { get; set; }
        public string? SupplierElectronicAddressSchemeId { get; set; }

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

        public string? BuyerReference { get; set; }

        /// <summary>
        /// The bank account list uses the export model type, not the master data BankAccountModel.
        /// </summary>
        public List<InvoiceBankAccountExportModel> BankAccounts { get; set; } = new();
        public string? PaymentTermsDisplayText { get; set; }
        public string? PaymentTermsXmlText { get; set; }

        public List<InvoiceLine> Lines { get; set; } = new();
        /// <summary>
        /// Table mappings travel with the invoice, using the same type that templates store.
        /// </summary>
        public List<InvoiceTableMapping> TableMappings { get; set; } = new();

        /// <summary>
        /// Detection flags exist only for the thirteen fields from SupplierName to Description.
        /// DocumentTaxRate and the supplier, customer and code fields have none. All flags start
        /// false.
        /// </summary>
        public bool IsSupplierNameDetected { get; set; }
        public bool IsCustomerNameDetected { get; set; }
        public bool IsInvoiceNumberDetected { get; set; }
        public bool IsInvoiceDateDetected { get; set; }
        public bool IsPerformanceDateDetected { get; set; }
        public bool IsPerformancePeriodStartDetected { get; set; }
        public bool IsPerformancePeriodEndDetected { get; set; }
        public bool IsDueTextDetected { get; set; }
        public bool IsNetAmountDetected { get; set; }
        public bool IsVatAmountDetected { get; set; }
        public bool IsTotalAmountDetected { get; set; }
        public bool IsPrepaidAmountDetected { get; set; }
        public bool IsDescriptionDetected { get; set; }

        /// <summary>
        /// These nullable ids stay null until something is applied.
        /// </summary>
        public Guid? AppliedTemplateId { get; set; }
        public Guid? AppliedCustomerProfileId { get; set; }
        public Guid? AppliedPaymentTermsId { get; set; }
        /// <summary>
        /// Preceding invoices start as an empty list.
        /// </summary>
        public List<PrecedingInvoiceReference> PrecedingInvoices { get; set; } = new();
    }
}
