/*
 * Collects fixed strings for a CII invoice export: the XRechnung specification and profile
 * identifiers, a readable format label, the four namespace URIs of the CrossIndustryInvoice schema
 * and its data types, and default codes for currency, invoice type and tax category. Being const,
 * they are compiled into any code that uses them.
 */
namespace tab2bill.Exports
{
    public static class XRechnungExportContract
    {
        public const string SpecificationIdentifier = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
        public const string ProfileName = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";
        public const string ExportFormatVersion = "CII D16B (UN/CEFACT CrossIndustryInvoice)";

        public const string NsRsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        public const string NsRam = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        public const string NsUdt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        public const string NsQdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

        public const string DefaultCurrencyCode = "EUR";
        public const string DefaultInvoiceTypeCode = "380"; // 380 = Invoice, 381 = Credit Note
        public const string DefaultTaxCategoryCode = "S"; // S = Standard rate
    }
}
