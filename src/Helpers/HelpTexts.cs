/*
 * Stores the German user-guide texts as string constants, one per input field or topic, in three
 * groups: mode and navigation, export and validation, and general explanations. Every constant
 * begins with a heading line followed by a blank line, and its paragraphs and bullet items are
 * separated by newline characters, so whatever shows them has to keep line breaks. Being const,
 * the values are fixed at compile time and contain no formatting placeholders.
 */
namespace tab2bill.Helpers
{
    /// <summary>
    /// Zentrale Sammlung aller Hilfetexte für das Anwenderhandbuch.
    /// </summary>
    public static class HelpTexts
    {
        // ── Modus & Navigation ────────────────────────────────────────────────

        public const string WorkflowMode =
            "Modus-Auswahl\n\n" +
            "• Vorlage mappen: Zeigen Sie der App einmalig, wo in Ihrer Rechnung welche Felder stehen. " +
            "Das Ergebnis wird als Vorlage gespeichert.\n\n" +
            "• eRechnung erstellen: Wählen Sie eine vorhandene Vorlage und laden Sie eine neue Rechnung – " +
            "die App liest die Felder automatisch aus und erstellt die eRechnung.";

        /// <summary>
        /// Tells a user who has no template yet to switch to the template mapping mode, the first
        /// of the two modes described in WorkflowMode.
        /// </summary>
        public const string TemplateSelector =
            "Vorlage auswählen\n\n" +
            "Jede Vorlage beschreibt, wie eine bestimmte Art von Rechnung aufgebaut ist. " +
            "Wählen Sie hier die Vorlage, die zu der Rechnung passt, die Sie gerade verarbeiten möchten.\n\n" +
            "Haben Sie noch keine Vorlage? Wechseln Sie in den Modus \"Vorlage mappen\" und erstellen Sie eine neue Vorlage.";

        /// <summary>
        /// Unlike the customer texts, this one says the supplier data come from master data rather
        /// than from the document, and names the menu path for editing them.
        /// </summary>
        public const string SupplierName =
            "Lieferant (Rechnungsaussteller)\n\n" +
            "Das ist Ihr eigenes Unternehmen – der Absender der Rechnung. " +
            "Diese Daten werden aus den Stammdaten übernommen.\n\n" +
            "Zum Bearbeiten: Stammdaten → Lieferant.";

        /// <summary>
        /// Says the customer data are read from the Word document, in contrast to SupplierName,
        /// which points to master data.
        /// </summary>
        public const string CustomerName =
            "Kunde (Rechnungsempfänger)\n\n" +
            "Das ist das Unternehmen oder die Person, an die Sie die Rechnung stellen. " +
            "Diese Daten werden automatisch aus dem Word-Dokument gelesen.";

        /// <summary>
        /// Calls the invoice number unique and mandatory for every e-invoice; the quoted number is
        /// only an illustration.
        /// </summary>
        public const string InvoiceNumber =
            "Rechnungsnummer\n\n" +
            "Die eindeutige Nummer dieser Rechnung – z. B. \"RE-2024-0042\".\n\n" +
            "Die Rechnungsnummer ist ein Pflichtfeld und muss in jeder eRechnung vorhanden sein.";

        /// <summary>
        /// Names the expected date format TT.MM.JJJJ, the German form of day, month and four-digit
        /// year.
        /// </summary>
        public const string InvoiceDate =
            "Rechnungsdatum\n\n" +
            "Das Datum, an dem die Rechnung ausgestellt wurde – im Format TT.MM.JJJJ.\n\n" +
            "Pflichtfeld für die eRechnung.";

        /// <summary>
        /// Mentions that a period with a start and an end may replace the single date, matching the
        /// separate period start and end keys in InvoiceFieldKey.
        /// </summary>
        public const string PerformanceDate =
            "Leistungsdatum\n\n" +
            "Das Datum, an dem die Leistung erbracht oder die Ware geliefert wurde.\n\n" +
            "Kann auch als Zeitraum angegeben werden (Leistungszeitraum von/bis).";

        /// <summary>
        /// Says the due information may be free text or a concrete date and is carried into the
        /// e-invoice as text.
        /// </summary>
        public const string DueText =
            "Zahlungsziel / Fälligkeit\n\n" +
            "Wann die Rechnung bezahlt werden muss – z. B. \"Zahlbar innerhalb 14 Tagen\" " +
            "oder ein konkretes Datum.\n\n" +
            "Wird als Text in die eRechnung eingetragen.";

