/*
 * Turns invoice export data and saved field mappings into the rows (MappingFieldListItem) that the
 * mapping field list displays, and handles the help, settings, about and table-mapping buttons of
 * the main window. Read-only rows come from party, address, bank and reference data. Mapped field
 * rows combine the mapping stored in _mappingSession with the matching entry in
 * _currentCandidates, so the candidate list must still hold the ids the session refers to for
 * source text to appear. Help buttons choose a German text by mode or by the clicked button's Tag,
 * and show it in a modal popup built in code.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tab2bill.Models;
using tab2bill.Services;
using tab2bill.Windows;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Candidates detected in the current document; BuildFieldItem finds the mapped candidate
        /// here by Id, so an id the session keeps but this list lacks gives no candidate text.
        /// </summary>
        private List<DocumentFieldCandidate> _currentCandidates = new();
        /// <summary>
        /// Stored field mappings keyed by InvoiceFieldKey; the same session instance lives as long
        /// as the window, and BuildFieldItem only reads it.
        /// </summary>
        private readonly InvoiceMappingSession _mappingSession = new();

        /// <summary>
        /// Builds one numbered line per bank account, numbered from 1, with the lines joined by
        /// Environment.NewLine.
        /// </summary>
        private string BuildBankAccountsSummary(IEnumerable<InvoiceBankAccountExportModel>? bankAccounts)
        {
            // Both a null and an empty sequence give an empty string, so callers can test the
            // result with IsNullOrWhiteSpace.
            if (bankAccounts is null) return string.Empty;
            var list = bankAccounts.ToList();
            if (list.Count == 0) return string.Empty;
            return string.Join(Environment.NewLine,
                list.Select((x, i) =>
                {
                    // Only non-blank values are added, each trimmed and given its German label, so
                    // a line never holds an empty "Bank: " part.
                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(x.AccountName)) parts.Add(x.AccountName.Trim());
                    if (!string.IsNullOrWhiteSpace(x.AccountHolder)) parts.Add("Inhaber: " + x.AccountHolder.Trim());
                    if (!string.IsNullOrWhiteSpace(x.BankName)) parts.Add("Bank: " + x.BankName.Trim());
                    if (!string.IsNullOrWhiteSpace(x.IBAN)) parts.Add("IBAN: " + x.IBAN.Trim());
                    if (!string.IsNullOrWhiteSpace(x.BIC)) parts.Add("BIC: " + x.BIC.Trim());
                    if (x.IsDefault) parts.Add("Standard");
                    // Example: AccountName "A" with BankName "B" and IsDefault set, at index 0,
                    // gives "1. A | Bank: B | Standard". An account with no values and IsDefault
                    // unset still gives a line, "1. ".
                    return $"{i + 1}. {string.Join(" | ", parts)}";
                }));
        }

        /// <summary>
        /// Joins the non-blank address parts into one " | "-separated line, with street and house
        /// number kept together, and postal code and city kept together.
        /// </summary>
        private string BuildAddressSummary(string? name, string? street, string? houseNumber, string? postalCode, string? city, string? country)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(name)) parts.Add(name.Trim());
            // Blank parts become null and are then filtered out, so a house number without a
            // street still forms a line on its own, with no leading space.
            var streetLine = string.Join(" ", new[] { string.IsNullOrWhiteSpace(street) ? null : street.Trim(), string.IsNullOrWhiteSpace(houseNumber) ? null : houseNumber.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(streetLine)) parts.Add(streetLine);
            // Example: postal code "12345" and city "Ort" give "12345 Ort". If both are blank, the
            // string is empty and the next check drops it.
            var cityLine = string.Join(" ", new[] { string.IsNullOrWhiteSpace(postalCode) ? null : postalCode.Trim(), string.IsNullOrWhiteSpace(city) ? null : city.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(cityLine)) parts.Add(cityLine);
            if (!string.IsNullOrWhiteSpace(country)) parts.Add(country.Trim());
            // Example: name "A", street "Hauptstr.", house number "5", postal code "12345", city
            // "Ort" and country null give "A | Hauptstr. 5 | 12345 Ort". With every input blank,
            // the result is an empty string.
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Builds read-only rows for one party, each labelled with titlePrefix plus a German field
        /// name, such as "Kunde - PLZ".
        /// </summary>
        private List<MappingFieldListItem> BuildStructuredPartyItems(
            string titlePrefix,
            string? name,
            string? street,
            string? houseNumber,
            string? postalCode,
            string? city,
            string? country,
            string? vatId,
            string? taxNumber,
            string? email)
        {
            // The six address rows are always created, even for empty values, so the list keeps a
            // fixed layout for every party.
            var items = new List<MappingFieldListItem>
            {
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Name", name),
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Straße", street),
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Hausnummer", houseNumber),
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - PLZ", postalCode),
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Ort", city),
                BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Land", country)
            };
            // VAT ID, tax number and e-mail rows appear only when a value is present, so the
            // number of rows ranges from six to nine.
            if (!string.IsNullOrWhiteSpace(vatId))
                items.Add(BuildInvoiceReadOnlyFieldItem(titlePrefix + " - USt-IdNr.", vatId));
            if (!string.IsNullOrWhiteSpace(taxNumber))
                items.Add(BuildInvoiceReadOnlyFieldItem(titlePrefix + " - Steuernummer", taxNumber));
            if (!string.IsNullOrWhiteSpace(email))
                items.Add(BuildInvoiceReadOnlyFieldItem(titlePrefix + " - E-Mail", email));
            return items;
        }

        /// <summary>
        /// Builds the rows for the buyer reference and the preceding or prepaid invoice references.
        /// </summary>
        private List<MappingFieldListItem> BuildReferenceItems(InvoiceExportModel exportModel)
        {
            var items = new List<MappingFieldListItem>
            {
                BuildInvoiceReadOnlyFieldItem("BuyerReference / Leitweg-ID", exportModel.BuyerReference)
            };

            // A null reference list is treated like an empty one.
            var prepaid = exportModel.PrecedingInvoices ?? new List<PrecedingInvoiceReference>();
            // With no references, a single placeholder row with a null value is shown instead, and
            // the method returns early.
            if (prepaid.Count == 0)
            {
                items.Add(BuildInvoiceReadOnlyFieldItem("Abschlags-/Vorrechnungsreferenzen", null));
                return items;
            }

            // Each reference gets its own row, numbered from 1 in list order.
            for (var i = 0; i < prepaid.Count; i++)
            {
                var x = prepaid[i];
                // Blank parts become null and are filtered out. Example: number "R1" and amount
                // "100,00" with no date or note give "Nr: R1 | Betrag: 100,00". A reference with
                // every part blank gives an empty value.
                var value = string.Join(" | ", new[]
                {
                    string.IsNullOrWhiteSpace(x.InvoiceNumber) ? null : "Nr: " + x.InvoiceNumber,
                    string.IsNullOrWhiteSpace(x.InvoiceDate) ? null : "Datum: " + x.InvoiceDate,
                    string.IsNullOrWhiteSpace(x.Amount) ? null : "Betrag: " + x.Amount,
                    string.IsNullOrWhiteSpace(x.Note) ? null : "Hinweis: " + x.Note
                }.Where(v => !string.IsNullOrWhiteSpace(v)));
                items.Add(BuildInvoiceReadOnlyFieldItem($"Abschlags-/Vorrechnungsreferenz {i + 1}", value));
            }

            return items;
        }

        /// <summary>
        /// Builds a row for a technical field that has only a default value and no mapping. It has
        /// no FieldKey or requirement, and the status depends solely on whether value is blank.
        /// </summary>
        private MappingFieldListItem BuildTechnicalFieldItem(string label, string value)
        {
            var hasValue = !string.IsNullOrWhiteSpace(value);
            // There is one brush pair for a present value and another for a missing value. The
            // same pair is reused below for the status badge, so row and badge always match.
            var rowBg = hasValue
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 243, 245))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 236, 236));
            var rowBorder = hasValue
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 221, 227))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 152, 152));

            // The placeholder texts for a missing value replace the preview, and the prepaid
            // reference button is hidden on every technical row.
            return new MappingFieldListItem
            {
                DisplayName = label,
                PreviewValue = hasValue ? value : "Kein Wert vorhanden",
                StatusLabel = hasValue ? "Standardwert" : "fehlt",
                RowBackground = rowBg,
                RowBorderBrush = rowBorder,
                StatusBrush = rowBg,
                StatusBorderBrush = rowBorder,
                PrepaidReferenceButtonVisibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// Builds the full row for one mappable field. It merges the displayed value with the
        /// stored mapping, the matching candidate, the requirement kind and the alternative-field
        /// check, so the list can show the value, its source, the extracted value, the XML value
        /// and a status colour.
        /// </summary>
        private MappingFieldListItem BuildFieldItem(InvoiceModel invoice, InvoiceExportModel exportModel, InvoiceFieldKey fieldKey, string displayName, string value, bool detected, bool countryPicker = false)
        {
            // A null mapping means the field has no fixed assignment yet, and the candidate lookup
            // is skipped.
            var mapping = _mappingSession.GetMapping(fieldKey);
            // Matching is by Id. If no candidate carries the mapping's CandidateId, candidate
            // stays null and the display falls back to SelectedPdfText or an empty source.
            var candidate = mapping == null
                ? null
                : _currentCandidates.FirstOrDefault(x => x.Id == mapping.CandidateId);

            // These flags and fromTemplate below go into GetStatusLabel and the four Create*Brush
            // methods in the same order, so label and colours are always derived from the same
            // state.
            var isMapped       = mapping != null;
            var requirementKind = GetFieldRequirementKind(fieldKey);
            var satisfiedByAlt  = IsFieldSatisfiedByAlternative(exportModel, fieldKey);
            // A value counts as coming from the template only when it is present but was neither
            // detected nor mapped, so it came from some other source, such as a default or an
            // alternative field. An empty value never sets this flag.
            var fromTemplate = !detected && !isMapped && !string.IsNullOrWhiteSpace(value);

            // A blank value is replaced by the placeholder "Noch nicht zugeordnet" before
            // normalising, so Value, FullValue and the preview never show an empty cell.
            var normalizedValue   = NormalizeMultilineText(string.IsNullOrWhiteSpace(value) ? "Noch nicht zugeordnet" : value);
            var previewValue      = BuildFieldPreview(normalizedValue, fieldKey);
            // For an unmapped field, candidate is also null, so this returns an empty string and
            // the row shows "Keine feste Zuordnung gespeichert" as its source.
            var preferredSource   = GetPreferredSourceTextForDisplay(fieldKey, mapping, candidate);
            var normalizedSource  = NormalizeMultilineText(
                string.IsNullOrWhiteSpace(preferredSource) ? "Keine feste Zuordnung gespeichert" : preferredSource);
            // The extraction preview runs only on non-empty source text. Without a mapping it uses
            // ExtractionMode.FullText; with a mapping it uses that mapping's mode.
            var normalizedExtract = string.IsNullOrWhiteSpace(preferredSource)
                ? string.Empty
                : NormalizeMultilineText(InvoiceMappingEngine.ExtractValueForPreviewFromText(
                    preferredSource,
                    mapping?.ExtractionMode ?? ExtractionMode.FullText));
            // The XML column uses the raw value rather than the "Noch nicht zugeordnet"
            // placeholder, so a blank value shows "Noch kein XML-Wert" instead.
            var normalizedXml = string.IsNullOrWhiteSpace(value) ? "Noch kein XML-Wert" : NormalizeMultilineText(value);
            // The adjustment description is only computed for mapped fields. A null value is
            // passed on as an empty string.
            var adjustmentText = mapping == null
                ? "Noch keine feste Zuordnung vorhanden."
                : InvoiceMappingEngine.DescribeFieldAdjustment(
                    invoice, fieldKey, preferredSource, value ?? string.Empty);

            // FullValue and Value both hold the normalised value; the shortened form goes only
            // into PreviewValue, through BuildFieldPreview.
            return new MappingFieldListItem
            {
                FieldKey                = fieldKey,
                DisplayName             = displayName,
                Value                   = normalizedValue,
                FullValue               = normalizedValue,
                PreviewValue            = previewValue,
                RequirementLabel        = GetRequirementLabel(requirementKind),
                StatusLabel             = GetStatusLabel(requirementKind, isMapped, detected, satisfiedByAlt, fromTemplate),
                IsDetected              = detected,
                IsOptional              = requirementKind == FieldRequirementKind.Optional,
                IsConditional           = requirementKind == FieldRequirementKind.Conditional,
                IsSatisfiedByAlternative = satisfiedByAlt,
                CandidateId             = mapping?.CandidateId ?? string.Empty,
                SourceValue             = normalizedSource,
                ExtractedValue          = string.IsNullOrWhiteSpace(normalizedExtract) ? "Kein extrahierter Zwischenwert" : normalizedExtract,
                XmlValue                = normalizedXml,
                AdjustmentLabel         = adjustmentText,
                RowBackground     = CreateRowBackground(requirementKind, isMapped, detected, satisfiedByAlt, fromTemplate),
                RowBorderBrush    = CreateRowBorderBrush(requirementKind, isMapped, detected, satisfiedByAlt, fromTemplate),
                StatusBrush       = CreateStatusBrush(requirementKind, isMapped, detected, satisfiedByAlt, fromTemplate),
                StatusBorderBrush = CreateStatusBorderBrush(requirementKind, isMapped, detected, satisfiedByAlt, fromTemplate),
                PrepaidReferenceButtonVisibility = fieldKey == InvoiceFieldKey.PrepaidAmount ? Visibility.Visible : Visibility.Collapsed,
                CountryPickerVisibility = countryPicker ? Visibility.Visible : Visibility.Collapsed
            };
        }

        /// <summary>
        /// Chooses the source text shown for a field: the PDF text the user selected, for the
        /// fields listed in ShouldPreferSelectedPdfTextForDisplay, or otherwise the raw value of
        /// the mapped candidate.
        /// </summary>
        private string GetPreferredSourceTextForDisplay(
            InvoiceFieldKey fieldKey,
            InvoiceFieldMapping? mapping,
            DocumentFieldCandidate? candidate)
        {
            // Without a mapping, the selected PDF text does not exist, so only the candidate's raw
            // value can apply. BuildFieldItem passes a null candidate in that case, which gives an
            // empty string.
            if (mapping == null)
                return candidate?.RawValue ?? string.Empty;
            // For these fields a non-blank selection wins even when a candidate exists. A blank
            // selection falls back to the candidate text below.
            if (ShouldPreferSelectedPdfTextForDisplay(fieldKey) && !string.IsNullOrWhiteSpace(mapping.SelectedPdfText))
                return mapping.SelectedPdfText;
            return candidate?.RawValue ?? string.Empty;
        }

        /// <summary>
        /// Lists the fields whose display prefers the selected PDF text: the performance date, both
        /// ends of the performance period, and the description.
        /// </summary>
        private bool ShouldPreferSelectedPdfTextForDisplay(InvoiceFieldKey fieldKey)
        {
            return fieldKey == InvoiceFieldKey.PerformanceDate
                || fieldKey == InvoiceFieldKey.PerformancePeriodStart
                || fieldKey == InvoiceFieldKey.PerformancePeriodEnd
                || fieldKey == InvoiceFieldKey.Description;
        }

        // --- Hilfe- und Einstellungs-Buttons ---

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Both texts begin with the same mode description. Template mode then explains how to
            // choose a template, and the other mode explains how to map fields on the PDF preview.
            var msg = IsUseTemplateMode()
                ? "Modus-Auswahl\n\n• Vorlage mappen: Zeigen Sie der App einmalig, wo in Ihrer Rechnung welche Felder stehen. Das Ergebnis wird als Vorlage gespeichert.\n\n• eRechnung erstellen: Wählen Sie eine vorhandene Vorlage und laden Sie eine neue Rechnung – die App liest die Felder automatisch aus und erstellt die eRechnung.\n\n───\n\nVorlage auswählen\n\nJede Vorlage beschreibt, wie eine bestimmte Art von Rechnung aufgebaut ist. Wählen Sie hier die Vorlage, die zu der Rechnung passt, die Sie gerade verarbeiten möchten.\n\nHaben Sie noch keine Vorlage? Wechseln Sie in den Modus \"Vorlage mappen\" und erstellen Sie eine neue Vorlage."
                : "Modus-Auswahl\n\n• Vorlage mappen: Zeigen Sie der App einmalig, wo in Ihrer Rechnung welche Felder stehen. Das Ergebnis wird als Vorlage gespeichert.\n\n• eRechnung erstellen: Wählen Sie eine vorhandene Vorlage und laden Sie eine neue Rechnung – die App liest die Felder automatisch aus und erstellt die eRechnung.\n\n───\n\nFeldmapping (Vorlage erstellen)\n\nKlicken Sie links auf ein Feld (z. B. \"Rechnungsnummer\"), und markieren Sie rechts im PDF-Vorschaubild den Bereich, wo dieser Wert in Ihrer Rechnung steht.\n\nDie App merkt sich diese Zuordnung und verwendet sie bei allen zukünftigen Rechnungen mit dieser Vorlage automatisch.";
            ShowHelpPopup("Hilfe – Übersicht", msg);
        }

        private void BtnSectionHelp_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button, or a Button without a Tag, gives "", which lands in
            // the default case. Tags are matched as exact, case-sensitive strings.
            var tag = (sender as Button)?.Tag?.ToString() ?? "";
            string title;
            string text;

            // Each case sets both title and text, which the compiler requires before ShowHelpPopup
            // can use them; an unknown tag shows the general mode help.
            switch (tag)
            {
                case "InvoiceBase":
                    title = "Hilfe – Rechnungsbasis";
                    text = "Rechnungsnummer\n\nDie eindeutige Nummer dieser Rechnung – z. B. \"RE-2024-0042\".\n\nDie Rechnungsnummer ist ein Pflichtfeld und muss in jeder eRechnung vorhanden sein.\n\n───\n\nRechnungsdatum\n\nDas Datum, an dem die Rechnung ausgestellt wurde – im Format TT.MM.JJJJ.\n\nPflichtfeld für die eRechnung.\n\n───\n\nLeistungsdatum\n\nDas Datum, an dem die Leistung erbracht oder die Ware geliefert wurde.\n\nKann auch als Zeitraum angegeben werden (Leistungszeitraum von/bis).\n\n───\n\nZahlungsziel / Fälligkeit\n\nWann die Rechnung bezahlt werden muss – z. B. \"Zahlbar innerhalb 14 Tagen\" oder ein konkretes Datum.\n\nWird als Text in die eRechnung eingetragen.";
                    break;

                case "InvoiceParty":
                    title = "Hilfe – Beteiligte";
                    text = "Lieferant (Rechnungsaussteller)\n\nDas ist Ihr eigenes Unternehmen – der Absender der Rechnung. Diese Daten werden aus den Stammdaten übernommen.\n\nZum Bearbeiten: Stammdaten → Lieferant.\n\n───\n\nKunde (Rechnungsempfänger)\n\nDas ist das Unternehmen oder die Person, an die Sie die Rechnung stellen. Diese Daten werden automatisch aus dem Word-Dokument gelesen.\n\n───\n\nStammdaten\n\nInformationen, die auf jeder Rechnung gleich sind:\n• Lieferant (Ihr Unternehmen)\n• Bankverbindungen\n• Zahlungsbedingungen\n\nStammdaten müssen nur einmal eingetragen werden und werden dann automatisch in alle eRechnungen eingefügt.";
                    break;

                case "InvoiceAmounts":
                    title = "Hilfe – Beträge";
                    text = "Nettobetrag\n\nDer Rechnungsbetrag ohne Mehrwertsteuer.\n\nBeispiel: Bei 1.000 € netto + 19 % MwSt. (190 €) = 1.190 € brutto.\n\n───\n\nUmsatzsteuer (MwSt.)\n\nDer Mehrwertsteuer-Betrag in Euro.\n\nIn der eRechnung muss der Steuersatz (z. B. 19 %) zusammen mit dem Steuerbetrag angegeben werden.\n\n───\n\nGesamtbetrag (Brutto)\n\nDer vollständige Rechnungsbetrag inklusive aller Steuern.\n\n= Nettobetrag + Umsatzsteuer\n\n───\n\nAbschlagszahlung\n\nBereits geleistete Vorauszahlungen, die vom Gesamtbetrag abgezogen werden.\n\nDer verbleibende Betrag (Restforderung) wird automatisch berechnet.";
                    break;

                case "InvoiceContent":
                    title = "Hilfe – Inhalt";
                    text = "Leistungsbeschreibung\n\nEine kurze Beschreibung der in Rechnung gestellten Leistung oder Ware.\n\nErscheint in der eRechnung als Freitext.\n\n───\n\nTabellenspalten zuordnen\n\nFalls Ihre Rechnung eine Positionstabelle enthält (z. B. Artikel, Menge, Preis), können Sie hier festlegen, welche Spalte welche Bedeutung hat.\n\n• Beschreibung: Text zur Position\n• Menge: Anzahl der Einheiten\n• Einzelpreis: Preis pro Einheit (netto)\n• Gesamt: Zeilensumme (netto)\n• Steuer: MwSt-Satz für diese Position";
                    break;

                case "InvoiceTechnical":
                    title = "Hilfe – Technische Pflichtfelder";
                    text = "Leitweg-ID / Buyer Reference\n\nEine Kennung, die der Rechnungsempfänger intern zur Zuordnung verwendet – oft eine Bestellnummer, Kostenstelle oder Vertragsnummer.\n\nBei Rechnungen an Behörden ist dieses Feld Pflicht (Leitweg-ID).\n\nBei privaten Unternehmen und Privatpersonen kann das Feld leer bleiben.\n\n───\n\nWas ist XRechnung?\n\nXRechnung ist ein rein maschinenlesbares XML-Format ohne visuellen Inhalt. Es ist der deutsche Standard für Rechnungen an Behörden und öffentliche Auftraggeber.\n\nFür private Geschäftspartner wird meist ZUGFeRD bevorzugt, da dieses Format auch als normales PDF gelesen werden kann.\n\n───\n\nWas ist ZUGFeRD?\n\nZUGFeRD (und der internationale Standard Factur-X) ist ein Dateiformat, das ein normales PDF mit einer eingebetteten maschinenlesbaren XML-Rechnung kombiniert.\n\nSo kann der Empfänger die Rechnung sowohl auf dem Bildschirm lesen, als auch automatisch in sein Buchhaltungssystem einlesen lassen.\n\nIn Deutschland entspricht ZUGFeRD den Anforderungen der Pflicht zur eRechnung (EN 16931).";
                    break;

                default:
                    title = "Hilfe";
                    text = "Modus-Auswahl\n\n• Vorlage mappen: Zeigen Sie der App einmalig, wo in Ihrer Rechnung welche Felder stehen. Das Ergebnis wird als Vorlage gespeichert.\n\n• eRechnung erstellen: Wählen Sie eine vorhandene Vorlage und laden Sie eine neue Rechnung – die App liest die Felder automatisch aus und erstellt die eRechnung.";
                    break;
            }
            ShowHelpPopup(title, text);
        }

        private void BtnCustomerFieldHelp_Click(object sender, RoutedEventArgs e)
        {
            // Same Tag lookup as in BtnSectionHelp_Click. Here an unknown or missing tag shows the
            // master data help instead of the mode help.
            var tag = (sender as Button)?.Tag?.ToString() ?? "";
            string title;
            string text;

            // The three cases cover the customer's registered company name, electronic address and
            // VAT ID fields.
            switch (tag)
            {
                case "CustomerRegistrationName":
                    title = "Hilfe – Eingetragener Firmenname";
                    text = "Eingetragener Firmenname (BT-44)\n\n"
                         + "Der vollständige offizielle Firmenname Ihres Kunden, wie er offiziell eingetragen ist:\n\n"
                         + "  • Bei Kapitalgesellschaften: Eintrag im Handelsregister, z. B. \"Müller IT GmbH\" oder \"Schmidt & Partner KG\"\n"
                         + "  • Bei Einzelunternehmern und Freiberuflern: Vor- und Nachname, ggf. mit Zusatz, z. B. \"Anna Müller, Steuerberatung\"\n"
                         + "  • Bei Privatpersonen: Vor- und Nachname\n\n"
                         + "Pflichtfeld für XRechnung 3.0. Darf identisch zum Kundennamen oben sein.";
                    break;

                case "CustomerElectronicAddress":
                    title = "Hilfe – Elektronische Adresse";
                    text = "Elektronische Adresse / E-Mail (BT-49)\n\n"
                         + "Die Adresse, unter der Ihr Kunde eRechnungen elektronisch empfangen will. Pflichtfeld für eine gültige eRechnung.\n\n"
                         + "Was tragen Sie hier ein?\n\n"
                         + "1) Für die meisten Privat- und Geschäftskunden:\n"
                         + "   Die E-Mail-Adresse, an die der Kunde die Rechnung haben möchte.\n\n"
                         + "2) Für öffentliche Auftraggeber (Behörden, B2G):\n"
                         + "   Die \"Leitweg-ID\" der Behörde – eine offizielle Kennung, die der Kunde Ihnen vorab mitteilt (Format z. B. \"991-12345-67\").\n\n"
                         + "3) Bei Peppol-Anbindung:\n"
                         + "   Eine Peppol-Adresse (selten bei kleinen Empfängern).\n\n"
                         + "Wenn Sie unsicher sind: Fragen Sie den Kunden, an welche Adresse er die elektronische Rechnung haben möchte.";
                    break;

                case "CustomerVatId":
                    title = "Hilfe – USt-IdNr. des Kunden";
                    text = "USt-IdNr. des Kunden (BT-48)\n\n"
                         + "Die Umsatzsteuer-Identifikationsnummer des Rechnungsempfängers, z. B. \"DE123456789\" für deutsche Unternehmen.\n\n"
                         + "Wann wichtig?\n\n"
                         + "  • Bei innergemeinschaftlichen Lieferungen in andere EU-Länder (steuerfrei)\n"
                         + "  • Bei Reverse-Charge-Verfahren (Steuerschuld geht auf den Empfänger über)\n\n"
                         + "Bei rein deutschen B2B- oder Privatkunden-Rechnungen ist das Feld optional und kann leer bleiben.";
                    break;

                default:
                    title = "Hilfe";
                    text = "Stammdaten\n\nInformationen, die auf jeder Rechnung gleich sind:\n• Lieferant (Ihr Unternehmen)\n• Bankverbindungen\n• Zahlungsbedingungen\n\nStammdaten müssen nur einmal eingetragen werden und werden dann automatisch in alle eRechnungen eingefügt.";
                    break;
            }
            ShowHelpPopup(title, text);
        }

        /// <summary>
        /// Opens the settings dialog modally, with this window as owner.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AppSettingsDialog { Owner = this };
            var saved = dlg.ShowDialog();
            // ShowDialog returns a nullable bool. Templates are reloaded only on an explicit true,
            // so closing or cancelling the dialog keeps the current template list.
            if (saved == true)
                LoadAvailableTemplates();
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            // The About dialog is modal, and its result is ignored.
            var dlg = new AboutDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Builds and shows a modal help window entirely in code, with a coloured header row above
        /// a scrollable text area. It blocks until the user closes it.
        /// </summary>
        private void ShowHelpPopup(string title, string text)
        {
            // The size is fixed and cannot be changed. Owner must be set for CenterOwner to place
            // the popup over this window, and ShowInTaskbar false keeps it from getting a taskbar
            // button of its own.
            var popup = new Window
            {
                Title = title,
                Width = 440,
                Height = 360,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 248, 250))
            };

            // Row 0 has Auto height, so it takes only what the header needs. Row 1 is star-sized
            // and takes the rest of the fixed window height.
            var panel = new System.Windows.Controls.Grid { Margin = new Thickness(0) };
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(5, 52, 93)),
                Padding = new Thickness(16, 10, 16, 10),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = "❓  " + title,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White
                }
            };
            System.Windows.Controls.Grid.SetRow(header, 0);
            panel.Children.Add(header);

            // The scroll bar appears only when the wrapped text is taller than the space left
            // below the header, which longer help texts in this file can be.
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(20, 16, 20, 16)
            };
            // TextWrapping.Wrap keeps the text within the width, so only vertical scrolling is
            // needed. The \n sequences in the help strings become line breaks.
            scroll.Content = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(32, 48, 58))
            };
            System.Windows.Controls.Grid.SetRow(scroll, 1);
            panel.Children.Add(scroll);

            popup.Content = panel;
            // ShowDialog blocks the caller until the popup closes, so the popup does not outlive
            // the click handler that opened it.
            popup.ShowDialog();
        }

        /// <summary>
        /// Applies the table column assignments chosen in the UI to the current invoice.
        /// </summary>
        private void BtnApplyTableMappings_Click(object sender, RoutedEventArgs e)
        {
            // Both an invoice and a Word read result must be loaded. If either is missing the
            // click does nothing and shows no message.
            if (_currentInvoice == null || _currentWordReadResult == null) return;
            ApplyTableMappingsFromUi();
        }
    }
}
