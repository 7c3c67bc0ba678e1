/*
 * Proposes a column mapping for an extracted table. Create reads each column's header text and its
 * first non-blank body value. SuggestRole then tests the lower-cased header against keyword lists
 * in a fixed order, and falls back to value patterns only when the header is blank. The first
 * matching rule decides the role, and anything unmatched becomes Ignore.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using tab2bill.Models;

namespace tab2bill.Services;

public static class TableMappingSuggester
{
    /// <summary>
    /// Every column gets one entry, even unmatched ones. The mapping starts with the document tax
    /// rate in use and without a default quantity of one.
    /// </summary>
    public static InvoiceTableMapping Create(WordTableData table)
    {
        var mapping = new InvoiceTableMapping
        {
            TableIndex = table.TableIndex,
            TableTitle = BuildTitle(table),
            DefaultQuantityIsOne = false,
            UseDocumentTaxRate = true
        };

        int maxColumns = table.ColumnCount;

        for (int col = 0; col < maxColumns; col++)
        {
            string headerText = GetHeaderText(table, col);
            string sampleValue = GetSampleValue(table, col);

            mapping.Columns.Add(new InvoiceTableColumnMapping
            {
                ColumnIndex = col,
                HeaderText = headerText,
                SampleValue = sampleValue,
                Role = SuggestRole(headerText, sampleValue, col, maxColumns)
            });
        }

        return mapping;
    }

    private static string BuildTitle(WordTableData table)
    {
        // Indexes are shown one-based: a table with TableIndex 0 merged from sources 2 and 3 is
        // titled 'Logische Tabelle 1 (aus 3, 4)'.
        if (table.SourceTableIndexes.Count > 1)
            return $"Logische Tabelle {table.TableIndex + 1} (aus {string.Join(", ", table.SourceTableIndexes.Select(x => x + 1))})";

        return $"Tabelle {table.TableIndex + 1}";
    }

    /// <summary>
    /// The header row is found by its RowIndex, not its position in Rows, and the cell by
    /// ColumnIndex; a missing row or cell gives an empty string.
    /// </summary>
    private static string GetHeaderText(WordTableData table, int col)
    {
        if (table.HeaderRowIndex == null)
            return string.Empty;

        var row = table.Rows.FirstOrDefault(r => r.RowIndex == table.HeaderRowIndex.Value);
        return row?.Cells.FirstOrDefault(c => c.ColumnIndex == col)?.Text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Scans the rows after the header row, or all rows if there is none, in list order. It returns
    /// the first non-blank cell of the column, so sparse columns still get a sample.
    /// </summary>
    private static string GetSampleValue(WordTableData table, int col)
    {
        int start = table.HeaderRowIndex.HasValue ? table.HeaderRowIndex.Value + 1 : 0;

        foreach (var row in table.Rows.Where(r => r.RowIndex >= start))
        {
            var value = row.Cells.FirstOrDefault(c => c.ColumnIndex == col)?.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return string.Empty;
    }

    private static TableColumnRole SuggestRole(string header, string sample, int colIndex, int maxColumns)
    {
        string h = Normalize(header);
        string s = Normalize(sample);

        // Description is tested first, so a header such as 'Leistungsbetrag' becomes Description
        // even though it also contains 'betrag'.
        if (LooksLikeDescriptionHeader(h))
            return TableColumnRole.Description;

        if (LooksLikeQuantityHeader(h))
            return TableColumnRole.Quantity;

        if (LooksLikeUnitPriceHeader(h))
            return TableColumnRole.UnitPrice;

        // Line total is tested before tax, so 'USt-Betrag' becomes LineTotal rather than TaxRate.
        if (LooksLikeLineTotalHeader(h))
            return TableColumnRole.LineTotal;

        if (LooksLikeTaxHeader(h))
            return TableColumnRole.TaxRate;

        if (LooksLikeAdditionalInfoHeader(h))
            return TableColumnRole.AdditionalInfo;

        // Value patterns apply only to columns with a blank header. An unheaded first column whose
        // sample is 'Beratung', or which has no sample at all, becomes Description. An unheaded
        // last column with '1.234,50' becomes LineTotal, and '19 %' in any other such column
        // becomes TaxRate.
        if (string.IsNullOrWhiteSpace(h))
        {
            if (colIndex == 0 && !LooksNumeric(s))
                return TableColumnRole.Description;

            if (colIndex == maxColumns - 1 && LooksAmount(s))
                return TableColumnRole.LineTotal;

            if (LooksPercent(s))
                return TableColumnRole.TaxRate;
        }

        return TableColumnRole.Ignore;
    }

    private static string Normalize(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();

    private static bool LooksLikeDescriptionHeader(string header)
        => ContainsAny(header,
            "beschreibung",
            "bezeichnung",
            "leistung",
            "leistungsbeschreibung",
            "text",
            "artikel",
            "gegenstand",
            "position");

    /// <summary>
    /// A header with "preis" is never a quantity, so "Stückpreis" or "Stundenpreis" reach the
    /// unit-price check.
    /// </summary>
    private static bool LooksLikeQuantityHeader(string header)
        => ContainsAny(header,
            "menge",
            "anzahl",
            "stunden",
            "tage",
            "stk",
            "stück",
            "std")
           && !header.Contains("preis");

    /// <summary>
    /// Short entries like 'ep' and 'einzel' match as substrings anywhere in the header. A plain
    /// 'preis' counts only when the header is not also a line-total header, so 'Gesamtpreis' falls
    /// through to LineTotal.
    /// </summary>
    private static bool LooksLikeUnitPriceHeader(string header)
        => ContainsAny(header,
            "einzelpreis",
            "stückpreis",
            "preis je",
            "ep",
            "einzel")
           || (header.Contains("preis") && !LooksLikeLineTotalHeader(header));

    private static bool LooksLikeLineTotalHeader(string header)
    {
        // Headers such as 'Wertanteil' are excluded here first, so they reach the additional-info
        // check instead.
        if (ContainsAny(header, "wertanteil", "gegenstandswert", "streitwert", "gegenstands-wert"))
            return false;

        return ContainsAny(header,
                   "gesamtbetrag",
                   "gesamtpreis",
                   "gesamt",
                   "summe",
                   "endbetrag",
                   "rechnungsbetrag",
                   "betrag")
               || Regex.IsMatch(header, @"\bbetrag\b");
    }

    private static bool LooksLikeTaxHeader(string header)
        => ContainsAny(header,
            "steuer",
            "mwst",
            "ust",
            "umsatzsteuer",
            "steuersatz");

    private static bool LooksLikeAdditionalInfoHeader(string header)
        => ContainsAny(header,
            "§",
            "stbvv",
            "info",
            "zusatz",
            "hinweis",
            "wertanteil",
            "gegenstandswert",
            "aktenzeichen",
            "referenz");

    /// <summary>
    /// Case-insensitive substring test; the first matching keyword ends the search.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
        => values.Any(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only for strings made entirely of digits, whitespace, dots, commas, percent, euro and
    /// minus signs. An empty string is not numeric.
    /// </summary>
    private static bool LooksNumeric(string value)
        => Regex.IsMatch(value, @"^[\d\s\.,%€\-]+$");

    /// <summary>
    /// Matches values such as '19 %' or '7,5%' anywhere in the text.
    /// </summary>
    private static bool LooksPercent(string value)
        => Regex.IsMatch(value, @"\d+(?:,\d+)?\s*%");

    /// <summary>
    /// Needs a comma with two decimals, optionally preceded by dot- or space-grouped thousands, and
    /// is unanchored: '1.234,50 €' matches, '1234' does not.
    /// </summary>
    private static bool LooksAmount(string value)
        => Regex.IsMatch(value, @"\d+(?:[.\s]\d{3})*(?:,\d{2})");
}
