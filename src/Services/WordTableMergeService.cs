/*
 * Joins consecutive Word tables that form one logical table, such as an item list continued across
 * pages. Tables are processed in order, and each one first gets a detected header row and a header
 * key. The first table starts a cloned group; each following table is either appended to the
 * current group or closes it and starts a new one. A table joins when its header key matches the
 * group's, or when it has no header, follows a headed group with the same column count and holds
 * compatible kinds of data. The input tables get HeaderRowIndex and SourceTableIndexes set in
 * place, but their rows stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class WordTableMergeService
    {
        /// <summary>
        /// Returns an empty list for null or empty input. Only neighbours merge: tables A, B, A
        /// with matching A headers stay three tables, because B breaks the run.
        /// </summary>
        public static List<WordTableData> MergeLogicalTables(IEnumerable<WordTableData> tables)
        {
            var source = tables?.ToList() ?? new List<WordTableData>();
            var result = new List<WordTableData>();

            if (source.Count == 0)
                return result;

            WordTableData? current = null;
            string? currentHeaderKey = null;

            foreach (var table in source)
            {
                table.HeaderRowIndex = DetectHeaderRowIndex(table);
                // Seeding each table with its own index lets every group trace back to the raw
                // tables it absorbed.
                if (table.SourceTableIndexes.Count == 0)
                    table.SourceTableIndexes.Add(table.TableIndex);

                string? headerKey = BuildHeaderKey(table);

                if (current == null)
                {
                    // The group starts from a deep copy, so appending rows later never touches the
                    // input table.
                    current = CloneTable(table);
                    currentHeaderKey = headerKey;
                    continue;
                }

                // currentHeaderKey stays the key of the group's first table, so each later table
                // is compared with the original header and not with the table just before it.
                if (CanMerge(current, currentHeaderKey, table, headerKey))
                {
                    AppendRows(current, table);
                    // Only indexes not already in the group are added, so no index appears twice.
                    current.SourceTableIndexes.AddRange(
                        table.SourceTableIndexes.Where(x => !current.SourceTableIndexes.Contains(x)));
                    continue;
                }

                result.Add(current);
                current = CloneTable(table);
                currentHeaderKey = headerKey;
            }

            if (current != null)
                result.Add(current);

            // After renumbering, TableIndex is the position in the result, and the raw indexes
            // survive only in SourceTableIndexes.
            for (int i = 0; i < result.Count; i++)
                result[i].TableIndex = i;

            return result;
        }

        private static bool CanMerge(
            WordTableData current,
            string? currentHeaderKey,
            WordTableData next,
            string? nextHeaderKey)
        {
            // A null or blank key on either side never matches here, and keys are compared
            // ignoring case.
            if (!string.IsNullOrWhiteSpace(currentHeaderKey) &&
                !string.IsNullOrWhiteSpace(nextHeaderKey) &&
                string.Equals(currentHeaderKey, nextHeaderKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (CanMergeHeaderlessFollowUpTable(current, next))
                return true;

            return false;
        }

        /// <summary>
        /// Accepts only a table without a detected header that follows a group with one. Both must
        /// have the same non-zero column count, the next table needs at least one non-blank data
        /// row and no summary keywords in its first rows, and then enough columns must hold
        /// compatible data.
        /// </summary>
        private static bool CanMergeHeaderlessFollowUpTable(WordTableData current, WordTableData next)
        {
            if (!current.HeaderRowIndex.HasValue)
                return false;

            if (next.HeaderRowIndex.HasValue)
                return false;

            if (current.ColumnCount == 0 || current.ColumnCount != next.ColumnCount)
                return false;

            var nextDataRows = GetDataRows(next, next.HeaderRowIndex).ToList();
            if (nextDataRows.Count == 0)
                return false;

            if (LooksLikeSummaryTable(nextDataRows))
                return false;

            // The group's kinds come from its first eight data rows, so rows appended by earlier
            // merges only count while the group has fewer than eight.
            var currentColumnKinds = BuildColumnKinds(current, current.HeaderRowIndex);
            var nextColumnKinds = BuildColumnKinds(next, next.HeaderRowIndex);

            int compared = 0;
            int compatible = 0;

            for (int i = 0; i < current.ColumnCount; i++)
            {
                var leftKind = i < currentColumnKinds.Count ? currentColumnKinds[i] : ColumnDataKind.Empty;
                var rightKind = i < nextColumnKinds.Count ? nextColumnKinds[i] : ColumnDataKind.Empty;

                // Columns that are blank in either table are left out of the count.
                if (leftKind == ColumnDataKind.Empty || rightKind == ColumnDataKind.Empty)
                    continue;

                compared++;

                if (AreCompatible(leftKind, rightKind))
                    compatible++;
            }

            if (compared == 0)
                return false;

            // At least two columns must compare and be compatible, and once three or more are
            // compared, one mismatch is allowed. Example: [Text, Numeric, Amount, Amount] against
            // [Text, Amount, Amount, Empty] compares 3 columns, all compatible, against a minimum
            // of Math.Max(2, 2) = 2, so the table joins.
            return compatible >= Math.Max(2, compared - 1);
        }

        /// <summary>
        /// Rows up to and including the header are excluded by their RowIndex value, not by list
        /// position, and rows without any non-blank cell are dropped. With no header, every row
        /// from 0 counts as data.
        /// </summary>
        private static IEnumerable<WordTableRow> GetDataRows(WordTableData table, int? headerRowIndex)
        {
            int startRowIndex = headerRowIndex.HasValue ? headerRowIndex.Value + 1 : 0;

            return table.Rows
                .Where(r => r.RowIndex >= startRowIndex)
                .Where(r => r.Cells.Any(c => !string.IsNullOrWhiteSpace(c.Text)));
        }

        /// <summary>
        /// Only the first three data rows are checked, by case-insensitive substring, so
        /// "Gesamtbetrag" matches "gesamt".
        /// </summary>
        private static bool LooksLikeSummaryTable(IEnumerable<WordTableRow> rows)
        {
            var summaryKeywords = new[]
            {
                "zwischensumme",
                "summe",
                "gesamt",
                "umsatzsteuer",
                "abschlagszahlungen",
                "rechnungsendbetrag",
                "zahlbar"
            };

            foreach (var row in rows.Take(3))
            {
                var text = string.Join(" ", row.Cells.Select(c => c.Text ?? string.Empty))
                    .Trim()
                    .ToLowerInvariant();

                if (string.IsNullOrWhiteSpace(text))
                    continue;

                if (summaryKeywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies each column from at most eight data rows, testing every value as amount, then
        /// numeric, then text, so an amount never also counts as numeric. Ties favour Amount over
        /// the others and Numeric over Text: "1.234,56", "12" and "Stk" give one of each, and the
        /// column is Amount.
        /// </summary>
        private static List<ColumnDataKind> BuildColumnKinds(WordTableData table, int? headerRowIndex)
        {
            var dataRows = GetDataRows(table, headerRowIndex).Take(8).ToList();
            var kinds = new List<ColumnDataKind>();

            for (int col = 0; col < table.ColumnCount; col++)
            {
                int textCount = 0;
                int amountCount = 0;
                int numericCount = 0;

                foreach (var row in dataRows)
                {
                    // Cells are looked up by ColumnIndex, so a row lacking that cell counts like a
                    // blank value.
                    var cell = row.Cells.FirstOrDefault(c => c.ColumnIndex == col);
                    string value = cell?.Text?.Trim() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    if (LooksAmount(value))
                    {
                        amountCount++;
                        continue;
                    }

                    if (LooksNumeric(value))
                    {
                        numericCount++;
                        continue;
                    }

                    textCount++;
                }

                if (amountCount == 0 && numericCount == 0 && textCount == 0)
                {
                    kinds.Add(ColumnDataKind.Empty);
                }
                else if (amountCount >= Math.Max(textCount, numericCount))
                {
                    kinds.Add(ColumnDataKind.Amount);
                }
                else if (numericCount >= textCount)
                {
                    kinds.Add(ColumnDataKind.Numeric);
                }
                else
                {
                    kinds.Add(ColumnDataKind.Text);
                }
            }

            return kinds;
        }

        /// <summary>
        /// Equal kinds match, and Amount and Numeric also match each other, so Text matches only
        /// Text.
        /// </summary>
        private static bool AreCompatible(ColumnDataKind left, ColumnDataKind right)
        {
            if (left == right)
                return true;

            return (left == ColumnDataKind.Amount && right == ColumnDataKind.Numeric) ||
                   (left == ColumnDataKind.Numeric && right == ColumnDataKind.Amount);
        }

        /// <summary>
        /// Appends every source row except the header, blank rows included, with fresh indexes
        /// starting at target.Rows.Count. This expects the target's rows to be numbered 0 to
        /// Count-1.
        /// </summary>
        private static void AppendRows(WordTableData target, WordTableData source)
        {
            int nextRowIndex = target.Rows.Count;

            foreach (var row in source.Rows)
            {
                bool isHeaderRow = source.HeaderRowIndex.HasValue && row.RowIndex == source.HeaderRowIndex.Value;
                if (isHeaderRow)
                    continue;

                // The initializer sets RowIndex first, which advances the counter, and ToList then
                // runs the cell lambda at once, so nextRowIndex - 1 equals this row's new index.
                var clonedRow = new WordTableRow
                {
                    RowIndex = nextRowIndex++,
                    Cells = row.Cells.Select(c => new WordTableCell
                    {
                        RowIndex = nextRowIndex - 1,
                        ColumnIndex = c.ColumnIndex,
                        Text = c.Text
                    }).ToList()
                };

                target.Rows.Add(clonedRow);
            }
        }

        /// <summary>
        /// Deep-copies rows and cells and gives SourceTableIndexes a fresh list, falling back to
        /// the table's own index when that list is empty.
        /// </summary>
        private static WordTableData CloneTable(WordTableData table)
        {
            return new WordTableData
            {
                TableIndex = table.TableIndex,
                HeaderRowIndex = table.HeaderRowIndex,
                SourceTableIndexes = table.SourceTableIndexes.Any()
                    ? table.SourceTableIndexes.ToList()
                    : new List<int> { table.TableIndex },
                Rows = table.Rows.Select(r => new WordTableRow
                {
                    RowIndex = r.RowIndex,
                    Cells = r.Cells.Select(c => new WordTableCell
                    {
                        RowIndex = c.RowIndex,
                        ColumnIndex = c.ColumnIndex,
                        Text = c.Text
                    }).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Scores each of the first three rows: a cell containing a header keyword adds 2, any
        /// other non-blank, non-numeric cell adds 1. The earliest row with the highest score wins,
        /// and a best score under 2 means no header. Example: "Rechnung" scores 1 and "Pos |
        /// Bezeichnung | Menge" scores 6, so 1 is returned. The result is a list position, not a
        /// RowIndex value.
        /// </summary>
        private static int? DetectHeaderRowIndex(WordTableData table)
        {
            if (table.Rows.Count == 0)
                return null;

            int checkRows = Math.Min(3, table.Rows.Count);
            int bestScore = 0;
            int? bestRowIndex = null;

            for (int i = 0; i < checkRows; i++)
            {
                var row = table.Rows[i];
                int score = 0;

                foreach (var cell in row.Cells)
                {
                    string value = (cell.Text ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    if (LooksLikeHeaderText(value))
                        score += 2;
                    else if (!LooksNumeric(value))
                        score += 1;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestRowIndex = i;
                }
            }

            if (bestScore < 2)
                return null;

            return bestRowIndex;
        }

        /// <summary>
        /// Fewer than two non-blank header cells give no key. Cells "Menge" and " Preis  € " give
        /// "menge|preis eur".
        /// </summary>
        private static string? BuildHeaderKey(WordTableData table)
        {
            if (!table.HeaderRowIndex.HasValue)
                return null;

            var headerRow = table.Rows.FirstOrDefault(r => r.RowIndex == table.HeaderRowIndex.Value);
            if (headerRow == null)
                return null;

            var normalized = headerRow.Cells
                .OrderBy(c => c.ColumnIndex)
                .Select(c => NormalizeHeaderCell(c.Text))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (normalized.Count < 2)
                return null;

            return string.Join("|", normalized);
        }

        private static string NormalizeHeaderCell(string? value)
        {
            if (value == null)
                value = string.Empty;

            value = value.Trim().ToLowerInvariant();
            value = Regex.Replace(value, @"\s+", " ");
            // Mapping € to "eur" after lowercasing makes "Preis €" and "Preis EUR" produce the
            // same key.
            value = value.Replace("€", "eur");

            return value;
        }

        /// <summary>
        /// Matching is by substring, so "Gesamtpreis" and "Position" count, and so does any word
        /// that merely contains a short keyword such as "pos" or "ust".
        /// </summary>
        private static bool LooksLikeHeaderText(string value)
        {
            value = value.Trim().ToLowerInvariant();

            var headerKeywords = new[]
            {
                "bezeichnung",
                "beschreibung",
                "leistung",
                "text",
                "menge",
                "anzahl",
                "einzelpreis",
                "preis",
                "gesamt",
                "betrag",
                "steuer",
                "mwst",
                "ust",
                "satz",
                "positionsnr",
                "pos",
                "artikel"
            };

            return headerKeywords.Any(k => value.Contains(k));
        }

        private static bool LooksNumeric(string value)
        {
            value = value.Trim();
            // The whole value must consist of digits, whitespace, '.', ',', '%', '€' or '-'. No
            // digit is required, so a lone "-" also counts.
            return Regex.IsMatch(value, @"^[\d\s\.,%€\-]+$");
        }

        private static bool LooksAmount(string value)
        {
            value = value.Trim();
            // Only the end of the value is anchored. It must end in digits with a comma and
            // exactly two decimals, optionally with '.' or space thousand groups, so "1.234,56"
            // and "netto 12,50" match while "12.50" and "12" do not.
            return Regex.IsMatch(value, @"\d+(?:[\.\s]\d{3})*(?:,\d{2})$");
        }

        private enum ColumnDataKind
        {
            /// <summary>
            /// Empty marks a column with no non-blank value in the sampled rows. Such columns are
            /// excluded before AreCompatible is ever called.
            /// </summary>
            Empty = 0,
            Text = 1,
            Numeric = 2,
            Amount = 3
        }
    }
}
