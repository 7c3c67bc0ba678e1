/*
 * Prepares extracted invoice lines for export by copying them into table-then-row order and
 * folding note-only rows into the AdditionalInfo of a real item. PrepareLinesForExport walks the
 * sorted copies once, and IsSupportLine decides which rows are notes. BuildSupportLineNote turns
 * each note row into text that waits until the next real item arrives. MergeAdditionalInfo then
 * puts the waiting notes in front of that item's own info. The caller's InvoiceLine objects are
 * not modified, because every returned line is a fresh copy made by CloneLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class InvoiceLineExportPreparationService
    {
        /// <summary>
        /// Returns a new list, and a null source gives an empty one. OrderBy and ThenBy are stable
        /// sorts, so rows with the same TableIndex and RowIndex keep their input order.
        /// </summary>
        public static List<InvoiceLine> PrepareLinesForExport(IEnumerable<InvoiceLine> sourceLines)
        {
            // Finale Store-Reihenfolge absichern.
            // Pflegeschritte, Sammeln, Auflösen und Persistieren dürfen die Zeilenreihenfolge nicht umsortieren.
            List<InvoiceLine> lines = (sourceLines ?? Enumerable.Empty<InvoiceLine>())
                .Select(CloneLine)
                .OrderBy(x => x.TableIndex)
                .ThenBy(x => x.RowIndex)
                .ToList();
            if (lines.Count == 0)
                return new List<InvoiceLine>();

            var resolved = new List<InvoiceLine>();
            // Notes from consecutive support rows build up here until the next real item takes
            // them, so a note attaches forward to the item below it, not to the item above.
            var pendingSupportNotes = new List<string>();

            foreach (InvoiceLine source in lines)
            {
                if (IsSupportLine(source))
                {
                    string note = BuildSupportLineNote(source);
                    if (!string.IsNullOrWhiteSpace(note))
                        pendingSupportNotes.Add(note);

                    continue;
                }

                InvoiceLine target = CloneLine(source);

                // Example: a note row "Anfahrt" / "pauschal" followed by an item whose info is
                // "Los 2" gives one output line with AdditionalInfo "Zusatzzeilen: Anfahrt |
                // pauschal || Los 2". Clearing the list stops the same notes from being repeated
                // on later items.
                if (pendingSupportNotes.Count > 0)
                {
                    target.AdditionalInfo = MergeAdditionalInfo(
                        pendingSupportNotes,
                        target.AdditionalInfo);

                    pendingSupportNotes.Clear();
                }

                resolved.Add(target);
            }

            // Notes left after the last real item go to that item instead. If every row was a
            // support row, resolved is empty and the notes are dropped.
            if (pendingSupportNotes.Count > 0 && resolved.Count > 0)
            {
                InvoiceLine last = resolved[resolved.Count - 1];
                last.AdditionalInfo = MergeAdditionalInfo(pendingSupportNotes, last.AdditionalInfo);
            }

            return resolved;
        }

        /// <summary>
        /// A row counts as a note only if it has description and extra info but neither a non-zero
        /// total nor a non-zero unit price. A zero amount still counts as a note; a negative one,
        /// such as a discount, is a real item.
        /// </summary>
        private static bool IsSupportLine(InvoiceLine line)
        {
            if (line == null)
                return false;

            bool hasDescription = !string.IsNullOrWhiteSpace(line.Description);
            bool hasAdditionalInfo = !string.IsNullOrWhiteSpace(line.AdditionalInfo);
            // An amount that AmountTextHelper cannot parse counts as absent, the same as zero.
            bool hasLineTotal = TryParseAmount(line.LineTotal, out decimal lineTotal) && lineTotal != 0m;
            bool hasUnitPrice = TryParseAmount(line.UnitPrice, out decimal unitPrice) && unitPrice != 0m;

            // Nur Fälle mit Zusatzinfo, aber ohne echten Rechnungswert sicher absorbieren.
            return hasDescription && hasAdditionalInfo && !hasLineTotal && !hasUnitPrice;
        }

        private static string BuildSupportLineNote(InvoiceLine line)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(line.Description))
                parts.Add(line.Description.Trim());

            if (!string.IsNullOrWhiteSpace(line.AdditionalInfo))
                parts.Add(line.AdditionalInfo.Trim());

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Pending notes are joined with " || " behind a single "Zusatzzeilen: " prefix and placed
        /// before the existing info. Returns null when both are blank, so an item with no info
        /// keeps null rather than getting an empty string.
        /// </summary>
        private static string MergeAdditionalInfo(IEnumerable<string> pendingSupportNotes, string existingAdditionalInfo)
        {
            var result = new List<string>();

            string joinedPending = string.Join(" || ", pendingSupportNotes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()));

            if (!string.IsNullOrWhiteSpace(joinedPending))
                result.Add("Zusatzzeilen: " + joinedPending);

            if (!string.IsNullOrWhiteSpace(existingAdditionalInfo))
                result.Add(existingAdditionalInfo.Trim());

            if (result.Count == 0)
                return null;

            return string.Join(" || ", result);
        }

        private static bool TryParseAmount(string value, out decimal amount)
        {
            return AmountTextHelper.TryParseDecimal(value, out amount);
        }

        /// <summary>
        /// Only the listed properties are copied into a new object, so merging notes into the copy
        /// leaves the source line unchanged.
        /// </summary>
        private static InvoiceLine CloneLine(InvoiceLine source)
        {
            return new InvoiceLine
            {
                TableIndex = source.TableIndex,
                RowIndex = source.RowIndex,
                Description = source.Description,
                Quantity = source.Quantity,
                UnitPrice = source.UnitPrice,
                LineTotal = source.LineTotal,
                TaxRate = source.TaxRate,
                AdditionalInfo = source.AdditionalInfo,
                UnitCode = source.UnitCode
            };
        }
    }
}