        /// <summary>
        /// The worked example follows from a 19 percent rate: 1,000 times 0.19 gives 190, and 1,000
        /// plus 190 gives 1,190 gross, written with German thousands separators.
        /// </summary>
        public const string NetAmount =
            "Nettobetrag\n\n" +
            "Der Rechnungsbetrag ohne Mehrwertsteuer.\n\n" +
            "Beispiel: Bei 1.000 € netto + 19 % MwSt. (190 €) = 1.190 € brutto.";

        /// <summary>
        /// Points out that the rate has to accompany the tax amount, since the amount alone does
        /// not show which rate applies.
        /// </summary>
        public const string VatAmount =
            "Umsatzsteuer (MwSt.)\n\n" +
            "Der Mehrwertsteuer-Betrag in Euro.\n\n" +
            "In der eRechnung muss der Steuersatz (z. B. 19 %) zusammen mit dem Steuerbetrag angegeben werden.";

        /// <summary>
        /// Ends with the formula gross equals net plus VAT, so with the NetAmount example the total
        /// is 1,190.
        /// </summary>
        public const string TotalAmount =
            "Gesamtbetrag (Brutto)\n\n" +
            "Der vollständige Rechnungsbetrag inklusive aller Steuern.\n\n" +
            "= Nettobetrag + Umsatzsteuer";

        /// <summary>
        /// Prepayments are subtracted from the gross total; for example 1,190 gross with 500
        /// already paid leaves 690 as the remaining amount.
        /// </summary>
        public const string PrepaidAmount =
            "Abschlagszahlung\n\n" +
            "Bereits geleistete Vorauszahlungen, die vom Gesamtbetrag abgezogen werden.\n\n" +
            "Der verbleibende Betrag (Restforderung) wird automatisch berechnet.";

        /// <summary>
        /// Describes the short service description that appears as free text in the e-invoice.
        /// </summary>
        public const string Description =
            "Leistungsbeschreibung\n\n" +
            "Eine kurze Beschreibung der in Rechnung gestellten Leistung oder Ware.\n\n" +
            "Erscheint in der eRechnung als Freitext.";

        /// <summary>
        /// Makes the field mandatory only for public authorities, where it holds the Leitweg-ID,
        /// and lets it stay empty for companies and private persons.
        /// </summary>
        public const string BuyerReference =
            "Leitweg-ID / Buyer Reference\n\n" +
            "Eine Kennung, die der Rechnungsempfänger intern zur Zuordnung verwendet – oft eine Bestellnummer, Kostenstelle oder Vertragsnummer.\n\n" +
            "Bei Rechnungen an Behörden ist dieses Feld Pflicht (Leitweg-ID).\n\n" +
            "Bei privaten Unternehmen und Privatpersonen kann das Feld leer bleiben.";

        /// <summary>
        /// Gives the registered-name rule for each kind of customer and notes the value may equal
        /// the customer name, so users need not invent a different one.
        /// </summary>
        public const string CustomerRegistrationName =
            "Eingetragener Firmenname (BT-44)\n\n" +
            "Der vollständige offizielle Firmenname Ihres Kunden, wie er offiziell eingetragen ist:\n\n" +
            "  • Bei Kapitalgesellschaften: Eintrag im Handelsregister, z. B. \"Müller IT GmbH\" oder \"Schmidt & Partner KG\"\n" +
            "  • Bei Einzelunternehmern und Freiberuflern: Vor- und Nachname, ggf. mit Zusatz, z. B. \"Anna Müller, Steuerberatung\"\n" +
            "  • Bei Privatpersonen: Vor- und Nachname\n\n" +
            "Pflichtfeld für XRechnung 3.0. Darf identisch zum Kundennamen oben sein.";

