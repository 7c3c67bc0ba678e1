/*
 * Produces a quick offline report on an electronic invoice. AnalyzeFile takes a path: for a .pdf
 * it pulls the XML text out of the file's decoded bytes, and any other file it reads as text. It
 * then hands that text to AnalyzeXmlContent, which parses it, picks UBL or CII from the root
 * element and lets ReadUbl or ReadCii copy the relevant values into an AnalysisReport.
 * CollectFindings then adds a short message for each required value that came back empty. Most
 * failures end in a report with one explanatory finding, but I/O errors from File.ReadAllText for
 * non-PDF files propagate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace tab2bill.Services
{
    /// <summary>
    /// Lädt ein eRechnung-XML (UBL 2.1 / XRechnung oder CII / UN/CEFACT
    /// CrossIndustryInvoice) oder extrahiert die in einem ZUGFeRD-/XRechnung-PDF
    /// eingebettete XML-Datei und sucht nach den häufigsten Pflichtfeldern.
    ///
    /// Liefert einen kurzen Befund (Status + Stichwortliste) für die App-Anzeige —
    /// für eine ausführliche, normgenaue Prüfung ist ein externer Validator
    /// (z. B. https://portal.mustangproject.org) der richtige Partner; dieser
    /// Helfer bietet eine einfache, offline-fähige Voranalyse ohne Netzwerkzugriff.
    /// </summary>
    public static class InvoiceXmlAnalyzer
    {
        /// <summary>
        /// Unknown is the first member, so it is also the enum's default value; AnalysisReport sets
        /// it explicitly as well.
        /// </summary>
        public enum InvoiceFormat { Unknown, UblInvoice, CiiCrossIndustryInvoice }

        /// <summary>
        /// Chooses the reading path by the .pdf extension alone, ignoring case; any other file,
        /// whatever its extension, is read as text. The report created here is returned only for
        /// the early failures; on success the report comes from AnalyzeXmlContent.
        /// </summary>
        public static AnalysisReport AnalyzeFile(string path)
        {
            AnalysisReport report = new AnalysisReport();
            // Null, blank and missing paths all end here, with IsWellFormed false and Format
            // Unknown.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                report.Findings.Add("Datei existiert nicht.");
                return report;
            }

            // PDF: vorab die eingebettete XML-Datei aus dem Rohtext herauslösen.
            string xmlChunk;
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                xmlChunk = TryExtractEmbeddedXml(path);
                // An empty result covers every extraction failure, including read errors swallowed
                // in TryExtractEmbeddedXml, so no exception escapes for PDFs.
                if (string.IsNullOrWhiteSpace(xmlChunk))
                {
                    report.Findings.Add("PDF: Eingebettete eRechnungs-XML konnte nicht direkt ausgelesen werden. Für eine vollständige Prüfung bitte einen externen Validator verwenden.");
                    return report;
                }
            }
            else
            {
                // File.ReadAllText detects the encoding from a byte order mark and otherwise
                // assumes UTF-8; its I/O exceptions are not caught here.
                xmlChunk = File.ReadAllText(path);
            }

            return AnalyzeXmlContent(xmlChunk);
        }

        /// <summary>
        /// Can also be called directly with XML text. Each early exit leaves a single finding, and
        /// only a recognised format reaches CollectFindings, so an empty Findings list means the
        /// document parsed and every checked value was present.
        /// </summary>
        public static AnalysisReport AnalyzeXmlContent(string xmlContent)
        {
            AnalysisReport report = new AnalysisReport();
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                report.Findings.Add("XML-Inhalt ist leer.");
                return report;
            }

            XDocument document;
            // IsWellFormed is set only after Parse succeeds; any parse exception becomes a finding
            // carrying its message, and Format stays Unknown.
            try { document = XDocument.Parse(xmlContent); report.IsWellFormed = true; }
            catch (Exception ex) { report.Findings.Add("XML ist nicht wohlgeformt: " + ex.Message); return report; }

            XElement root = document.Root;
            if (root == null) { report.Findings.Add("Kein Root-Element gefunden."); return report; }

            // Format and label are set before the switch, so even an unrecognised root is reported
            // with the Unknown label.
            report.Format = DetectFormat(root);
            report.FormatLabel = FormatLabelFor(report.Format);

            switch (report.Format)
            {
                case InvoiceFormat.UblInvoice:
                    ReadUbl(root, report);
                    break;
                case InvoiceFormat.CiiCrossIndustryInvoice:
                    ReadCii(root, report);
                    break;
                default:
                    // Returning here skips CollectFindings, so an unknown root yields this one
                    // finding instead of a list of missing fields.
                    report.Findings.Add("Root-Element \"" + root.Name.LocalName + "\" wird nicht erkannt — weder UBL <Invoice> noch CII <CrossIndustryInvoice>. Möglicherweise kein gültiges XRechnung/ZUGFeRD-Dokument.");
                    return report;
            }

            CollectFindings(report);
            return report;
        }

        /// <summary>
        /// The namespace check is a case-insensitive substring test, so any namespace containing
        /// ubl or uncefact is accepted. If that fails, the local name alone decides, and a root
        /// named Invoice in another namespace still counts as UBL. ReadUbl then looks only in the
        /// fixed namespaces below, finds nothing, and the missing values show up as findings.
        /// </summary>
        private static InvoiceFormat DetectFormat(XElement root)
        {
            string localName = root.Name.LocalName;
            string ns = root.Name.NamespaceName ?? string.Empty;
            if (localName == "Invoice" && ns.IndexOf("ubl", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return InvoiceFormat.UblInvoice;
            }
            if (localName == "CrossIndustryInvoice" && ns.IndexOf("uncefact", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return InvoiceFormat.CiiCrossIndustryInvoice;
            }
            // Rückfall: nur der Elementname, ohne Namespace-Prüfung.
            if (localName == "Invoice") { return InvoiceFormat.UblInvoice; }
            if (localName == "CrossIndustryInvoice") { return InvoiceFormat.CiiCrossIndustryInvoice; }
            return InvoiceFormat.Unknown;
        }

        /// <summary>
        /// The default branch returns the same text as AnalysisReport's initial FormatLabel, so
        /// Unknown reads the same either way.
        /// </summary>
        private static string FormatLabelFor(InvoiceFormat fmt)
        {
            switch (fmt)
            {
                case InvoiceFormat.UblInvoice: return "UBL 2.1 (XRechnung)";
                case InvoiceFormat.CiiCrossIndustryInvoice: return "CII / UN/CEFACT CrossIndustryInvoice (XRechnung 3.0 / ZUGFeRD)";
                default: return "Unbekannt";
            }
        }

        // ---------- UBL namespaces ----------
        private static readonly XNamespace UblCac      = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        /// <summary>
        /// Element lookups below use these exact namespace URIs; elements with the same local name
        /// in any other namespace are not found.
        /// </summary>
        private static readonly XNamespace UblCbc      = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        // ---------- CII namespaces ----------
        private static readonly XNamespace CiiRsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        /// <summary>
        /// rsm holds the root's document-level children, ram everything nested below them, and udt
        /// the date string wrapper.
        /// </summary>
        private static readonly XNamespace CiiRam = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private static readonly XNamespace CiiUdt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        /// <summary>
        /// Every lookup uses Element, which returns only the first direct child with that name, and
        /// ?. turns a missing step anywhere into null instead of throwing. Value is the element's
        /// concatenated text. Only the first TaxTotal is read, while LineCount counts every
        /// InvoiceLine directly under the root.
        /// </summary>
        private static void ReadUbl(XElement root, AnalysisReport r)
        {
            r.CustomizationId   = root.Element(UblCbc + "CustomizationID")?.Value;
            r.ProfileId         = root.Element(UblCbc + "ProfileID")?.Value;
            r.InvoiceNumber     = root.Element(UblCbc + "ID")?.Value;
            r.InvoiceTypeCode   = root.Element(UblCbc + "InvoiceTypeCode")?.Value;
            r.IssueDate         = root.Element(UblCbc + "IssueDate")?.Value;
            r.Currency          = root.Element(UblCbc + "DocumentCurrencyCode")?.Value;
            r.BuyerReference    = root.Element(UblCbc + "BuyerReference")?.Value;

            XElement supplier = root.Element(UblCac + "AccountingSupplierParty")?.Element(UblCac + "Party");
            r.SupplierEndpoint  = supplier?.Element(UblCbc + "EndpointID")?.Value;
            r.SupplierName      = supplier?.Element(UblCac + "PartyName")?.Element(UblCbc + "Name")?.Value;
            r.SupplierRegistration = supplier?.Element(UblCac + "PartyLegalEntity")?.Element(UblCbc + "RegistrationName")?.Value;

            XElement customer = root.Element(UblCac + "AccountingCustomerParty")?.Element(UblCac + "Party");
            r.CustomerEndpoint   = customer?.Element(UblCbc + "EndpointID")?.Value;
            r.CustomerName       = customer?.Element(UblCac + "PartyName")?.Element(UblCbc + "Name")?.Value;
            r.CustomerRegistration = customer?.Element(UblCac + "PartyLegalEntity")?.Element(UblCbc + "RegistrationName")?.Value;

            // Only presence is recorded. CollectFindings does not check HasPaymentMeans, nor
            // Currency, ProfileId, InvoiceTypeCode or the party names.
            r.HasPaymentMeans    = root.Element(UblCac + "PaymentMeans") != null;
            r.LineCount          = root.Elements(UblCac + "InvoiceLine").Count();
            XElement taxTotal = root.Element(UblCac + "TaxTotal");
            r.TaxAmount          = taxTotal?.Element(UblCbc + "TaxAmount")?.Value;
            XElement monetary    = root.Element(UblCac + "LegalMonetaryTotal");
            r.PayableAmount      = monetary?.Element(UblCbc + "PayableAmount")?.Value;
        }

        /// <summary>
        /// Maps the CII tree onto the same report fields as ReadUbl, so CollectFindings treats both
        /// formats alike. Header data sits under ExchangedDocument, parties under the trade
        /// agreement, and amounts under the trade settlement of SupplyChainTradeTransaction.
        /// </summary>
        private static void ReadCii(XElement root, AnalysisReport r)
        {
            XElement context = root.Element(CiiRsm + "ExchangedDocumentContext");
            r.CustomizationId = context?.Element(CiiRam + "GuidelineSpecifiedDocumentContextParameter")?.Element(CiiRam + "ID")?.Value;
            r.ProfileId       = context?.Element(CiiRam + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(CiiRam + "ID")?.Value;

            XElement exchangedDoc = root.Element(CiiRsm + "ExchangedDocument");
            r.InvoiceNumber   = exchangedDoc?.Element(CiiRam + "ID")?.Value;
            r.InvoiceTypeCode = exchangedDoc?.Element(CiiRam + "TypeCode")?.Value;
            // CII dates are plain digit strings; they are normalised so that IssueDate has the
            // same hyphenated form as a UBL date.
            r.IssueDate       = NormalizeCiiDate(exchangedDoc?.Element(CiiRam + "IssueDateTime")?.Element(CiiUdt + "DateTimeString")?.Value);

            XElement transaction = root.Element(CiiRsm + "SupplyChainTradeTransaction");
            XElement agreement = transaction?.Element(CiiRam + "ApplicableHeaderTradeAgreement");
            r.BuyerReference    = agreement?.Element(CiiRam + "BuyerReference")?.Value;

            XElement seller = agreement?.Element(CiiRam + "SellerTradeParty");
            r.SupplierName         = seller?.Element(CiiRam + "Name")?.Value;
            // The party endpoint is the URIID inside URIUniversalCommunication, filling the field
            // that ReadUbl takes from EndpointID.
            r.SupplierEndpoint     = seller?.Element(CiiRam + "URIUniversalCommunication")?.Element(CiiRam + "URIID")?.Value;
            // Falls back to the party Name when no TradingBusinessName is given, so for CII the
            // registration finding appears only when both are missing or blank.
            r.SupplierRegistration = FirstNonEmpty(
                seller?.Element(CiiRam + "SpecifiedLegalOrganization")?.Element(CiiRam + "TradingBusinessName")?.Value,
                seller?.Element(CiiRam + "Name")?.Value);

            XElement buyer = agreement?.Element(CiiRam + "BuyerTradeParty");
            r.CustomerName         = buyer?.Element(CiiRam + "Name")?.Value;
            r.CustomerEndpoint     = buyer?.Element(CiiRam + "URIUniversalCommunication")?.Element(CiiRam + "URIID")?.Value;
            r.CustomerRegistration = FirstNonEmpty(
                buyer?.Element(CiiRam + "SpecifiedLegalOrganization")?.Element(CiiRam + "TradingBusinessName")?.Value,
                buyer?.Element(CiiRam + "Name")?.Value);

            XElement settlement = transaction?.Element(CiiRam + "ApplicableHeaderTradeSettlement");
            r.Currency      = settlement?.Element(CiiRam + "InvoiceCurrencyCode")?.Value;
            r.HasPaymentMeans = settlement?.Element(CiiRam + "SpecifiedTradeSettlementPaymentMeans") != null;
            // Only the first ApplicableTradeTax is consulted, so TaxAmount holds that entry's
            // CalculatedAmount.
            r.TaxAmount     = settlement?.Element(CiiRam + "ApplicableTradeTax")?.Element(CiiRam + "CalculatedAmount")?.Value;
            r.PayableAmount = settlement?.Element(CiiRam + "SpecifiedTradeSettlementHeaderMonetarySummation")?.Element(CiiRam + "DuePayableAmount")?.Value;
            // Line items are counted as direct children of the transaction; without a transaction
            // the count is 0, and CollectFindings reports missing lines.
            r.LineCount     = transaction != null ? transaction.Elements(CiiRam + "IncludedSupplyChainTradeLineItem").Count() : 0;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, in argument order, or
        /// null when none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) { return value; }
            }
            return null;
        }

        /// <summary>
        /// After trimming, a value of exactly eight digits in yyyyMMdd form that is a valid date
        /// becomes yyyy-MM-dd. Blank input is returned as is, and anything else, such as a value
        /// with separators or an impossible day, is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string NormalizeCiiDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return raw; }
            string trimmed = raw.Trim();
            if (DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            {
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return trimmed;
        }

        /// <summary>
        /// Adds one message for each required value that is null, empty or whitespace. Values are
        /// checked for presence only, not for format or consistency, and each message names the
        /// business term (BT or BG) it belongs to.
        /// </summary>
        private static void CollectFindings(AnalysisReport r)
        {
            if (string.IsNullOrWhiteSpace(r.CustomizationId))
            {
                r.Findings.Add("CustomizationID (BT-24) fehlt.");
            }
            else if (!r.CustomizationId.Contains("xrechnung", StringComparison.OrdinalIgnoreCase))
            {
                r.Findings.Add("CustomizationID enthält nicht \"xrechnung\" — bitte prüfen.");
            }
            if (string.IsNullOrWhiteSpace(r.InvoiceNumber)) { r.Findings.Add("Rechnungsnummer (BT-1) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.IssueDate)) { r.Findings.Add("Rechnungsdatum (BT-2) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.BuyerReference)) { r.Findings.Add("BuyerReference (BT-10) fehlt — Pflicht für XRechnung."); }
            if (string.IsNullOrWhiteSpace(r.SupplierEndpoint)) { r.Findings.Add("Lieferant: EndpointID (BT-34) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.SupplierRegistration)) { r.Findings.Add("Lieferant: RegistrationName (BT-27) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.CustomerEndpoint)) { r.Findings.Add("Kunde: EndpointID (BT-49) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.CustomerRegistration)) { r.Findings.Add("Kunde: RegistrationName (BT-44) fehlt."); }
            // LineCount is 0 both when no line elements exist and when the reader found no parent
            // element to count in.
            if (r.LineCount == 0) { r.Findings.Add("Keine Rechnungspositionen (BG-25) enthalten."); }
            if (string.IsNullOrWhiteSpace(r.TaxAmount)) { r.Findings.Add("Steuerbetrag (BT-110) fehlt."); }
            if (string.IsNullOrWhiteSpace(r.PayableAmount)) { r.Findings.Add("Zahlbetrag (BT-115) fehlt."); }
        }

        // ---------- PDF-Binär: eingebettetes Rechnungs-XML herauslösen ----------

        /// <summary>
        /// Sucht im PDF-Bytestrom nach dem Wurzel-Element von UBL
        /// (&lt;Invoice&gt;…&lt;/Invoice&gt;) bzw. CII (&lt;rsm:CrossIndustryInvoice&gt;…).
        /// Der Bytestrom liegt meist komprimiert vor, daher ist das Ergebnis nur
        /// "vom Rohtext her plausibel" — für eine verlässliche Prüfung weiterhin
        /// einen externen Validator nutzen.
        /// </summary>
        public static string TryExtractEmbeddedXml(string pdfPath)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(pdfPath);
                // Decoding the whole file as UTF-8 turns binary streams into replacement
                // characters but keeps any uncompressed XML readable. All indices below are
                // positions in this decoded string, not byte offsets.
                string rawText = System.Text.Encoding.UTF8.GetString(bytes);
                // The start markers are tried in order: UBL first, then prefixed CII, then
                // unprefixed CII. The first marker found anywhere in the text wins, even if
                // another one occurs earlier.
                int idx = rawText.IndexOf("<Invoice", StringComparison.Ordinal);
                if (idx < 0) { idx = rawText.IndexOf("<rsm:CrossIndustryInvoice", StringComparison.Ordinal); }
                if (idx < 0) { idx = rawText.IndexOf("<CrossIndustryInvoice", StringComparison.Ordinal); }
                if (idx < 0) { return string.Empty; }

                // Abschlusstag suchen (UBL: </Invoice>, CII: </rsm:CrossIndustryInvoice> / </CrossIndustryInvoice>).
                int endUbl = rawText.IndexOf("</Invoice>", idx, StringComparison.Ordinal);
                int endCiiRsm = rawText.IndexOf("</rsm:CrossIndustryInvoice>", idx, StringComparison.Ordinal);
                int endCii = rawText.IndexOf("</CrossIndustryInvoice>", idx, StringComparison.Ordinal);

                (int end, int tagLength) = FirstNonNegative(
                    (endUbl, "</Invoice>".Length),
                    (endCiiRsm, "</rsm:CrossIndustryInvoice>".Length),
                    (endCii, "</CrossIndustryInvoice>".Length));
                // All three closing tags are searched from the start position, and
                // FirstNonNegative picks the earliest one found. Example: with no </Invoice> and
                // </rsm:CrossIndustryInvoice> at index 500, it returns (500, 27), so stop becomes
                // 527, just past the closing tag.
                if (end < 0) { return string.Empty; }

                int stop = end + tagLength;

                // Eine vorausgehende XML-Deklaration (<?xml …?>) wird mit einbezogen, aber nur,
                // wenn zwischen ihr und dem Wurzel-Element nichts als Leerraum steht.
                int declStart = rawText.LastIndexOf("<?xml", idx, StringComparison.Ordinal);
                int declEnd = declStart < 0 ? -1 : rawText.IndexOf("?>", declStart, StringComparison.Ordinal);
                // With no declaration before the root, or when the nearest ?> lies beyond the
                // root, the chunk also starts at the root itself.
                if (declEnd < 0 || declEnd > idx || !string.IsNullOrWhiteSpace(rawText[(declEnd + 2)..idx])) { declStart = idx; }
                // The end point is exclusive: the length runs from the chosen start up to stop, so
                // the closing tag is included.
                return rawText.Substring(declStart, stop - declStart);
            }
            catch
            {
                // Any exception, such as an unreadable file, ends in an empty string, which
                // AnalyzeFile reports as a failed extraction.
                return string.Empty;
            }
        }

        /// <summary>
        /// Picks the candidate with the smallest non-negative index, and the strict less-than keeps
        /// the earlier argument on a tie. With no such candidate it returns (-1, 0), which the
        /// caller treats as no closing tag found.
        /// </summary>
        private static (int index, int tagLength) FirstNonNegative(params (int index, int tagLength)[] candidates)
        {
            int bestIdx = -1;
            int bestLen = 0;
            foreach ((int idx, int len) in candidates)
            {
                if (idx >= 0 && (bestIdx < 0 || idx < bestIdx))
                {
                    bestIdx = idx;
                    bestLen = len;
                }
            }
            return (bestIdx, bestLen);
        }

        // ---------- Datenmodell ----------

        public sealed class AnalysisReport
        {
            /// <summary>
            /// Stays false when the input was empty, missing or not parseable.
            /// </summary>
            public bool IsWellFormed { get; set; }
            public InvoiceFormat Format { get; set; } = InvoiceFormat.Unknown;
            public string FormatLabel { get; set; } = "Unbekannt";
            public string CustomizationId { get; set; }
            public string ProfileId { get; set; }
            public string InvoiceNumber { get; set; }
            public string InvoiceTypeCode { get; set; }
            /// <summary>
            /// For CII this holds the yyyy-MM-dd form whenever the raw value matched yyyyMMdd.
            /// </summary>
            public string IssueDate { get; set; }
            public string Currency { get; set; }
            public string BuyerReference { get; set; }
            public string SupplierName { get; set; }
            public string SupplierEndpoint { get; set; }
            public string SupplierRegistration { get; set; }
            public string CustomerName { get; set; }
            public string CustomerEndpoint { get; set; }
            public string CustomerRegistration { get; set; }
            public int LineCount { get; set; }
            public bool HasPaymentMeans { get; set; }
            /// <summary>
            /// Both amounts are kept as the raw element text and are not parsed as numbers.
            /// </summary>
            public string TaxAmount { get; set; }
            public string PayableAmount { get; set; }
            /// <summary>Liste kurzer Hinweise — leer, wenn alle gängigen Pflichtfelder vorhanden sind.</summary>
            public List<string> Findings { get; } = new List<string>();
        }
    }
}
