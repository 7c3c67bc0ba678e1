using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using tab2bill.Models;

namespace tab2bill.Services;

/// <summary>
/// Builds the "detected fields only" invoice of a Word document: header fields found by their
/// German labels, the document tax rate and one suggested mapping per merged table. It holds only
/// what the document shows, never master data.
/// </summary>
public static class InvoiceParser
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
    private const string VatLabel = @"\b(?:MwSt|USt|Umsatzsteuer)\b";
    private static readonly Regex VatLabelRegex = new(VatLabel, Options);

    /// <summary>
    /// Tried in this order against the candidate texts (paragraphs, then table rows, then cells);
    /// group "v" is the text handed to the mapping engine's normalisers, and the first text giving a
    /// value wins. Text and date values end at the next cell, so "Rechnungsdatum | 05.03.2024"
    /// works as a row. The invoice date comes before the performance date, so "Leistungsdatum
    /// entspricht Rechnungsdatum" can copy it; amounts take the last amount of the whole text, and
    /// net and total come before VAT, so "Gesamtbetrag inkl. MwSt" counts as the total.
    /// </summary>
    private static readonly (InvoiceFieldKey Key, Regex Pattern)[] FieldPatterns =
    {
        (InvoiceFieldKey.InvoiceNumber, new(@"Rechnungs?[\s-]*(?:nummer|nr\b\.?)[\s:|]*(?<v>[^\s|]*\d[^\s|]*)", Options)),
        (InvoiceFieldKey.InvoiceDate, new(@"(?:Rechnungsdatum|\bDatum\b)[\s:|]*(?<v>[^|]+)", Options)),
        (InvoiceFieldKey.PerformanceDate, new(@"(?<v>Leistungsdatum[\s:|]*[^|]*)", Options)),
        (InvoiceFieldKey.PerformancePeriodStart, new(@"Leistungszeitraum[\s:|]*(?<v>[^|]+)", Options)),
        (InvoiceFieldKey.PerformancePeriodEnd, new(@"Leistungszeitraum[\s:|]*(?<v>[^|]+)", Options)),
        (InvoiceFieldKey.DueText, new(@"Zahlungsziel[\s:|]*(?<v>[^|]+)|(?<v>\bzahlbar\b[^|]*)", Options)),
        (InvoiceFieldKey.Description, new(@"\bBetreff\b[\s:|]*(?<v>[^|]+)", Options)),
        (InvoiceFieldKey.NetAmount, new(@"(?<v>.*\bNetto.*)", Options)),
        (InvoiceFieldKey.TotalAmount, new(@"(?<v>.*\b(?:Gesamt|Brutto|Rechnungs(?:end)?betrag).*)", Options)),
        (InvoiceFieldKey.VatAmount, new($@"(?<v>.*{VatLabel}.*)", Options)),
        (InvoiceFieldKey.PrepaidAmount, new(@"(?<v>.*\b(?:Anzahlung|Abschlag).*)", Options))
    };

    public static InvoiceModel Parse(WordReadResult readResult)
    {
        var texts = DocumentCandidateBuilder.BuildCandidates(readResult).Select(x => x.RawValue).ToList();
        var invoice = new InvoiceModel();
        // A text that gave one amount is not used for another, e.g. "Gesamt netto | 100,00".
        var usedAmountTexts = new HashSet<string>();

        foreach (var (key, pattern) in FieldPatterns)
        {
            bool isAmount = key is InvoiceFieldKey.NetAmount or InvoiceFieldKey.VatAmount
                or InvoiceFieldKey.TotalAmount or InvoiceFieldKey.PrepaidAmount;

            foreach (var text in texts)
            {
                var match = pattern.Match(text);
                if (!match.Success || (isAmount && usedAmountTexts.Contains(text)))
                    continue;

                if (TryStore(ref invoice, key, match.Groups["v"].Value, isAmount ? ExtractionMode.LastAmount : ExtractionMode.FullText))
                {
                    if (isAmount)
                        usedAmountTexts.Add(text);
                    break;
                }
            }
        }

        // A paragraph followed by a street line and a postal-code line starts an address block.
        // With two or more blocks the first is the supplier's letterhead and the second the
        // customer's address; a single block is the customer's.
        var blocks = readResult.Blocks;
        var names = Enumerable.Range(0, Math.Max(0, blocks.Count - 2))
            .Where(i => blocks.Skip(i).Take(3).All(x => x.BlockType == WordDocumentBlockType.Paragraph) &&
                        InvoiceMappingEngine.TrySplitStreet(blocks[i + 1].Text) != null &&
                        InvoiceMappingEngine.TrySplitPostalCodeCity(blocks[i + 2].Text) != null)
            .Select(i => blocks[i].Text)
            .ToList();

        if (names.Count > 1)
            TryStore(ref invoice, InvoiceFieldKey.SupplierName, names[0], ExtractionMode.FullText);
        if (names.Count > 0)
            TryStore(ref invoice, InvoiceFieldKey.CustomerName, names[Math.Min(1, names.Count - 1)], ExtractionMode.FullText);

        // The first percentage in a text naming the VAT, e.g. "zzgl. 19 % MwSt." gives "19%".
        invoice.DocumentTaxRate = texts
            .Where(x => VatLabelRegex.IsMatch(x))
            .Select(InvoiceLineExtractor.NormalizePercentString)
            .FirstOrDefault(x => x != null);

        invoice.TableMappings = readResult.Tables.Select(TableMappingSuggester.Create).ToList();
        return invoice;
    }

    /// <summary>
    /// Normalises the text as the mapping engine does and, when a value remains, stores it through
    /// the engine as a fixed value, which also sets the field's Detected flag.
    /// </summary>
    private static bool TryStore(ref InvoiceModel invoice, InvoiceFieldKey key, string text, ExtractionMode mode)
    {
        var value = InvoiceMappingEngine.NormalizeFieldValueForPreview(
            invoice, key, InvoiceMappingEngine.ExtractValueForPreviewFromText(text, mode));
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var session = new InvoiceMappingSession();
        session.SetMapping(new InvoiceFieldMapping { FieldKey = key, FixedValue = value });
        invoice = InvoiceMappingEngine.ApplyMappings(invoice, new List<DocumentFieldCandidate>(), session);
        return true;
    }
}
