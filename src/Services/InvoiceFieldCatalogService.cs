/*
 * Defines the fixed catalog of invoice fields and field groups as in-code data, and offers lookups
 * over it. GetFields and GetGroups build fresh lists from literals on every call, and every other
 * method starts from one of them, so there is no cached or shared state and no call order to
 * respect. A field is tied to its group only through its Group enum value. Display order comes
 * from SortOrder, both for fields within a group and, through the separate group list, for the
 * groups themselves. GetFieldsOrdered, GetFieldByKey and GetFieldsForGroup are filtered or sorted
 * views of the same field list.
 */
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    /// <summary>
    /// Holds no fields, so instances are interchangeable and can be created freely, as
    /// InvoiceFieldGroupingService does.
    /// </summary>
    public class InvoiceFieldCatalogService
    {
        /// <summary>
        /// Returns 35 field definitions in declaration order; the method itself applies no sorting.
        /// Each call constructs new model instances, so a caller that changes a returned definition
        /// affects only its own copy, and later calls see the literal values again. Properties not
        /// set in an initializer keep whatever default the model declares. ValueMode is set only on
        /// BankAccounts, PrecedingInvoices and InvoiceLines, the three multi-value fields.
        /// AllowManualEditInInvoiceMode is true only for BuyerReference and PrecedingInvoices.
        /// AllowTemplateRule is set to true only for PerformanceDate.
        /// </summary>
        public IReadOnlyList<InvoiceFieldDefinitionModel> GetFields()
        {
            // SortOrder steps by 10 inside a group, and each group uses its own band (Header
            // 10–20, Supplier 100s, Customer 200s, up to Lines at 800), which leaves gaps for
            // inserting a field without renumbering. FieldKey must stay unique, because
            // GetFieldByKey returns the first match and a duplicate would never be found. Every
            // field flagged ComesFromMasterDataByDefault (the seven supplier entries, PaymentTerms
            // and BankAccounts) has AllowMapping false. The five Technical fields disallow mapping
            // and manual edit but allow a fixed value, and their descriptions list the usual codes
            // for the user.
            return new List<InvoiceFieldDefinitionModel>
            {
                new() { FieldKey = "InvoiceNumber", DisplayName = "Rechnungsnummer", Group = InvoiceFieldGroupType.Header, SortOrder = 10, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false, Description = "Eindeutige Rechnungsnummer aus dem Dokument." },
                new() { FieldKey = "InvoiceDate", DisplayName = "Rechnungsdatum", Group = InvoiceFieldGroupType.Header, SortOrder = 20, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false, Description = "Rechnungsdatum aus dem Dokument." },
                new() { FieldKey = "Supplier", DisplayName = "Absender / Rechnungssteller", Group = InvoiceFieldGroupType.Supplier, SortOrder = 100, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, AllowFixedValue = false, AllowTemplateRule = false, ComesFromMasterDataByDefault = true, Description = "Kommt aus den Stammdaten." },
                new() { FieldKey = "SupplierName", DisplayName = "Absendername", Group = InvoiceFieldGroupType.Supplier, SortOrder = 110, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true, Description = "Kommt aus den Stammdaten des Rechnungsstellers." },
                new() { FieldKey = "SupplierStreet", DisplayName = "Absender Straße", Group = InvoiceFieldGroupType.Supplier, SortOrder = 120, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true },
                new() { FieldKey = "SupplierHouseNumber", DisplayName = "Absender Hausnummer", Group = InvoiceFieldGroupType.Supplier, SortOrder = 130, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true },
                new() { FieldKey = "SupplierPostalCode", DisplayName = "Absender PLZ", Group = InvoiceFieldGroupType.Supplier, SortOrder = 140, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true },
                new() { FieldKey = "SupplierCity", DisplayName = "Absender Ort", Group = InvoiceFieldGroupType.Supplier, SortOrder = 150, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true },
                new() { FieldKey = "SupplierCountry", DisplayName = "Absender Land", Group = InvoiceFieldGroupType.Supplier, SortOrder = 160, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true },
                new() { FieldKey = "CustomerName", DisplayName = "Kundenname", Group = InvoiceFieldGroupType.Customer, SortOrder = 200, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false, Description = "Name des Rechnungsempfängers aus dem Dokument." },
                new() { FieldKey = "CustomerStreet", DisplayName = "Kunde Straße", Group = InvoiceFieldGroupType.Customer, SortOrder = 210, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "CustomerHouseNumber", DisplayName = "Kunde Hausnummer", Group = InvoiceFieldGroupType.Customer, SortOrder = 220, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "CustomerPostalCode", DisplayName = "Kunde PLZ", Group = InvoiceFieldGroupType.Customer, SortOrder = 230, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "CustomerCity", DisplayName = "Kunde Ort", Group = InvoiceFieldGroupType.Customer, SortOrder = 240, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "CustomerCountry", DisplayName = "Kunde Land", Group = InvoiceFieldGroupType.Customer, SortOrder = 250, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowFixedValue = true },
                new() { FieldKey = "Description", DisplayName = "Leistungsbeschreibung", Group = InvoiceFieldGroupType.Service, SortOrder = 300, Requirement = InvoiceFieldRequirementType.Optional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "PerformanceDate", DisplayName = "Leistungsdatum", Group = InvoiceFieldGroupType.Service, SortOrder = 310, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowTemplateRule = true, AllowFixedValue = true, Description = "Kann gemappt, fest vorgegeben oder aus dem Rechnungsdatum abgeleitet werden." },
                new() { FieldKey = "PerformancePeriodStart", DisplayName = "Leistungszeitraum von", Group = InvoiceFieldGroupType.Service, SortOrder = 320, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowTemplateRule = false, AllowFixedValue = false },
                new() { FieldKey = "PerformancePeriodEnd", DisplayName = "Leistungszeitraum bis", Group = InvoiceFieldGroupType.Service, SortOrder = 330, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowTemplateRule = false, AllowFixedValue = false },
                new() { FieldKey = "NetAmount", DisplayName = "Nettobetrag", Group = InvoiceFieldGroupType.Totals, SortOrder = 400, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "VatAmount", DisplayName = "Umsatzsteuer", Group = InvoiceFieldGroupType.Totals, SortOrder = 410, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "TotalAmount", DisplayName = "Gesamtbetrag", Group = InvoiceFieldGroupType.Totals, SortOrder = 420, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "PrepaidAmount", DisplayName = "Abschlagszahlungen", Group = InvoiceFieldGroupType.Totals, SortOrder = 430, Requirement = InvoiceFieldRequirementType.Optional, AllowMapping = true, AllowManualEditInInvoiceMode = false },
                new() { FieldKey = "DocumentTaxRate", DisplayName = "Dokument-Steuersatz", Group = InvoiceFieldGroupType.Totals, SortOrder = 440, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowFixedValue = true },
                new() { FieldKey = "PaymentTerms", DisplayName = "Zahlungsbedingungen", Group = InvoiceFieldGroupType.Payment, SortOrder = 500, Requirement = InvoiceFieldRequirementType.Required, AllowMapping = false, AllowManualEditInInvoiceMode = false, AllowFixedValue = false, AllowTemplateRule = false, ComesFromMasterDataByDefault = true, Description = "Kommt standardmäßig aus Stammdaten/Vorlage." },
                new() { FieldKey = "DueText", DisplayName = "Zahlungsbedingungen (aus Dokument)", Group = InvoiceFieldGroupType.Payment, SortOrder = 510, Requirement = InvoiceFieldRequirementType.Optional, AllowMapping = true, AllowManualEditInInvoiceMode = false, AllowFixedValue = true, Description = "Optionaler Zahlungstext direkt aus dem Dokument – überschreibt die Standard-Zahlungsbedingung aus 'Allgemein', wenn erkannt. Als Festwert oder Mapping konfigurierbar." },
                new() { FieldKey = "BankAccounts", DisplayName = "Bankverbindungen", Group = InvoiceFieldGroupType.Payment, SortOrder = 520, Requirement = InvoiceFieldRequirementType.Conditional, ValueMode = InvoiceFieldValueModeType.MultipleValue, AllowMapping = false, AllowManualEditInInvoiceMode = false, ComesFromMasterDataByDefault = true, Description = "Kommt aus Stammdaten und Vorlagenzuordnung." },
                new() { FieldKey = "BuyerReference", DisplayName = "BuyerReference / Leitweg-ID", Group = InvoiceFieldGroupType.References, SortOrder = 600, Requirement = InvoiceFieldRequirementType.Conditional, AllowMapping = true, AllowManualEditInInvoiceMode = true, AllowFixedValue = true, Description = "Kann aus Dokument, Kunden-/Vorlagen-Merker oder manueller Eingabe kommen." },
                new() { FieldKey = "PrecedingInvoices", DisplayName = "Abschlags-/Vorrechnungsreferenzen", Group = InvoiceFieldGroupType.References, SortOrder = 610, Requirement = InvoiceFieldRequirementType.Conditional, ValueMode = InvoiceFieldValueModeType.MultipleValue, AllowMapping = true, AllowManualEditInInvoiceMode = true, Description = "Mehrfachfeld für Referenzrechnungen." },
                new()
                {
                    FieldKey = "SpecificationIdentifier",
                    DisplayName = "Spezifikationskennung",
                    Group = InvoiceFieldGroupType.Technical,
                    SortOrder = 700,
                    Requirement = InvoiceFieldRequirementType.Required,
                    AllowMapping = false,
                    AllowManualEditInInvoiceMode = false,
                    AllowFixedValue = true,
                    Description = "Eindeutige Kennung des EU-Standards (EN 16931), nach dem diese eRechnung aufgebaut ist.\n\nFür XRechnung lautet der Wert z. B.:\nurn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0\n\ntab2bill setzt diesen Wert automatisch – Sie müssen hier in der Regel nichts ändern."
                },
                new()
                {
                    FieldKey = "ProfileName",
                    DisplayName = "Profilkennung",
                    Group = InvoiceFieldGroupType.Technical,
                    SortOrder = 710,
                    Requirement = InvoiceFieldRequirementType.Required,
                    AllowMapping = false,
                    AllowManualEditInInvoiceMode = false,
                    AllowFixedValue = true,
                    Description = "Gibt das Übermittlungsprofil an – also über welchen Weg und in welchem Format die Rechnung versendet wird.\n\nFür XRechnung (direkte Übermittlung) lautet der Wert z. B.:\nurn:fdc:peppol.eu:2017:poacc:billing:01:1.0\n\ntab2bill setzt diesen Wert automatisch – Sie müssen hier in der Regel nichts ändern."
                },
                new()
                {
                    FieldKey = "InvoiceTypeCode",
                    DisplayName = "Rechnungstypcode",
                    Group = InvoiceFieldGroupType.Technical,
                    SortOrder = 720,
                    Requirement = InvoiceFieldRequirementType.Required,
                    AllowMapping = false,
                    AllowManualEditInInvoiceMode = false,
                    AllowFixedValue = true,
                    Description = "Numerischer Code für die Art des Dokuments (nach UN/EDIFACT-Standard).\n\nGebräuchliche Werte:\n  380 = Normale Rechnung (Standard)\n  384 = Gutschrift / Korrekturrechnung\n  389 = Selbstfakturierung\n\nFür normale Ausgangsrechnungen immer 380 verwenden."
                },
                new()
                {
                    FieldKey = "CurrencyCode",
                    DisplayName = "Währung",
                    Group = InvoiceFieldGroupType.Technical,
                    SortOrder = 730,
                    Requirement = InvoiceFieldRequirementType.Required,
                    AllowMapping = false,
                    AllowManualEditInInvoiceMode = false,
                    AllowFixedValue = true,
                    Description = "ISO-4217-Währungscode für die Rechnungswährung.\n\nGebräuchliche Werte:\n  EUR = Euro (Standard für Deutschland)\n  CHF = Schweizer Franken\n  USD = US-Dollar\n\nFür Rechnungen in Euro immer EUR verwenden."
                },
                new()
                {
                    FieldKey = "TaxCategoryCode",
                    DisplayName = "Steuerkategorie",
                    Group = InvoiceFieldGroupType.Technical,
                    SortOrder = 740,
                    Requirement = InvoiceFieldRequirementType.Required,
                    AllowMapping = false,
                    AllowManualEditInInvoiceMode = false,
                    AllowFixedValue = true,
                    Description = "Klassifizierung der Umsatzsteuer nach EU-Norm.\n\nGebräuchliche Werte:\n  S  = Normaler Steuersatz (7 % oder 19 %)\n  Z  = Nullsteuersatz (0 %)\n  E  = Steuerbefreit (z. B. Kleinunternehmer)\n  K  = Innergemeinschaftliche Lieferung\n\nFür die meisten Rechnungen: S (mit 19 % oder 7 %)."
                },
                new() { FieldKey = "InvoiceLines", DisplayName = "Rechnungspositionen", Group = InvoiceFieldGroupType.Lines, SortOrder = 800, Requirement = InvoiceFieldRequirementType.Required, ValueMode = InvoiceFieldValueModeType.MultipleValue, AllowMapping = true, AllowManualEditInInvoiceMode = false, Description = "Tabellen-/Positionsdaten aus dem Dokument." }
            };
        }

        /// <summary>
        /// Returns the nine groups with their German display names. SortOrder here runs from 10 to
        /// 90 in declaration order, and it is what BuildGroupedFields uses to order the sections.
        /// Like GetFields, this builds a new list on each call.
        /// </summary>
        public IReadOnlyList<InvoiceFieldGroupDefinitionModel> GetGroups()
        {
            // Every InvoiceFieldGroupType used by a field above needs an entry here; otherwise
            // BuildGroupedFields never shows those fields, although GetFieldsOrdered and
            // GetFieldsForGroup still return them.
            return new List<InvoiceFieldGroupDefinitionModel>
            {
                new() { Group = InvoiceFieldGroupType.Header, DisplayName = "Kopfdaten", SortOrder = 10 },
                new() { Group = InvoiceFieldGroupType.Supplier, DisplayName = "Verkäufer / Rechnungssteller", SortOrder = 20 },
                new() { Group = InvoiceFieldGroupType.Customer, DisplayName = "Käufer / Empfänger", SortOrder = 30 },
                new() { Group = InvoiceFieldGroupType.Service, DisplayName = "Leistungsdaten", SortOrder = 40 },
                new() { Group = InvoiceFieldGroupType.Totals, DisplayName = "Summen / Steuer", SortOrder = 50 },
                new() { Group = InvoiceFieldGroupType.Payment, DisplayName = "Zahlungsdaten", SortOrder = 60 },
                new() { Group = InvoiceFieldGroupType.References, DisplayName = "Referenzen", SortOrder = 70 },
                new() { Group = InvoiceFieldGroupType.Technical, DisplayName = "Technische Angaben", SortOrder = 80 },
                new() { Group = InvoiceFieldGroupType.Lines, DisplayName = "Rechnungspositionen", SortOrder = 90 }
            };
        }

        /// <summary>
        /// Sorts first by the Group enum's underlying numeric value, not by the group SortOrder
        /// from GetGroups, and then by field SortOrder. The sequence of groups therefore follows
        /// the enum declaration rather than the group list.
        /// </summary>
        public IReadOnlyList<InvoiceFieldDefinitionModel> GetFieldsOrdered()
        {
            // OrderBy and ThenBy are stable, so fields with equal group and SortOrder keep their
            // declaration order. ToList materializes the sorted result.
            return GetFields().OrderBy(x => x.Group).ThenBy(x => x.SortOrder).ToList();
        }

        /// <summary>
        /// Looks up one definition by exact key using string ==, which is ordinal and
        /// case-sensitive. For example, "InvoiceNumber" returns the header field, while
        /// "invoicenumber" returns null.
        /// </summary>
        public InvoiceFieldDefinitionModel? GetFieldByKey(string fieldKey)
        {
            // Null, empty or whitespace-only keys return null at once, without building the field
            // list.
            if (string.IsNullOrWhiteSpace(fieldKey))
                return null;

            // Rebuilds the whole catalog on each lookup and returns the first match, or null when
            // no key matches.
            return GetFields().FirstOrDefault(x => x.FieldKey == fieldKey);
        }

        /// <summary>
        /// Returns only one group's fields, ordered by SortOrder, and a group with no fields yields
        /// an empty list rather than null. For example, Totals gives NetAmount (400), VatAmount
        /// (410), TotalAmount (420), PrepaidAmount (430) and DocumentTaxRate (440).
        /// </summary>
        public IReadOnlyList<InvoiceFieldDefinitionModel> GetFieldsForGroup(InvoiceFieldGroupType group)
        {
            return GetFields()
                .Where(x => x.Group == group)
                .OrderBy(x => x.SortOrder)
                .ToList();
        }
    }
}