        /// <summary>
        /// Lists three kinds of address by recipient type, an email address, the authority's
        /// Leitweg-ID or a Peppol address, which overlaps with the Leitweg-ID case in
        /// BuyerReference.
        /// </summary>
        public const string CustomerElectronicAddress =
            "Elektronische Adresse / E-Mail (BT-49)\n\n" +
            "Die Adresse, unter der Ihr Kunde eRechnungen elektronisch empfangen will. " +
            "Pflichtfeld für eine gültige eRechnung.\n\n" +
            "Was tragen Sie hier ein?\n\n" +
            "1) Für die meisten Privat- und Geschäftskunden:\n" +
            "   Die E-Mail-Adresse, an die der Kunde die Rechnung haben möchte.\n\n" +
            "2) Für öffentliche Auftraggeber (Behörden, B2G):\n" +
            "   Die \"Leitweg-ID\" der Behörde – eine offizielle Kennung, die der Kunde Ihnen vorab mitteilt " +
            "(Format z. B. \"991-12345-67\").\n\n" +
            "3) Bei Peppol-Anbindung:\n" +
            "   Eine Peppol-Adresse (selten bei kleinen Empfängern).\n\n" +
            "Wenn Sie unsicher sind: Fragen Sie den Kunden, an welche Adresse er die elektronische Rechnung haben möchte.";

        /// <summary>
        /// Ties the buyer VAT ID to intra-EU supplies and reverse charge, and calls it optional for
        /// purely domestic invoices.
        /// </summary>
        public const string CustomerVatId =
            "USt-IdNr. des Kunden (BT-48)\n\n" +
            "Die Umsatzsteuer-Identifikationsnummer des Rechnungsempfängers, z. B. \"DE123456789\" für deutsche Unternehmen.\n\n" +
            "Wann wichtig?\n\n" +
            "  • Bei innergemeinschaftlichen Lieferungen in andere EU-Länder (steuerfrei)\n" +
            "  • Bei Reverse-Charge-Verfahren (Steuerschuld geht auf den Empfänger über)\n\n" +
            "Bei rein deutschen B2B- oder Privatkunden-Rechnungen ist das Feld optional und kann leer bleiben.";

        /// <summary>
        /// States that a first partial invoice leaves this empty and that entered references are
        /// stored per customer and prefilled next time.
        /// </summary>
        public const string PrecedingInvoices =
            "Abschlags-/Vorrechnungsreferenzen\n\n" +
            "Wenn Sie eine Schlussrechnung stellen und zuvor bereits Abschlagsrechnungen bezahlt wurden, " +
            "tragen Sie hier die Rechnungsnummern und Beträge der Abschlagsrechnungen ein.\n\n" +
            "Diese Angaben sind optional. Bei der ersten Abschlagsrechnung gibt es noch keine Vorrechnungen – " +
            "das Feld bleibt dann leer.\n\n" +
            "Die eingetragenen Referenzen werden pro Kunde gespeichert und beim nächsten Mal vorausgefüllt.";

        /// <summary>
        /// Lists the three master-data areas that the supplier, bank account and payment terms
        /// texts each describe in detail.
        /// </summary>
        public const string MasterData =
            "Stammdaten\n\n" +
            "Informationen, die auf jeder Rechnung gleich sind:\n" +
            "• Lieferant (Ihr Unternehmen)\n" +
            "• Bankverbindungen\n" +
            "• Zahlungsbedingungen\n\n" +
            "Stammdaten müssen nur einmal eingetragen werden und werden dann automatisch in alle eRechnungen eingefügt.";

        /// <summary>
        /// Requires both IBAN and BIC and allows several accounts, with the account chosen per
        /// template.
        /// </summary>
        public const string BankAccount =
            "Bankverbindung\n\n" +
            "Die Kontoverbindung, auf die der Rechnungsempfänger zahlen soll.\n\n" +
            "Pflichtangabe in der eRechnung: IBAN und BIC müssen hinterlegt sein.\n" +
            "Sie können mehrere Konten anlegen und pro Vorlage festlegen, welches verwendet wird.";

        /// <summary>
        /// Gives three sample terms, from immediate payment to a 2 percent cash discount within 10
        /// days with 30 days net otherwise.
        /// </summary>
        public const string PaymentTerms =
            "Zahlungsbedingungen\n\n" +
            "Definiert, wann und zu welchen Konditionen die Rechnung bezahlt werden soll.\n\n" +
            "Beispiele:\n" +
            "• Sofort fällig\n" +
            "• 14 Tage netto\n" +
            "• 2 % Skonto bei Zahlung innerhalb 10 Tagen, sonst 30 Tage netto";

