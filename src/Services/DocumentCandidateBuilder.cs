/*
 * A read Word document is turned into a flat list of selectable field candidates, each with its
 * raw text, its position and a short German label. Paragraphs come first, then one candidate for
 * each non-empty table row, then one for each non-empty table cell, so table text appears both as
 * a joined row and as single cells. The Id encodes the source position, such as
 * "table:0:row:2:cell:1". A null result gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class DocumentCandidateBuilder
    {
        public static List<DocumentFieldCandidate> BuildCandidates(WordReadResult? result)
        {
            var candidates = new List<DocumentFieldCandidate>();
            if (result == null)
                return candidates;

            BuildParagraphCandidates(result, candidates);
            BuildTableRowCandidates(result, candidates);
            BuildTableCellCandidates(result, candidates);

            // A second check: each builder already skips blank text, so this only drops a
            // candidate whose RawValue is blank for some other reason.
            return candidates
                .Where(x => !string.IsNullOrWhiteSpace(x.RawValue))
                .ToList();
        }

        private static void BuildParagraphCandidates(
            WordReadResult result,
            List<DocumentFieldCandidate> candidates)
        {
            // Labels count from 1 while Ids keep the zero-based index; BlockIndex 3 gives Id
            // "paragraph:3" and the label "Absatz 4: …".
            foreach (var block in result.Blocks.Where(x => x.BlockType == WordDocumentBlockType.Paragraph))
            {
                var text = block.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                candidates.Add(new DocumentFieldCandidate
                {
                    Id = $"paragraph:{block.BlockIndex}",
                    SourceType = DocumentSourceType.Paragraph,
                    BlockIndex = block.BlockIndex,
                    DisplayLabel = $"Absatz {block.BlockIndex + 1}: {Shorten(text)}",
                    RawValue = text
                });
            }
        }

        private static void BuildTableRowCandidates(
            WordReadResult result,
            List<DocumentFieldCandidate> candidates)
        {
            // Blocks marked as tables but with no Table object are filtered out here, so the
            // non-null assertion below always has a table.
            foreach (var block in result.Blocks.Where(x => x.BlockType == WordDocumentBlockType.Table && x.Table != null))
            {
                var table = block.Table!;

                foreach (var row in table.Rows)
                {
                    // Blank cells are dropped before joining, so cells "A", "", "B" give "A | B";
                    // a row whose cells are all blank is skipped.
                    var joined = string.Join(" | ",
                        row.Cells
                           .Select(c => c.Text?.Trim() ?? string.Empty)
                           .Where(x => !string.IsNullOrWhiteSpace(x)));

                    if (string.IsNullOrWhiteSpace(joined))
                        continue;

                    candidates.Add(new DocumentFieldCandidate
                    {
                        Id = $"table:{table.TableIndex}:row:{row.RowIndex}",
                        SourceType = DocumentSourceType.TableRow,
                        BlockIndex = block.BlockIndex,
                        TableIndex = table.TableIndex,
                        RowIndex = row.RowIndex,
                        DisplayLabel = $"Tabelle {table.TableIndex + 1}, Zeile {row.RowIndex + 1}: {Shorten(joined)}",
                        RawValue = joined
                    });
                }
            }
        }

        private static void BuildTableCellCandidates(
            WordReadResult result,
            List<DocumentFieldCandidate> candidates)
        {
            foreach (var block in result.Blocks.Where(x => x.BlockType == WordDocumentBlockType.Table && x.Table != null))
            {
                var table = block.Table!;

                foreach (var row in table.Rows)
                {
                    foreach (var cell in row.Cells)
                    {
                        var text = cell.Text?.Trim() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(text))
                            continue;

                        // The label names only the table, not the row or column, so cells with the
                        // same text in one table get the same label; the Id still tells them apart
                        // through row and column.
                        candidates.Add(new DocumentFieldCandidate
                        {
                            Id = $"table:{table.TableIndex}:row:{row.RowIndex}:cell:{cell.ColumnIndex}",
                            SourceType = DocumentSourceType.TableCell,
                            BlockIndex = block.BlockIndex,
                            TableIndex = table.TableIndex,
                            RowIndex = row.RowIndex,
                            ColumnIndex = cell.ColumnIndex,
                            DisplayLabel = $"Tabelle {table.TableIndex + 1}: {Shorten(text)}",
                            RawValue = text
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Values up to 90 characters after trimming come back unchanged; a 100-character value
        /// becomes its first 90 characters plus "...", which is 93 characters.
        /// </summary>
        private static string Shorten(string value, int maxLength = 90)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Trim();

            if (value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength) + "...";
        }
    }
}
