/*
 * Reads a .docx file into three things: plain text, an ordered list of paragraph and table blocks,
 * and a list of logical tables. Read opens the document read-only and walks every header part and
 * then the body through ReadContainer. A running block index and table index are shared across
 * both passes, so header content is numbered before body content. Header content is added to the
 * blocks and tables but not to the raw text. The collected tables are finally passed to
 * WordTableMergeService, which joins tables that continue each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class WordReader
    {
        /// <summary>
        /// Blocks reference the unmerged tables with their original indexes, while Tables holds
        /// merged copies numbered from 0. Each merged table's SourceTableIndexes lists the raw
        /// indexes it came from.
        /// </summary>
        public static WordReadResult Read(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Der Dateipfad ist leer.", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Die Word-Datei wurde nicht gefunden.", filePath);

            // The package is opened read-only, and the using declaration disposes it when Read
            // returns, after all text has been copied out.
            using var document = WordprocessingDocument.Open(filePath, isEditable: false);

            var body = document.MainDocumentPart?.Document?.Body;
            if (body == null)
                throw new InvalidOperationException("Die Word-Datei enthält keinen lesbaren Dokumentinhalt.");

            var blocks = new List<WordDocumentBlock>();
            var rawTables = new List<WordTableData>();
            var rawLines = new List<string>();

            // Both counters are passed by ref through the header and body passes, so numbering
            // does not restart. With one header paragraph, the first body paragraph gets block
            // index 1.
            int blockIndex = 0;
            int rawTableIndex = 0;

            ReadHeaders(document, blocks, rawTables, ref blockIndex, ref rawTableIndex);
            ReadContainer(body, blocks, rawTables, rawLines, ref blockIndex, ref rawTableIndex);

            // Merging sets HeaderRowIndex and SourceTableIndexes on the raw tables in place, so
            // the tables referenced by blocks carry those values too.
            var mergedTables = WordTableMergeService.MergeLogicalTables(rawTables);

            return new WordReadResult
            {
                RawText = string.Join(Environment.NewLine, rawLines),
                Blocks = blocks,
                Tables = mergedTables
            };
        }

        /// <summary>
        /// Header parts without a Header element are skipped. Passing null as the raw lines keeps
        /// header text out of RawText while still adding its blocks and tables.
        /// </summary>
        private static void ReadHeaders(
            WordprocessingDocument document,
            List<WordDocumentBlock> blocks,
            List<WordTableData> tables,
            ref int blockIndex,
            ref int tableIndex)
        {
            var headerParts = document.MainDocumentPart?.HeaderParts;
            if (headerParts == null)
                return;

            foreach (var headerPart in headerParts)
            {
                var header = headerPart.Header;
                if (header == null)
                    continue;

                ReadContainer(header, blocks, tables, null, ref blockIndex, ref tableIndex);
            }
        }

        /// <summary>
        /// Walks only the direct children of the container. Paragraphs and tables are read, and any
        /// other element is skipped together with everything inside it.
        /// </summary>
        private static void ReadContainer(
            OpenXmlElement container,
            List<WordDocumentBlock> blocks,
            List<WordTableData> tables,
            List<string>? rawLines,
            ref int blockIndex,
            ref int tableIndex)
        {
            foreach (var child in container.ChildElements)
            {
                switch (child)
                {
                    case Paragraph paragraph:
                        {
                            string text = ExtractParagraphText(paragraph);
                            // Blank paragraphs are dropped without consuming a block index, so
                            // block indexes stay gapless.
                            if (string.IsNullOrWhiteSpace(text))
                                continue;

                            rawLines?.Add(text);

                            blocks.Add(new WordDocumentBlock
                            {
                                BlockIndex = blockIndex++,
                                BlockType = WordDocumentBlockType.Paragraph,
                                Text = text
                            });
                            break;
                        }

                    case Table table:
                        {
                            // Every table consumes a table index and a block index, even one with
                            // no rows or no text.
                            var rawTable = ReadTable(table, tableIndex++);
                            tables.Add(rawTable);

                            if (rawLines != null)
                            {
                                foreach (var row in rawTable.Rows)
                                {
                                    // Raw text gets one line per row, joining only the non-blank
                                    // cells, so cells "A", "" and "B" give "A | B". A row with no
                                    // text adds no line.
                                    string rowText = string.Join(" | ",
                                        row.Cells.Select(x => x.Text ?? string.Empty)
                                                 .Where(x => !string.IsNullOrWhiteSpace(x)));

                                    if (!string.IsNullOrWhiteSpace(rowText))
                                        rawLines.Add(rowText);
                                }
                            }

                            // The block text from BuildTableText keeps blank cells, so the same
                            // row reads "A |  | B" there.
                            blocks.Add(new WordDocumentBlock
                            {
                                BlockIndex = blockIndex++,
                                BlockType = WordDocumentBlockType.Table,
                                Text = BuildTableText(rawTable),
                                Table = rawTable
                            });
                            break;
                        }

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Row and column indexes count TableRow and TableCell elements by position. A cell
        /// spanning several grid columns therefore still takes a single column index.
        /// </summary>
        private static WordTableData ReadTable(Table table, int tableIndex)
        {
            var result = new WordTableData
            {
                TableIndex = tableIndex
            };

            int rowIndex = 0;
            foreach (var row in table.Elements<TableRow>())
            {
                var rowData = new WordTableRow
                {
                    RowIndex = rowIndex
                };

                int colIndex = 0;
                foreach (var cell in row.Elements<TableCell>())
                {
                    rowData.Cells.Add(new WordTableCell
                    {
                        RowIndex = rowIndex,
                        ColumnIndex = colIndex,
                        Text = ExtractCellText(cell)
                    });

                    colIndex++;
                }

                result.Rows.Add(rowData);
                rowIndex++;
            }

            return result;
        }

        /// <summary>
        /// A row is left out only when its joined text is blank. With two or more cells the " | "
        /// separators make the line non-blank, so rows of empty cells are kept.
        /// </summary>
        private static string BuildTableText(WordTableData table)
        {
            var lines = table.Rows
                .Select(row => string.Join(" | ", row.Cells.Select(c => c.Text)))
                .Where(line => !string.IsNullOrWhiteSpace(line));

            return string.Join(Environment.NewLine, lines);
        }

        private static string ExtractParagraphText(Paragraph paragraph)
        {
            if (paragraph == null)
                return string.Empty;

            var sb = new StringBuilder();

            // Descendants walks the whole subtree in document order, so text inside hyperlinks or
            // other run wrappers is included. Tabs become '\t' and breaks become a space.
            foreach (var child in paragraph.Descendants<OpenXmlElement>())
            {
                switch (child)
                {
                    case Text text:
                        sb.Append(text.Text);
                        break;

                    case TabChar:
                        sb.Append('\t');
                        break;

                    case Break:
                    case CarriageReturn:
                        sb.Append(' ');
                        break;
                }
            }

            // Normalization collapses every whitespace run, tabs included, to one space and trims
            // the ends, so "Pos.\t1  Stk" becomes "Pos. 1 Stk".
            return NormalizeWhitespaceForParagraph(sb.ToString());
        }

        /// <summary>
        /// Only paragraphs that are direct children of the cell are read, so text in a table nested
        /// inside the cell is not included. Non-blank paragraph texts are joined by single spaces.
        /// </summary>
        private static string ExtractCellText(TableCell cell)
        {
            if (cell == null)
                return string.Empty;

            var paragraphs = cell.Elements<Paragraph>();
            var parts = new List<string>();

            foreach (var paragraph in paragraphs)
            {
                var value = ExtractCellParagraphText(paragraph);
                if (!string.IsNullOrWhiteSpace(value))
                    parts.Add(value);
            }

            return string.Join(" ", parts).Trim();
        }

        /// <summary>
        /// Works like ExtractParagraphText except at the end: it only trims, so tabs and inner
        /// double spaces inside a cell survive.
        /// </summary>
        private static string ExtractCellParagraphText(Paragraph paragraph)
        {
            if (paragraph == null)
                return string.Empty;

            var sb = new StringBuilder();

            foreach (var child in paragraph.Descendants<OpenXmlElement>())
            {
                switch (child)
                {
                    case Text text:
                        sb.Append(text.Text);
                        break;

                    case TabChar:
                        sb.Append('\t');
                        break;

                    case Break:
                    case CarriageReturn:
                        sb.Append(' ');
                        break;
                }
            }

            return sb.ToString().Trim();
        }

        private static string NormalizeWhitespaceForParagraph(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // A null separator array splits on every char.IsWhiteSpace character, and
            // RemoveEmptyEntries drops the empty pieces between adjacent whitespace.
            var parts = value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }
    }
}