        /// <summary>
        /// Describes a label the user picks freely, with no format rule.
        /// </summary>
        public const string TemplateName =
            "Vorlagenname\n\n" +
            "Ein frei wählbarer Name für diese Vorlage – z. B. \"Standardrechnung Kunde XY\" oder \"Abschlagsrechnung\".\n\n" +
            "Wählen Sie einen Namen, den Sie später leicht wiedererkennen.";

        /// <summary>
        /// Describes the two-pane mapping step: pick a field on the left, mark its area in the
        /// preview on the right, and the mapping is reused for later invoices with that template.
        /// </summary>
        public const string TemplateMapping =
            "Feldmapping (Vorlage erstellen)\n\n" +
            "Klicken Sie links auf ein Feld (z. B. \"Rechnungsnummer\"), und markieren Sie rechts im PDF-Vorschaubild " +
            "den Bereich, wo dieser Wert in Ihrer Rechnung steht.\n\n" +
            "Die App merkt sich diese Zuordnung und verwendet sie bei allen zukünftigen Rechnungen mit dieser Vorlage automatisch.";

        /// <summary>
        /// Its five bullets cover the TableColumnRole values Description, Quantity, UnitPrice,
        /// LineTotal and TaxRate.
        /// </summary>
        public const string TableMapping =
            "Tabellenspalten zuordnen\n\n" +
            "Falls Ihre Rechnung eine Positionstabelle enthält (z. B. Artikel, Menge, Preis), können Sie hier festlegen, " +
            "welche Spalte welche Bedeutung hat.\n\n" +
            "• Beschreibung: Text zur Position\n" +
            "• Menge: Anzahl der Einheiten\n" +
            "• Einzelpreis: Preis pro Einheit (netto)\n" +
            "• Gesamt: Zeilensumme (netto)\n" +
            "• Steuer: MwSt-Satz für diese Position";

        // ── Export & Prüfung ─────────────────────────────────────────────────

        public const string ExportFormat =
            "Exportformat\n\n" +
            "ZUGFeRD-PDF (empfohlen):\n" +
            "Das Original-PDF wird um eine eingebettete XML-Rechnung ergänzt. " +
            "Der Empfänger erhält eine Datei, die sowohl lesbar als auch maschinenlesbar ist.\n\n" +
            "Nur XML (XRechnung):\n" +
            "Nur die XML-Datei. Geeignet für Behördenportale oder wenn der Empfänger ausdrücklich eine XML-Datei verlangt.";

        /// <summary>
        /// Offers two ways to check an invoice: inside the app through an online validator, or by
        /// the user on external validation sites named in the text.
        /// </summary>
        public const string Validation =
            "eRechnung prüfen\n\n" +
            "Prüft, ob die erstellte eRechnung den offiziellen Standards entspricht.\n\n" +
            "Zwei Wege:\n" +
            "• In der App: Prüfung über den Online-Validator (mustangproject.eu)\n" +
            "• Extern: Sie können die Datei auch selbst auf offiziellen Seiten prüfen lassen:\n" +
            "  – Mustang-Validator: mustangproject.eu\n" +
            "  – Bundesministerium: e-rechnung-validator.de";

        // ── Allgemeine Erklärungen ────────────────────────────────────────────

        public const string ZugferdExplained =
            "Was ist ZUGFeRD?\n\n" +
            "ZUGFeRD (und der internationale Standard Factur-X) ist ein Dateiformat, das ein normales PDF mit einer eingebetteten maschinenlesbaren XML-Rechnung kombiniert.\n\n" +
            "So kann der Empfänger die Rechnung sowohl auf dem Bildschirm lesen, als auch automatisch in sein Buchhaltungssystem einlesen lassen.\n\n" +
            "In Deutschland entspricht ZUGFeRD den Anforderungen der Pflicht zur eRechnung (EN 16931).";

        /// <summary>
        /// Contrasts XRechnung, pure XML meant for public-sector recipients, with ZUGFeRD, which
        /// private partners can also read as a normal PDF.
        /// </summary>
        public const string XRechnungExplained =
            "Was ist XRechnung?\n\n" +
            "XRechnung ist ein rein maschinenlesbares XML-Format ohne visuellen Inhalt. " +
            "Es ist der deutsche Standard für Rechnungen an Behörden und öffentliche Auftraggeber.\n\n" +
            "Für private Geschäftspartner wird meist ZUGFeRD bevorzugt, da dieses Format auch als normales PDF gelesen werden kann.";
    }
}
