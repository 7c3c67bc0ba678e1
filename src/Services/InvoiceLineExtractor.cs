/*
 * Reads invoice items out of Word table data and returns them as InvoiceLine objects. Extract
 * chooses which tables to read and with which column mapping, ExtractFromTable walks each table's
 * data rows, and BuildInvoiceLine turns one row into a line or rejects it. Each row is padded to
 * the table's column count, and empty rows or rows judged to be totals, tax or amount due are
 * skipped by keyword rules. Cell values are picked by column role and rewritten as text with a
 * comma decimal separator. Tax rate, unit code, quantity, unit price and line total can come from
 * document or mapping defaults or be computed, and each line keeps its table and row index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class InvoiceLineExtractor
    {
        /// <summary>
        /// Lower-case keywords that mark total, tax and amount-due rows; IsSummaryRow and
        /// HasDescriptionText both match text against them.
        /// </summary>
        private static readonly string[] SummaryKeywords =
        {
            "summe", "gesamt", "gesamtbetrag", "rechnungsbetrag", "rechnungsendbetrag", "nettobetrag",
            "netto", "brutto", "ust", "mwst", "umsatzsteuer", "zahlbetrag", "zahlbar",
            "zwischensumme", "offener betrag"
        };

        /// <summary>
        /// One table row holding exactly ColumnCount trimmed cell texts, where position i holds
        /// column i.
        /// </summary>
        private sealed class NormalizedRow
        {
            public int RowIndex { get; set; }
            public List<string> Cells { get; set; } = new();
        }

        /// <summary>
        /// Returns an empty list for null tables. Mappings are keyed by TableIndex, so two mappings
        /// for the same table make ToDictionary throw. A table without a mapping gets one from
        /// TableMappingSuggester.
        /// </summary>
        public static List<InvoiceLine> Extract(
            IEnumerable<WordTableData> tables,
            IEnumerable<InvoiceTableMapping> tableMappings = null,
            string documentTaxRate = null)
        {
            var result = new List<InvoiceLine>();

            if (tables == null)
                return result;

            Dictionary<int, InvoiceTableMapping> mappingDictionary =
                tableMappings?.ToDictionary(x => x.TableIndex, x => x)
                ?? new Dictionary<int, InvoiceTableMapping>();

            // This is worked out from the supplied mappings only. Once any of them is a position
            // table, every table, including one with a suggested mapping, must be a position table
            // to be read.
            bool hasExplicitPositionTable = mappingDictionary.Values.Any(x => x.IsPositionTable);

            foreach (WordTableData table in tables)
            {
                InvoiceTableMapping mapping = mappingDictionary.TryGetValue(table.TableIndex, out var m)
                    ? m
                    : TableMappingSuggester.Create(table);

                // Wenn explizit Positionstabellen markiert wurden,
                // dann ignorieren wir alle anderen Tabellen.
                if (hasExplicitPositionTable && !mapping.IsPositionTable)
                    continue;

                List<InvoiceLine> tableLines = ExtractFromTable(table, mapping, documentTaxRate);
                if (tableLines.Count > 0)
                    result.AddRange(tableLines);
            }

            return result;
        }

        private static List<InvoiceLine> ExtractFromTable(
            WordTableData table,
            InvoiceTableMapping mapping,
            string documentTaxRate)
        {
            var result = new List<InvoiceLine>();
            if (table.Rows == null || table.Rows.Count == 0)
                return result;

            // This is compared with each row's RowIndex, not its position in the list. With
            // HeaderRowIndex 0, rows with RowIndex 1 and up are read; with no header, every row is
            // read.
            int dataStartIndex = table.HeaderRowIndex.HasValue
                ? table.HeaderRowIndex.Value + 1
                : 0;

            foreach (WordTableRow row in table.Rows
                .Where(r => r.RowIndex >= dataStartIndex))
            {
                // Padding to ColumnCount makes each mapped column index a valid position, even
                // when a row has fewer cells.
                NormalizedRow normalizedRow = NormalizeRow(row, table.ColumnCount);

                if (IsEmptyRow(normalizedRow))
                    continue;

                if (IsSummaryRow(normalizedRow, mapping))
                    continue;

                InvoiceLine line = BuildInvoiceLine(
                    table.TableIndex,
                    row.RowIndex,
                    normalizedRow.Cells,
                    mapping,
                    documentTaxRate);

                if (line != null)
                    result.Add(line);
            }

            return result;
        }

        /// <summary>
        /// A cell whose ColumnIndex is at or beyond maxColumns is dropped, and a missing column
        /// becomes an empty string. If two cells share an index, the first one wins.
        /// </summary>
        private static NormalizedRow NormalizeRow(WordTableRow row, int maxColumns)
        {
            var cells = new List<string>();

            for (int i = 0; i < maxColumns; i++)
            {
                string text = row.Cells
                    .FirstOrDefault(c => c.ColumnIndex == i)?.Text?.Trim()
                    ?? string.Empty;

                cells.Add(text);
            }

            return new NormalizedRow
            {
                RowIndex = row.RowIndex,
                Cells = cells
            };
        }

        /// <summary>
        /// Returns null for a row with no description, or for one with no amount and no info even
        /// after defaults. LineTotal takes the rightmost filled column of its role and
        /// AdditionalInfo joins all of its columns; every other field takes the leftmost filled
        /// column.
        /// </summary>
        private static InvoiceLine BuildInvoiceLine(
            int tableIndex,
            int rowIndex,
            List<string> cells,
            InvoiceTableMapping mapping,
            string documentTaxRate)
        {
            string description = NormalizeText(GetFirstValueByRole(cells, mapping, TableColumnRole.Description));
            string quantity = NormalizeNumberString(GetFirstValueByRole(cells, mapping, TableColumnRole.Quantity));
            string unitPrice = NormalizeUnitPriceString(GetFirstValueByRole(cells, mapping, TableColumnRole.UnitPrice));
            string lineTotal = NormalizeAmountString(GetLastValueByRole(cells, mapping, TableColumnRole.LineTotal));
            string taxRate = NormalizePercentString(GetFirstValueByRole(cells, mapping, TableColumnRole.TaxRate));
            string additionalInfo = NormalizeText(GetJoinedValueByRole(cells, mapping, TableColumnRole.AdditionalInfo));
            string unitCode = ResolveUnitCodeFromCellOrDefault(
                GetFirstValueByRole(cells, mapping, TableColumnRole.UnitCode),
                mapping.DefaultUnitCode);

            // Steuersatz-Fallback
            if (string.IsNullOrWhiteSpace(taxRate))
            {
                // The document rate is used only when the mapping asks for it and the rate is not
                // blank. It must contain a percent sign to parse; if it does not, taxRate stays
                // null and the mapping default is not tried.
                if (mapping.UseDocumentTaxRate && !string.IsNullOrWhiteSpace(documentTaxRate))
                {
                    taxRate = NormalizePercentString(documentTaxRate);
                }
                else if (!string.IsNullOrWhiteSpace(mapping.DefaultTaxRate))
                {
                    taxRate = NormalizePercentString(mapping.DefaultTaxRate);
                }
            }

            if (string.IsNullOrWhiteSpace(description))
                return null;

            bool hasQuantity = !string.IsNullOrWhiteSpace(quantity);
            bool hasUnitPrice = !string.IsNullOrWhiteSpace(unitPrice);
            bool hasLineTotal = !string.IsNullOrWhiteSpace(lineTotal);
            bool hasAdditionalInfo = !string.IsNullOrWhiteSpace(additionalInfo);

            // This fills quantity "1" and price "0,00", so these rows always get past both
            // rejection checks below.
            if (mapping.DefaultQuantityIsOne)
            {
                if (!hasQuantity)
                {
                    quantity = "1";
                    hasQuantity = true;
                }

                if (!hasUnitPrice)
                {
                    unitPrice = "0,00";
                    hasUnitPrice = true;
                }
            }

            // A row with a quantity but no price, total or info passes this check. It is then
            // rejected by the later check, because no total can be computed for it.
            if (!hasQuantity && !hasUnitPrice && !hasLineTotal && !hasAdditionalInfo)
                return null;

            // The total is computed only when no total cell was found. Example: quantity 3 and
            // price 0.335 give 1.005, which is rounded away from zero to 1.01 and written "1,01".
            if (!hasLineTotal && hasQuantity && hasUnitPrice)
            {
                if (TryParseNumber(quantity, out decimal qty) && TryParseNumber(unitPrice, out decimal price))
                {
                    decimal total = Math.Round(qty * price, 2, MidpointRounding.AwayFromZero);
                    lineTotal = total.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                    hasLineTotal = true;
                }
            }

            // Zeilen ohne Betrag und ohne Zusatzinfo nicht als Rechnungsposition übernehmen.
            if (!hasLineTotal && !hasUnitPrice && !hasAdditionalInfo)
                return null;

            return new InvoiceLine
            {
                TableIndex = tableIndex,
                RowIndex = rowIndex,
                Description = description,
                Quantity = quantity,
                UnitPrice = unitPrice,
                LineTotal = lineTotal,
                TaxRate = taxRate,
                AdditionalInfo = additionalInfo,
                UnitCode = unitCode
            };
        }

        /// <summary>
        /// A unit cell wins only if UnitCodeHelper resolves it to non-blank text; otherwise the
        /// mapping default is used, and failing that null.
        /// </summary>
        private static string ResolveUnitCodeFromCellOrDefault(string cellValue, string defaultUnitCode)
        {
            // Zeile hat einen eigenen Einheiten-Code → höchste Priorität
            if (!string.IsNullOrWhiteSpace(cellValue))
            {
                string resolved = tab2bill.Helpers.UnitCodeHelper.Resolve(cellValue);
                if (!string.IsNullOrWhiteSpace(resolved))
                    return resolved;
            }

            // Ansonsten Standard aus dem Mapping
            if (!string.IsNullOrWhiteSpace(defaultUnitCode))
                return defaultUnitCode;

            return null;
        }

        private static string GetFirstValueByRole(
            List<string> cells,
            InvoiceTableMapping mapping,
            TableColumnRole role)
        {
            string result = mapping.Columns
                .Where(x => x.Role == role)
                .OrderBy(x => x.ColumnIndex)
                .Select(x => GetCell(cells, x.ColumnIndex))
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Same walk as GetFirstValueByRole, but returns the rightmost filled column of the role.
        /// </summary>
        private static string GetLastValueByRole(
            List<string> cells,
            InvoiceTableMapping mapping,
            TableColumnRole role)
        {
            string result = mapping.Columns
                .Where(x => x.Role == role)
                .OrderBy(x => x.ColumnIndex)
                .Select(x => GetCell(cells, x.ColumnIndex))
                .LastOrDefault(x => !string.IsNullOrWhiteSpace(x));

            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Returns all filled columns of the role, left to right, joined with " | ", or null if
        /// none are filled.
        /// </summary>
        private static string GetJoinedValueByRole(
            List<string> cells,
            InvoiceTableMapping mapping,
            TableColumnRole role)
        {
            var values = mapping.Columns
                .Where(x => x.Role == role)
                .OrderBy(x => x.ColumnIndex)
                .Select(x => GetCell(cells, x.ColumnIndex))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            if (values.Count == 0)
                return null;

            return string.Join(" | ", values);
        }

        private static bool IsEmptyRow(NormalizedRow row)
        {
            return row.Cells.All(string.IsNullOrWhiteSpace);
        }

        /// <summary>
        /// Also returns true for an all-blank row. The contains test needs a keyword at the start
        /// of a word anywhere in the row. The starts test needs only the first filled cell to begin
        /// with a keyword, with no word boundary after it.
        /// </summary>
        private static bool IsSummaryRow(NormalizedRow row, InvoiceTableMapping mapping)
        {
            string text = string.Join(" ", row.Cells).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(text))
                return true;

            string firstNonEmptyCell = row.Cells.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim().ToLowerInvariant() ?? string.Empty;

            // A keyword counts only at the start of a word, so "netto" matches "Nettobetrag", but
            // "ust" does not match inside "Industriereinigung".
            bool containsSummaryKeyword = SummaryKeywords.Any(k =>
                Regex.IsMatch(text, @"\b" + Regex.Escape(k)));

            bool startsWithSummaryKeyword = SummaryKeywords.Any(k =>
                firstNonEmptyCell.StartsWith(k, StringComparison.OrdinalIgnoreCase));

            if (!containsSummaryKeyword && !startsWithSummaryKeyword)
                return false;

            // Example, with column 0 as the description column: the cells "Netzteil mit
            // MwSt-Aufkleber", "2", "12,00", "24,00", "19 %" contain "mwst". The first cell does
            // not start with a keyword, and only two cells look like amounts but five are filled.
            // Column 0 holds letters, so the row is kept as an item.
            int amountLikeCount = row.Cells.Count(LooksAmountLike);
            bool hasDescriptionText = HasDescriptionText(row.Cells, mapping);
            bool hasMostlyEmptyCells = row.Cells.Count(x => !string.IsNullOrWhiteSpace(x)) <= 3;

            // A keyword at the start of the first filled cell is enough on its own, so a row whose
            // first cell is "Gesamtpaket Wartung" is also treated as a summary.
            if (startsWithSummaryKeyword)
                return true;

            if (containsSummaryKeyword && amountLikeCount <= 2 && hasMostlyEmptyCells)
                return true;

            if (containsSummaryKeyword && !hasDescriptionText)
                return true;

            return false;
        }

        /// <summary>
        /// True when the description columns hold text that contains a letter (A–Z or German
        /// umlauts) and does not begin with a summary keyword.
        /// </summary>
        private static bool HasDescriptionText(List<string> cells, InvoiceTableMapping mapping)
        {
            IEnumerable<string> relevantValues = mapping.Columns
                .Where(x => x.Role == TableColumnRole.Description)
                .OrderBy(x => x.ColumnIndex)
                .Select(x => GetCell(cells, x.ColumnIndex))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (!relevantValues.Any())
                return false;

            string combined = string.Join(" ", relevantValues).Trim();
            if (string.IsNullOrWhiteSpace(combined))
                return false;

            if (SummaryKeywords.Any(k => combined.StartsWith(k, StringComparison.OrdinalIgnoreCase)))
                return false;

            return Regex.IsMatch(combined, @"[A-Za-zÄÖÜäöü]");
        }

        /// <summary>
        /// The pattern is unanchored, so this is true if any part of the text has digits, optional
        /// dot- or space-separated groups of three, then a comma and two digits. For example
        /// "1.234,50" or "EUR 12,00" counts, while "12,5" and "19 %" do not.
        /// </summary>
        private static bool LooksAmountLike(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return Regex.IsMatch(value.Trim(), @"-?\d+(?:[.\s]\d{3})*(?:,\d{2})");
        }

        private static string GetCell(List<string> cells, int? index)
        {
            if (!index.HasValue) return null;
            if (index.Value < 0 || index.Value >= cells.Count) return null;

            string value = cells[index.Value]?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static bool TryParseAmount(string value, out decimal amount)
        {
            return AmountTextHelper.TryParseDecimal(value, out amount);
        }

        /// <summary>
        /// A percent sign is required: the method takes the first one to three digits, with an
        /// optional comma fraction, that come before "%". For example "MwSt 7,5 %" gives 7.5, while
        /// "19" alone fails.
        /// </summary>
        private static bool TryParsePercent(string value, out decimal percent)
        {
            percent = 0m;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            Match m = Regex.Match(value, @"-?\d{1,3}(?:,\d+)?\s*%");
            if (!m.Success)
                return false;

            string raw = m.Value.Replace("%", string.Empty).Trim().Replace(',', '.');
            return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out percent);
        }

        /// <summary>
        /// If AmountTextHelper rejects the text, the fallback keeps only digits, commas, dots and
        /// minus signs. It then drops dots as thousands separators and reads the comma as the
        /// decimal point, so "1.500 Stk" becomes 1500.
        /// </summary>
        private static bool TryParseNumber(string value, out decimal number)
        {
            number = 0m;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Wenn es eindeutig ein Prozentwert ist, nicht als Menge interpretieren.
            if (TryParsePercent(value, out _))
                return false;

            if (TryParseAmount(value, out decimal amount))
            {
                number = amount;
                return true;
            }

            string cleaned = Regex.Replace(value, @"[^0-9,\.\-]", string.Empty);
            if (string.IsNullOrWhiteSpace(cleaned))
                return false;

            cleaned = cleaned.Replace(".", string.Empty).Replace(',', '.');
            return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Writes two fixed decimals with a comma and no thousands grouping, so 1234.5 becomes
        /// "1234,50". Returns null when the text does not parse.
        /// </summary>
        private static string NormalizeAmountString(string value)
        {
            if (!TryParseAmount(value, out decimal amount))
                return null;

            return amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Like an amount, but a unit price with three or four decimals keeps them, e.g. "0,335",
        /// so the line total computed from it is rounded only once.
        /// </summary>
        private static string NormalizeUnitPriceString(string value)
        {
            // This matches a comma followed by three or four decimals that are not followed by
            // another digit. "0,12345" does not match and falls back to two decimals. Format
            // "0.00##" keeps between two and four decimals, so "1,5000" becomes "1,50".
            Match m = Regex.Match(value ?? string.Empty, @"(?<![\d,])-?\d+(?:\.\d{3})*,\d{3,4}(?!\d)");
            if (!m.Success || !TryParseNumber(m.Value, out decimal price))
                return NormalizeAmountString(value);

            return price.ToString("0.00##", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Writes at most two decimals with no trailing zeros: 2.50 becomes "2,5" and 3 becomes
        /// "3".
        /// </summary>
        private static string NormalizeNumberString(string value)
        {
            if (!TryParseNumber(value, out decimal number))
                return null;

            return number.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// The output always ends in "%", so "19,00 %" becomes "19%". Input without a percent sign
        /// gives null.
        /// </summary>
        internal static string NormalizePercentString(string value)
        {
            if (!TryParsePercent(value, out decimal percent))
                return null;

            return percent.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + "%";
        }

        /// <summary>
        /// Trims the text and collapses every whitespace run, line breaks included, into a single
        /// space. Blank input gives null.
        /// </summary>
        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = Regex.Replace(value.Trim(), @"\s+", " ");
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
