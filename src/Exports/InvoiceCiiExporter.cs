/*
 * Turns a pre-validated invoice model into a CII XML file for EN 16931 / XRechnung.
 * ExportSimpleXml first parses the dates, the three totals, the prepaid amount and the document
 * tax rate. It then builds the root, the document context, the document header and one line item
 * per non-null line, followed by the header agreement, delivery and settlement blocks. Each Build
 * method returns detached elements that its caller adds, so the XML order is decided only by the
 * order of the Add calls. A missing mandatory value or an unreadable amount, rate or date throws
 * InvalidOperationException before the target file is opened. The only shared state is the four
 * static namespaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using tab2bill.Models;

namespace tab2bill.Exports
{
    /// <summary>
    /// Exportiert eine fertig validierte <see cref="InvoiceExportModel"/> als CII-D16B-XML
    /// (EN 16931 / XRechnung Sales Invoice).
    ///
    /// Dieser Exporter geht davon aus, dass die Rechnung bereits vorab validiert wurde.
    /// Er erzeugt deshalb aggressiv die in EN16931 geforderten Pflichtelemente und
    /// holt sie aus dem InvoiceExportModel; fehlende Pflichtfelder führen zu einer Ausnahme.
    /// </summary>
    public static class InvoiceCiiExporter
    {
        /// <summary>
        /// These four namespaces come from the export contract and are declared with fixed prefixes
        /// on the root element. Every child element therefore serializes with rsm, ram, udt or qdt
        /// instead of generated prefixes.
        /// </summary>
        private static readonly XNamespace Rsm = XRechnungExportContract.NsRsm;
        private static readonly XNamespace Ram = XRechnungExportContract.NsRam;
        private static readonly XNamespace Udt = XRechnungExportContract.NsUdt;
        private static readonly XNamespace Qdt = XRechnungExportContract.NsQdt;

        /// <summary>
        /// Erzeugt eine CII-D16B-XML-Datei mit Leitweg-ID, Positionen inkl. Steuerangaben
        /// und Pflichtsummen.
        /// </summary>
        /// <param name="invoice">Pflicht-validiertes Exportmodell.</param>
        /// <param name="targetFilePath">Zieldatei (vollständiger absoluter Pfad).</param>
        public static void ExportSimpleXml(InvoiceExportModel invoice, string targetFilePath)
        {
            if (invoice == null)
                throw new ArgumentNullException(nameof(invoice));
            if (string.IsNullOrWhiteSpace(targetFilePath))
                throw new ArgumentException("Zielpfad fehlt.", nameof(targetFilePath));

            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name. Both skip directory creation, and a bare name is then written relative to the
            // current directory.
            string? dir = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The invoice date is mandatory and must parse. A due text that is not a readable date
            // only yields null here and is then used just as free text in the payment terms.
            string invoiceDateCii = RequireCiiDate(invoice.InvoiceDate, "Rechnungsdatum");
            string? dueDateCii = TryNormalizeCiiDate(invoice.DueText);

            // The three totals are taken as given and are never recomputed from the lines. A
            // missing or unreadable value throws with the German label passed in.
            decimal netAmount = ParseAmount(invoice.NetAmount, "Nettobetrag");
            decimal vatAmount = ParseAmount(invoice.VatAmount, "Umsatzsteuer");
            decimal totalAmount = ParseAmount(invoice.TotalAmount, "Gesamtbetrag");
            // A missing or unreadable prepaid amount counts as zero. The payable amount is the
            // total minus the prepaid amount, floored at zero: total 119.00 with prepaid 19.00
            // gives 100.00, and prepaid 150.00 gives 0.00.
            decimal prepaidAmount = ParseOptionalAmount(invoice.PrepaidAmount) ?? 0m;
            decimal payableAmount = totalAmount - prepaidAmount;
            if (payableAmount < 0) payableAmount = 0m;

            // The document rate is required even when every line carries its own rate. It is the
            // fallback for lines without a readable rate, both in BuildLineItem and in the tax
            // grouping of the settlement.
            decimal documentTaxRate = ParseTaxRate(invoice.DocumentTaxRate);
            // A null list becomes empty and null entries are dropped, so an invoice without lines
            // still exports with no line items. Line numbers are counted after this filtering.
            var lines = (invoice.Lines ?? new List<InvoiceLine>()).Where(x => x != null).ToList();
            // The trimmed currency code is used both for InvoiceCurrencyCode and for the
            // currencyID attribute on the tax total.
            string currency = RequireField(invoice.CurrencyCode, "Währung (BT-5)");

            var rsmRoot = new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm),
                new XAttribute(XNamespace.Xmlns + "ram", Ram),
                new XAttribute(XNamespace.Xmlns + "udt", Udt),
                new XAttribute(XNamespace.Xmlns + "qdt", Qdt)
            );

            rsmRoot.Add(BuildExchangedDocumentContext(invoice));
            rsmRoot.Add(BuildExchangedDocument(invoice, invoiceDateCii));

            // CII requires this sequence inside the transaction: every line item first, then
            // agreement, delivery and settlement. Reordering these Add calls yields XML that does
            // not follow the schema.
            var transaction = new XElement(Rsm + "SupplyChainTradeTransaction");
            for (int i = 0; i < lines.Count; i++)
            {
                // LineID starts at 1, so the third kept line gets "3".
                transaction.Add(BuildLineItem(invoice, lines[i], i + 1, documentTaxRate));
            }

            transaction.Add(BuildHeaderTradeAgreement(invoice));
            transaction.Add(BuildHeaderTradeDelivery(invoice));
            transaction.Add(BuildHeaderTradeSettlement(invoice, lines, currency, netAmount, vatAmount, totalAmount, prepaidAmount, payableAmount, documentTaxRate, dueDateCii));

            rsmRoot.Add(transaction);

            // The declaration states UTF-8 and standalone="yes".
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), rsmRoot);

            // UTF8Encoding(false) writes the file without a byte-order mark. The XDocument
            // declaration is kept because OmitXmlDeclaration is false.
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };

            // The file is opened only after the whole tree has been built, so a failing field
            // check never opens or overwrites the target. The using declaration disposes the
            // writer when the method ends, which flushes the output to disk.
            using var writer = XmlWriter.Create(targetFilePath, settings);
            doc.Save(writer);
        }

        /// <summary>
        /// ExchangedDocumentContext: Geschäftsprozess (BT-23) + Guideline-ID (BT-24).
        /// </summary>
        private static XElement BuildExchangedDocumentContext(InvoiceExportModel invoice)
        {
            // The profile (BT-23) is mandatory. The guideline ID uses the model's value when it is
            // non-blank and otherwise the contract's default identifier.
            string profile = RequireField(invoice.ProfileName, "ProfileID / Business Process (BT-23)");
            string specId = !string.IsNullOrWhiteSpace(invoice.SpecificationIdentifier)
                ? invoice.SpecificationIdentifier!.Trim()
                : XRechnungExportContract.SpecificationIdentifier;

            return new XElement(Rsm + "ExchangedDocumentContext",
                new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter",
                    new XElement(Ram + "ID", profile)
                ),
                new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter",
                    new XElement(Ram + "ID", specId)
                )
            );
        }

        /// <summary>
        /// ExchangedDocument: Belegnummer (BT-1), TypeCode (BT-3), IssueDateTime (BT-2), Notiz (BT-22, optional).
        /// </summary>
        private static XElement BuildExchangedDocument(InvoiceExportModel invoice, string invoiceDateCii)
        {
            // The invoice number and the type code are mandatory and trimmed. The date already
            // arrives in the eight-digit form that format 102 expects.
            var doc = new XElement(Rsm + "ExchangedDocument",
                new XElement(Ram + "ID", RequireField(invoice.InvoiceNumber, "Rechnungsnummer (BT-1)")),
                new XElement(Ram + "TypeCode", RequireField(invoice.InvoiceTypeCode, "InvoiceTypeCode (BT-3)")),
                new XElement(Ram + "IssueDateTime",
                    new XElement(Udt + "DateTimeString",
                        new XAttribute("format", "102"),
                        invoiceDateCii))
            );

            // The note is added only for a non-blank description, after IssueDateTime as the
            // schema sequence requires.
            if (!string.IsNullOrWhiteSpace(invoice.Description))
            {
                // IncludedNote / Content (BT-22) = Beschreibung des Gesamtbelegs.
                doc.Add(new XElement(Ram + "IncludedNote",
                    new XElement(Ram + "Content", invoice.Description!.Trim())
                ));
            }

            return doc;
        }

        /// <summary>
        /// Einzelne Rechnungsposition (IncludedSupplyChainTradeLineItem):
        /// LineID (BT-126), Bezeichnung (BT-153), Menge (BT-129)+Einheit (BT-130),
        /// Brutto- und Nettopreis pro Einheit (BT-148/BT-146),
        /// Steuerkategorie und -satz (BT-151/BT-152), Positionsbetrag (BT-131).
        /// </summary>
        private static XElement BuildLineItem(InvoiceExportModel invoice, InvoiceLine line, int lineNumber, decimal documentTaxRate)
        {
            // A missing or unreadable quantity becomes 1, and a missing line total throws with the
            // line number in the message.
            decimal quantity = ParseOptionalQuantity(line.Quantity) ?? 1m;
            decimal lineTotal = ParseAmount(line.LineTotal, $"Positionsbetrag Zeile {lineNumber}");
            // A line without a readable rate takes the document rate. The settlement groups lines
            // with the same fallback, so each line rate has a matching breakdown.
            decimal lineTaxRate = ParseOptionalTaxRate(line.TaxRate) ?? documentTaxRate;

            decimal? unitPrice = ParseOptionalAmount(line.UnitPrice);
            // Without a unit price, the price is derived from the line total and rounded to four
            // places, half away from zero: 100.00 over quantity 3 gives 33.3333. With a zero or
            // negative quantity nothing is derived, and both price fields print 0.0000.
            if (unitPrice == null && quantity > 0)
                unitPrice = decimal.Round(lineTotal / quantity, 4, MidpointRounding.AwayFromZero);

            string unitCode = RequireField(line.UnitCode, $"Position {lineNumber}: Mengeneinheit (BT-130)").ToUpperInvariant();
            // The tax category is taken from the invoice, not from the line, so every line and
            // every breakdown carries the same upper-cased code.
            string taxCategoryCode = RequireField(invoice.TaxCategoryCode, "Steuerkategorie (BT-151)").ToUpperInvariant();
            string description = RequireField(line.Description, $"Position {lineNumber}: Beschreibung (BT-153)");

            // The Name is trimmed and cut to 100 characters by TruncateForName.
            var productElement = new XElement(Ram + "SpecifiedTradeProduct",
                new XElement(Ram + "Name", TruncateForName(description)));

            // With extra info, Description holds the full description and the info joined by " |
            // ". Without it, Description is written only when the description exceeds 100
            // characters, so text cut from the Name is still carried whole.
            if (!string.IsNullOrWhiteSpace(line.AdditionalInfo))
            {
                productElement.Add(new XElement(Ram + "Description", (description.Trim() + " | " + line.AdditionalInfo!.Trim())));
            }
            else if (description.Length > 100)
            {
                productElement.Add(new XElement(Ram + "Description", description));
            }

            // The children follow the CII line sequence: document line, product, agreement,
            // delivery, settlement. Gross and net price print the same value.
            return new XElement(Ram + "IncludedSupplyChainTradeLineItem",
                new XElement(Ram + "AssociatedDocumentLineDocument",
                    new XElement(Ram + "LineID", lineNumber.ToString(CultureInfo.InvariantCulture))),
                productElement,
                new XElement(Ram + "SpecifiedLineTradeAgreement",
                    // Bruttopreis = Nettopreis (keine Rabatte).
                    new XElement(Ram + "GrossPriceProductTradePrice",
                        new XElement(Ram + "ChargeAmount", FormatPrice(unitPrice ?? 0m))),
                    new XElement(Ram + "NetPriceProductTradePrice",
                        new XElement(Ram + "ChargeAmount", FormatPrice(unitPrice ?? 0m)))),
                new XElement(Ram + "SpecifiedLineTradeDelivery",
                    new XElement(Ram + "BilledQuantity",
                        new XAttribute("unitCode", unitCode),
                        FormatQuantity(quantity))),
                new XElement(Ram + "SpecifiedLineTradeSettlement",
                    new XElement(Ram + "ApplicableTradeTax",
                        new XElement(Ram + "TypeCode", "VAT"),
                        new XElement(Ram + "CategoryCode", taxCategoryCode),
                        new XElement(Ram + "RateApplicablePercent", FormatRate(lineTaxRate))),
                    new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation",
                        new XElement(Ram + "LineTotalAmount", FormatAmount(lineTotal))))
            );
        }

        /// <summary>
        /// ApplicableHeaderTradeAgreement mit BuyerReference (BT-10, = Leitweg-ID),
        /// SellerTradeParty (Kontakt, Postanschrift, elektronische Adresse,
        /// USt-IdNr/Steuernummer) und BuyerTradeParty (Postanschrift, elektronische Adresse).
        /// Elemente/Kinder in der XSD-vorgeschriebenen Reihenfolge.
        /// </summary>
        private static XElement BuildHeaderTradeAgreement(InvoiceExportModel invoice)
        {
            var agreement = new XElement(Ram + "ApplicableHeaderTradeAgreement");

            string buyerReference = RequireField(invoice.BuyerReference,
                "BuyerReference / Leitweg-ID (BT-10)");
            // BuyerReference is mandatory and must precede both trade parties in the agreement.
            agreement.Add(new XElement(Ram + "BuyerReference", buyerReference));

            // Seller comes before buyer, as the schema sequence demands.
            agreement.Add(BuildSellerTradeParty(invoice));
            agreement.Add(BuildBuyerTradeParty(invoice));

            return agreement;
        }

        private static XElement BuildSellerTradeParty(InvoiceExportModel invoice)
        {
            var seller = new XElement(Ram + "SellerTradeParty");

            // SupplierName is used both as the party Name and as the contact PersonName. The Name is
            // mandatory, so a blank SupplierName falls back to the registered name there, while
            // the PersonName is then omitted.
            string sellerRegistrationName = RequireField(invoice.SupplierRegistrationName, "Lieferant - Eingetragener Firmenname (BT-27)");
            seller.Add(new XElement(Ram + "Name",
                string.IsNullOrWhiteSpace(invoice.SupplierName) ? sellerRegistrationName : invoice.SupplierName!.Trim()));

            // The registered name always goes into the legal organization, even when it also had
            // to serve as the Name.
            seller.Add(new XElement(Ram + "SpecifiedLegalOrganization",
                new XElement(Ram + "TradingBusinessName", sellerRegistrationName)));

            // In the contact, the phone number is mandatory, while the person name and the e-mail
            // address are optional. The e-mail is tagged with schemeID SMTP.
            var contact = new XElement(Ram + "DefinedTradeContact");
            if (!string.IsNullOrWhiteSpace(invoice.SupplierName))
                contact.Add(new XElement(Ram + "PersonName", invoice.SupplierName!.Trim()));
            contact.Add(new XElement(Ram + "TelephoneUniversalCommunication",
                new XElement(Ram + "CompleteNumber", RequireField(invoice.SupplierPhone, "Lieferant - Telefon (BT-42)"))));
            if (!string.IsNullOrWhiteSpace(invoice.SupplierEmail))
            {
                contact.Add(new XElement(Ram + "EmailURIUniversalCommunication",
                    new XElement(Ram + "URIID",
                        new XAttribute("schemeID", "SMTP"),
                        invoice.SupplierEmail!.Trim())));
            }
            seller.Add(contact);

            seller.Add(BuildPostalAddress(
                invoice.SupplierStreet,
                invoice.SupplierHouseNumber,
                invoice.SupplierPostalCode,
                invoice.SupplierCity,
                invoice.SupplierCountry,
                "Lieferant"));

            // The electronic address is mandatory. Its scheme defaults inside BuildEndpointId.
            seller.Add(BuildEndpointId(invoice.SupplierElectronicAddress, invoice.SupplierElectronicAddressSchemeId, "Lieferant - Elektronische Adresse (BT-34)"));

            // The VAT ID is written with scheme VA and the tax number with scheme FC. Both can
            // appear, VAT ID first, and neither is required.
            if (!string.IsNullOrWhiteSpace(invoice.SupplierVatId))
            {
                seller.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                    new XElement(Ram + "ID",
                        new XAttribute("schemeID", "VA"),
                        invoice.SupplierVatId!.Trim())));
            }
            if (!string.IsNullOrWhiteSpace(invoice.SupplierTaxNumber))
            {
                seller.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                    new XElement(Ram + "ID",
                        new XAttribute("schemeID", "FC"),
                        invoice.SupplierTaxNumber!.Trim())));
            }

            return seller;
        }

        private static XElement BuildBuyerTradeParty(InvoiceExportModel invoice)
        {
            // Unlike the seller, the buyer gets no contact block and no tax-number registration,
            // only an optional VAT ID.
            var buyer = new XElement(Ram + "BuyerTradeParty");

            // The Name is mandatory, so a blank CustomerName falls back to the registered name.
            string buyerRegistrationName = RequireField(invoice.CustomerRegistrationName, "Kunde - Eingetragener Firmenname (BT-44)");
            buyer.Add(new XElement(Ram + "Name",
                string.IsNullOrWhiteSpace(invoice.CustomerName) ? buyerRegistrationName : invoice.CustomerName!.Trim()));

            buyer.Add(new XElement(Ram + "SpecifiedLegalOrganization",
                new XElement(Ram + "TradingBusinessName", buyerRegistrationName)));

            buyer.Add(BuildPostalAddress(
                invoice.CustomerStreet,
                invoice.CustomerHouseNumber,
                invoice.CustomerPostalCode,
                invoice.CustomerCity,
                invoice.CustomerCountry,
                "Kunde"));

            buyer.Add(BuildEndpointId(invoice.CustomerElectronicAddress, invoice.CustomerElectronicAddressSchemeId, "Kunde - Elektronische Adresse (BT-49)"));

            if (!string.IsNullOrWhiteSpace(invoice.CustomerVatId))
            {
                buyer.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                    new XElement(Ram + "ID",
                        new XAttribute("schemeID", "VA"),
                        invoice.CustomerVatId!.Trim())));
            }

            return buyer;
        }

        /// <summary>
        /// The address is mandatory and reported with the given label. A blank scheme becomes "EM",
        /// and a given scheme is only trimmed.
        /// </summary>
        private static XElement BuildEndpointId(string? address, string? schemeId, string label)
        {
            string value = RequireField(address, label);
            string scheme = string.IsNullOrWhiteSpace(schemeId)
                ? "EM"
                : schemeId.Trim();

            return new XElement(Ram + "URIUniversalCommunication",
                new XElement(Ram + "URIID",
                    new XAttribute("schemeID", scheme),
                    value));
        }

        /// <summary>
        /// PostalTradeAddress mit PostcodeCode, LineOne (optional), CityName und CountryID.
        /// </summary>
        private static XElement BuildPostalAddress(
            string? street,
            string? houseNumber,
            string? postalCode,
            string? city,
            string? country,
            string partyLabel)
        {
            // LineOne can come back empty when both street and number are blank, and the element
            // is then skipped.
            string? lineOne = ComposeStreetName(street, houseNumber);

            // PostcodeCode precedes LineOne and CityName because the schema fixes that order, and
            // the postcode, city and country are each mandatory.
            var address = new XElement(Ram + "PostalTradeAddress",
                new XElement(Ram + "PostcodeCode", RequireField(postalCode, partyLabel + " - PLZ")));

            if (!string.IsNullOrWhiteSpace(lineOne))
                address.Add(new XElement(Ram + "LineOne", lineOne));

            address.Add(new XElement(Ram + "CityName", RequireField(city, partyLabel + " - Ort")));
            // The country code is upper-cased, so "de" becomes "DE".
            address.Add(new XElement(Ram + "CountryID", RequireField(country, partyLabel + " - Land").ToUpperInvariant()));

            return address;
        }

        private static string? ComposeStreetName(string? street, string? houseNumber)
        {
            // Null parts become empty strings. With a blank number the trimmed street is returned
            // as is, possibly empty, and a blank street with number "5" gives "5".
            string streetValue = (street ?? string.Empty).Trim();
            string houseValue = (houseNumber ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(houseValue))
            {
                return streetValue;
            }

            // If the street already ends with the number, it is not appended again: "Hauptstr. 5"
            // with "5" stays "Hauptstr. 5", while "Hauptstr." with "5" becomes "Hauptstr. 5". A
            // digit before the match means it is only the tail of a longer number, as "7" in "B 17".
            if (streetValue.EndsWith(" " + houseValue, StringComparison.Ordinal) ||
                (streetValue.EndsWith(houseValue, StringComparison.Ordinal) &&
                 (streetValue.Length == houseValue.Length || !char.IsDigit(streetValue[streetValue.Length - houseValue.Length - 1]))))
            {
                return streetValue;
            }

            return string.IsNullOrWhiteSpace(streetValue)
                ? houseValue
                : streetValue + " " + houseValue;
        }

        /// <summary>
        /// Lieferung: nur tatsächliches Lieferdatum (BT-72).
        /// Ist keines vorhanden, Element leer lassen – XSD erlaubt das.
        /// </summary>
        private static XElement BuildHeaderTradeDelivery(InvoiceExportModel invoice)
        {
            // The delivery element is always emitted. It stays empty when the performance date is
            // blank or cannot be parsed.
            var delivery = new XElement(Ram + "ApplicableHeaderTradeDelivery");
            string? performanceDateCii = TryNormalizeCiiDate(invoice.PerformanceDate);

            if (!string.IsNullOrWhiteSpace(performanceDateCii))
            {
                delivery.Add(new XElement(Ram + "ActualDeliverySupplyChainEvent",
                    new XElement(Ram + "OccurrenceDateTime",
                        new XElement(Udt + "DateTimeString",
                            new XAttribute("format", "102"),
                            performanceDateCii))));
            }

            return delivery;
        }

        /// <summary>
        /// Abrechnung: Zahlungsreferenz (Rechnungsnummer), Währung,
        /// Zahlungskonten mit TypeCode 58, Steueraufschlüsselung (BG-23),
        /// Rechnungszeitraum (BT-73, BT-74),
        /// Zahlungsbedingungen (BT-20) und Fälligkeitsdatum (BT-9),
        /// Belegsummen (BT-106, BT-109, BT-112, BT-115),
        /// Vorgängerrechnungen (BT-25, BT-26).
        ///
        /// Elemente/Kinder in der XSD-Reihenfolge:
        /// PaymentReference → InvoiceCurrencyCode → SpecifiedTradeSettlementPaymentMeans →
        /// ApplicableTradeTax → BillingSpecifiedPeriod → SpecifiedTradePaymentTerms →
        /// SpecifiedTradeSettlementHeaderMonetarySummation → InvoiceReferencedDocument.
        /// </summary>
        private static XElement BuildHeaderTradeSettlement(
            InvoiceExportModel invoice,
            List<InvoiceLine> lines,
            string currency,
            decimal netAmount,
            decimal vatAmount,
            decimal totalAmount,
            decimal prepaidAmount,
            decimal payableAmount,
            decimal documentTaxRate,
            string? dueDateCii)
        {
            var settlement = new XElement(Ram + "ApplicableHeaderTradeSettlement");

            // ExchangedDocument has already required the invoice number in this export path, so
            // PaymentReference is present whenever export gets this far.
            if (!string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
                settlement.Add(new XElement(Ram + "PaymentReference", invoice.InvoiceNumber.Trim()));

            // The currency code comes after PaymentReference and before the payment means in the
            // schema sequence.
            settlement.Add(new XElement(Ram + "InvoiceCurrencyCode", currency));

            // Zahlungsart TypeCode 58 (SEPA-Überweisung).
            foreach (var item in BuildPaymentMeans(invoice))
                settlement.Add(item);

            // One tax breakdown per VAT rate of the lines, so every line rate has its breakdown.
            // Lines at one rate, or none, give a single breakdown over the document amounts.
            var rateGroups = lines
                .GroupBy(x => ParseOptionalTaxRate(x.TaxRate) ?? documentTaxRate)
                .ToList();
            // With zero or one rate group, a single breakdown uses the document net and VAT
            // amounts, at the group's rate or at the document rate when there are no lines. With
            // several groups, each one sums its line totals: lines of 100.00 at 19 and 50.00 at 7
            // give basis 100.00 with tax 19.00 and basis 50.00 with tax 3.50.
            if (rateGroups.Count <= 1)
                settlement.Add(BuildApplicableTradeTax(invoice, netAmount, vatAmount, rateGroups.FirstOrDefault()?.Key ?? documentTaxRate));
            else
                foreach (var group in rateGroups)
                {
                    // An unreadable line total counts as 0 in the basis. The tax is rounded to two
                    // places half away from zero, so 12.50 at 7 gives 0.875 and becomes 0.88.
                    decimal basis = group.Sum(x => ParseOptionalAmount(x.LineTotal) ?? 0m);
                    settlement.Add(BuildApplicableTradeTax(invoice, basis,
                        decimal.Round(basis * group.Key / 100m, 2, MidpointRounding.AwayFromZero), group.Key));
                }

            // The billing period and the payment terms are each optional and are placed between
            // the tax breakdown and the summation.
            var billingPeriod = BuildBillingPeriod(invoice);
            if (billingPeriod != null)
                settlement.Add(billingPeriod);

            var paymentTerms = BuildPaymentTerms(invoice, dueDateCii);
            if (paymentTerms != null)
                settlement.Add(paymentTerms);

            // The summation uses the document totals passed in, not the per-rate figures.
            settlement.Add(BuildHeaderMonetarySummation(currency, netAmount, vatAmount, totalAmount, prepaidAmount, payableAmount));

            // Referenced preceding invoices come last in the settlement.
            foreach (var item in BuildInvoiceReferencedDocuments(invoice))
                settlement.Add(item);

            return settlement;
        }

        /// <summary>
        /// SpecifiedTradeSettlementPaymentMeans je Bankkonto: TypeCode 58,
        /// optional PayeePartyCreditorFinancialAccount (IBAN/AccountName) und
        /// PayeeSpecifiedCreditorFinancialInstitution (BIC).
        /// Ohne Konten wird ein einzelnes Element nur mit TypeCode 58 ausgegeben.
        /// </summary>
        private static IEnumerable<XElement> BuildPaymentMeans(InvoiceExportModel invoice)
        {
            // Every payment-means element uses this same type code.
            const string sepaCreditTransferTypeCode = "58";
            var accounts = invoice.BankAccounts ?? new List<InvoiceBankAccountExportModel>();

            // Without bank accounts, exactly one element with only the type code is produced.
            if (accounts.Count == 0)
            {
                yield return new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
                    new XElement(Ram + "TypeCode", sepaCreditTransferTypeCode));
                yield break;
            }

            foreach (var account in accounts)
            {
                var means = new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
                    new XElement(Ram + "TypeCode", sepaCreditTransferTypeCode));

                // The account block is written when the IBAN or the holder is present. Spaces are
                // stripped from the IBAN, so "AB12 3456 7890" becomes "AB1234567890".
                bool hasAccount = !string.IsNullOrWhiteSpace(account.IBAN) || !string.IsNullOrWhiteSpace(account.AccountHolder);
                if (hasAccount)
                {
                    var payee = new XElement(Ram + "PayeePartyCreditorFinancialAccount");
                    if (!string.IsNullOrWhiteSpace(account.IBAN))
                        payee.Add(new XElement(Ram + "IBANID", account.IBAN!.Trim().Replace(" ", "")));
                    if (!string.IsNullOrWhiteSpace(account.AccountHolder))
                        payee.Add(new XElement(Ram + "AccountName", account.AccountHolder!.Trim()));
                    means.Add(payee);
                }

                // The institution block follows the account block and holds only the trimmed BIC.
                if (!string.IsNullOrWhiteSpace(account.BIC))
                {
                    means.Add(new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution",
                        new XElement(Ram + "BICID", account.BIC!.Trim())));
                }

                yield return means;
            }
        }

        /// <summary>
        /// ApplicableTradeTax: Betrag, TypeCode VAT, Bemessungsgrundlage = Nettobetrag, Steuerkategoriecode.
        /// Bei Steuerkategorie ≠ S zusätzlich Befreiungsgrund und optional -schlüssel.
        /// RateApplicablePercent kommt zuletzt.
        /// </summary>
        private static XElement BuildApplicableTradeTax(InvoiceExportModel invoice, decimal netAmount, decimal vatAmount, decimal documentTaxRate)
        {
            // The category code is mandatory and upper-cased, so "s" is treated as "S".
            string catCode = RequireField(invoice.TaxCategoryCode, "Steuerkategorie (BT-118)")
                .ToUpperInvariant();

            var tax = new XElement(Ram + "ApplicableTradeTax",
                new XElement(Ram + "CalculatedAmount", FormatAmount(vatAmount)),
                new XElement(Ram + "TypeCode", "VAT"));

            // Bei Steuerbefreiung muss ein Befreiungsgrund vorhanden sein.
            if (catCode != "S")
            {
                // Any category other than S needs an exemption reason, or the export throws. Its
                // place between TypeCode and BasisAmount follows the schema sequence.
                tax.Add(new XElement(Ram + "ExemptionReason",
                    RequireField(invoice.TaxExemptionReason, "Steuerbefreiungsgrund (BT-120) bei Steuerkategorie " + catCode)));
            }

            // The basis and rate are the ones handed in: the document net amount, or the line
            // totals of one rate when the lines carry several rates.
            tax.Add(new XElement(Ram + "BasisAmount", FormatAmount(netAmount)));
            // The category code follows the basis amount in the schema sequence.
            tax.Add(new XElement(Ram + "CategoryCode", catCode));

            // The reason code is optional and only written for categories other than S.
            if (catCode != "S" && !string.IsNullOrWhiteSpace(invoice.TaxExemptionReasonCode))
            {
                tax.Add(new XElement(Ram + "ExemptionReasonCode", invoice.TaxExemptionReasonCode!.Trim()));
            }

            // The rate is printed with two decimals, so 19 becomes "19.00".
            tax.Add(new XElement(Ram + "RateApplicablePercent", FormatRate(documentTaxRate)));
            return tax;
        }

        /// <summary>
        /// BillingSpecifiedPeriod: StartDateTime/EndDateTime mit Format 102 (yyyyMMdd),
        /// nur wenn Zeitraum der Rechnungsdaten (BT-73/-74) angegeben ist.
        /// </summary>
        private static XElement? BuildBillingPeriod(InvoiceExportModel invoice)
        {
            // Both dates must parse. A period with only a start or only an end is dropped
            // entirely.
            var start = TryNormalizeCiiDate(invoice.PerformancePeriodStart);
            var end = TryNormalizeCiiDate(invoice.PerformancePeriodEnd);

            if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end))
                return null;

            return new XElement(Ram + "BillingSpecifiedPeriod",
                new XElement(Ram + "StartDateTime",
                    new XElement(Udt + "DateTimeString",
                        new XAttribute("format", "102"),
                        start)),
                new XElement(Ram + "EndDateTime",
                    new XElement(Udt + "DateTimeString",
                        new XAttribute("format", "102"),
                        end))
            );
        }

        /// <summary>
        /// SpecifiedTradePaymentTerms: Description = Zahlungsbedingungen (BT-20, sonst Fälligkeitstext),
        /// DueDateDateTime = Fälligkeitsdatum (BT-9).
        /// Wird weggelassen, wenn weder Text noch Fälligkeitsdatum vorliegen.
        /// </summary>
        private static XElement? BuildPaymentTerms(InvoiceExportModel invoice, string? dueDateCii)
        {
            // Dedicated payment-terms text wins. Otherwise the raw due text is used, even when it
            // was also parsed into the due date.
            string? termsText = !string.IsNullOrWhiteSpace(invoice.PaymentTermsXmlText)
                ? invoice.PaymentTermsXmlText.Trim()
                : invoice.DueText?.Trim();
            bool hasText = !string.IsNullOrWhiteSpace(termsText);
            bool hasDate = !string.IsNullOrWhiteSpace(dueDateCii);

            // With neither text nor date, null is returned and the caller adds nothing.
            if (!hasText && !hasDate)
                return null;

            var terms = new XElement(Ram + "SpecifiedTradePaymentTerms");

            if (hasText)
                terms.Add(new XElement(Ram + "Description", termsText!));

            if (hasDate)
            {
                terms.Add(new XElement(Ram + "DueDateDateTime",
                    new XElement(Udt + "DateTimeString",
                        new XAttribute("format", "102"),
                        dueDateCii!)));
            }

            return terms;
        }

        /// <summary>
        /// SpecifiedTradeSettlementHeaderMonetarySummation in XSD-Reihenfolge:
        /// LineTotalAmount, ChargeTotalAmount, AllowanceTotalAmount, TaxBasisTotalAmount,
        /// TaxTotalAmount (mit currencyID), GrandTotalAmount, TotalPrepaidAmount?, DuePayableAmount.
        /// </summary>
        private static XElement BuildHeaderMonetarySummation(string currency, decimal netAmount, decimal vatAmount, decimal totalAmount, decimal prepaidAmount, decimal payableAmount)
        {
            // LineTotalAmount and TaxBasisTotalAmount both carry the net amount, and charge and
            // allowance totals are fixed at 0.00. Only TaxTotalAmount gets a currencyID.
            var summation = new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                new XElement(Ram + "LineTotalAmount", FormatAmount(netAmount)),
                new XElement(Ram + "ChargeTotalAmount", FormatAmount(0m)),
                new XElement(Ram + "AllowanceTotalAmount", FormatAmount(0m)),
                new XElement(Ram + "TaxBasisTotalAmount", FormatAmount(netAmount)),
                new XElement(Ram + "TaxTotalAmount",
                    new XAttribute("currencyID", currency),
                    FormatAmount(vatAmount)),
                new XElement(Ram + "GrandTotalAmount", FormatAmount(totalAmount))
            );

            // The prepaid element appears only for a positive amount and sits between
            // GrandTotalAmount and DuePayableAmount.
            if (prepaidAmount > 0m)
                summation.Add(new XElement(Ram + "TotalPrepaidAmount", FormatAmount(prepaidAmount)));

            summation.Add(new XElement(Ram + "DuePayableAmount", FormatAmount(payableAmount)));

            return summation;
        }

        private static IEnumerable<XElement> BuildInvoiceReferencedDocuments(InvoiceExportModel invoice)
        {
            // Null entries and entries with a blank number are skipped. Each remaining entry
            // yields one reference, with an issue date only when the date parses.
            var refs = invoice.PrecedingInvoices ?? new List<PrecedingInvoiceReference>();
            foreach (var precedingRef in refs)
            {
                if (precedingRef == null || string.IsNullOrWhiteSpace(precedingRef.InvoiceNumber))
                    continue;

                var docRef = new XElement(Ram + "InvoiceReferencedDocument",
                    new XElement(Ram + "IssuerAssignedID", precedingRef.InvoiceNumber.Trim()));

                var formattedDate = TryNormalizeCiiDate(precedingRef.InvoiceDate);
                if (!string.IsNullOrWhiteSpace(formattedDate))
                {
                    // This date uses the qdt namespace, unlike the udt date strings elsewhere in
                    // the document.
                    docRef.Add(new XElement(Ram + "FormattedIssueDateTime",
                        new XElement(Qdt + "DateTimeString",
                            new XAttribute("format", "102"),
                            formattedDate)));
                }

                yield return docRef;
            }
        }

        /// <summary>
        /// Name auf max. 100 Zeichen kürzen.
        /// Längere Beschreibungen werden vollständig als Description der Position ausgegeben.
        /// </summary>
        private static string TruncateForName(string source)
        {
            // The text is trimmed before cutting, and longer text keeps its first 100 characters.
            var trimmed = source.Trim();
            return trimmed.Length <= 100 ? trimmed : trimmed.Substring(0, 100);
        }

        private static string RequireField(string? value, string label)
        {
            // Null, empty or whitespace-only input throws with the label. Otherwise the trimmed
            // value is returned, which every caller relies on.
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException($"Pflichtfeld fehlt im Export: {label}. Bitte in der App pflegen (Validator hätte das normalerweise vorab gemeldet).");
            return value.Trim();
        }

        private static string RequireCiiDate(string? value, string label)
        {
            // The result is either an eight-digit date string or an exception naming the label.
            var normalized = TryNormalizeCiiDate(value);
            if (string.IsNullOrWhiteSpace(normalized))
                throw new InvalidOperationException($"{label} fehlt oder ist nicht im erwarteten Datumsformat.");
            return normalized;
        }

        internal static string? TryNormalizeCiiDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var text = value.Trim();

            // Exact formats are tried first, so an eight-digit value or a year-month-day value
            // with dashes is never handed to the culture-dependent parsers.
            string[] exactFormats =
            {
                "yyyy-MM-dd",
                "dd.MM.yyyy",
                "d.M.yyyy",
                "dd-MM-yyyy",
                "d-M-yyyy",
                "yyyyMMdd"
            };

            if (DateTime.TryParseExact(text, exactFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                return exact.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            // When no exact format matches, German culture rules are tried before invariant ones.
            // Every successful path returns the eight-digit year-month-day form, and anything
            // unreadable returns null.
            if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out var de))
                return de.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant))
                return invariant.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            return null;
        }

        private static decimal ParseAmount(string? value, string label)
        {
            // A missing or unreadable amount throws with the label.
            var parsed = ParseOptionalAmount(value);
            if (parsed == null)
                throw new InvalidOperationException($"{label} fehlt oder ist ungültig.");
            return parsed.Value;
        }

        internal static decimal? ParseOptionalAmount(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // The euro sign, "EUR" in any case and spaces are removed, dots are dropped as
            // thousands separators, and the comma becomes the decimal point. "EUR 1.234,56" is
            // read as 1234.56.
            var normalized = value.Trim()
                .Replace("€", "")
                .Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "")
                .Replace(".", "")   // Tausendertrenner raus
                .Replace(',', '.'); // Dezimaltrenner auf Punkt

            // NumberStyles.Any also accepts a leading sign, so negative amounts pass through.
            if (decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            return null;
        }

        private static decimal ParseTaxRate(string? value)
        {
            // Only the document rate is mandatory, and line rates use the optional variant.
            var parsed = ParseOptionalTaxRate(value);
            if (parsed == null)
                throw new InvalidOperationException("Dokument-Steuersatz fehlt oder ist ungültig.");
            return parsed.Value;
        }

        internal static decimal? ParseOptionalTaxRate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // The percent sign and spaces are stripped and the comma becomes the decimal point, so
            // "19 %" gives 19 and "7,5" gives 7.5.
            var normalized = value.Trim()
                .Replace("%", "")
                .Replace(" ", "")
                .Replace(".", "")
                .Replace(',', '.');

            if (decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            return null;
        }

        private static decimal? ParseOptionalQuantity(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Dots are dropped and a comma marks the decimals, so "2,5" gives 2.5 and "1.000"
            // gives 1000.
            var normalized = value.Trim()
                .Replace(" ", "")
                .Replace(".", "")
                .Replace(',', '.');

            if (decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// The invariant culture gives a dot separator and two decimals without grouping, so 1234.5
        /// prints as "1234.50".
        /// </summary>
        private static string FormatAmount(decimal value)
            => value.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Unit prices keep four decimals, matching the rounding of derived prices, so 33.3333
        /// stays intact.
        /// </summary>
        private static string FormatPrice(decimal value)
            => value.ToString("0.0000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Quantities print with four decimals, so 3 becomes "3.0000".
        /// </summary>
        private static string FormatQuantity(decimal value)
            => value.ToString("0.0000", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rates print with two decimals, so 7 becomes "7.00".
        /// </summary>
        private static string FormatRate(decimal value)
            => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
