/*
 * Loads a Word invoice into the window's shared state, and lets the user set the customer country
 * by hand. LoadWordInvoice reads a temporary copy of the file and clears any state left from a
 * PDF. It builds field candidates and adds combined paragraph blocks to them. It parses the
 * invoice and composes line items from the document tables, then refreshes the mapping UI and the
 * previews. The country dialog stores its choice as a fixed-value mapping and reapplies all
 * mappings, so both paths end in ReapplyInvoiceFromCurrentMappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using PDFtoImage;
using SkiaSharp;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using tab2bill.Models;
using tab2bill.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
namespace tab2bill
{
    public partial class MainWindow : Window
    {
        private WordReadResult? _currentWordReadResult;
        private InvoiceModel? _detectedInvoice;
        private InvoiceModel? _currentInvoice;
        private string? _currentWordSourcePath;
        private string? _currentPdfSourcePath;

        private BitmapSource? _pdfBitmapSource;
        private string? _renderedPdfPath;
        private double _pdfBaseWidth;
        private double _pdfBaseHeight;

        private PdfTextPage? _currentPdfTextPage;
        private Rect? _lastSelectionBaseRect;

        /// <summary>
        /// Holds the parser's result from the Word document; after a load, _detectedInvoice refers
        /// to this same object.
        /// </summary>
        private InvoiceModel? _detectedFieldsOnlyInvoice;
        private readonly List<CandidateVisualInfo> _candidateVisuals = new();
        /// <summary>
        /// Filled on load by passing each parsed table mapping through CloneTableMapping; these are
        /// the mappings used to compose _activeLines.
        /// </summary>
        private List<InvoiceTableMapping> _activeTableMappings = new();
        private List<InvoiceLine> _activeLines = new();

        private void BtnPickCountry_Click(object sender, RoutedEventArgs e)
        {
            // The starting value comes from an existing fixed country mapping, then the current
            // invoice's country, then "DE".
            var current = _mappingSession.GetMapping(InvoiceFieldKey.CustomerCountry)?.FixedValue
                          ?? _currentInvoice?.CustomerCountry
                          ?? "DE";

            var combo = new ComboBox
            {
                ItemsSource = CountryCodes.All,
                IsEditable = true,
                Text = current,
                Width = 160,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var btnAccept = new Button
            {
                Content = "Übernehmen",
                Width = 110,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true
            };

            var btnCancel = new Button
            {
                Content = "Abbrechen",
                Width = 110,
                Height = 32,
                IsCancel = true
            };

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            btnPanel.Children.Add(btnAccept);
            btnPanel.Children.Add(btnCancel);

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "Länderkennzeichen für Kunde (ISO 3166 Alpha-2):",
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(combo);
            panel.Children.Add(btnPanel);

            var dlg = new Window
            {
                Title = "Kunde – Land",
                Content = panel,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            // Accept sets DialogResult to true, which closes the modal window; Cancel closes it
            // through IsCancel, so ShowDialog does not return true and nothing changes.
            btnAccept.Click += (_, _) => { dlg.DialogResult = true; };

            if (dlg.ShowDialog() == true)
            {
                // The combo is editable, so any typed text is accepted, not only entries from
                // CountryCodes.All; for example " at " becomes "AT". Blank input leaves the
                // mapping as it was.
                var chosen = combo.Text.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(chosen)) return;

                // The value comes from FixedValue, not from a document candidate, so CandidateId
                // is left empty.
                _mappingSession.SetMapping(new InvoiceFieldMapping
                {
                    FieldKey       = InvoiceFieldKey.CustomerCountry,
                    FixedValue     = chosen,
                    CandidateId    = string.Empty,
                    ExtractionMode = ExtractionMode.FullText
                });
                ReapplyInvoiceFromCurrentMappings();
            }
        }

        private void LoadWordInvoice(string sourceFilePath)
        {
            string? tempCopyPath = null;

            try
            {
                // A unique prefix keeps copies of same-named documents apart, and reading the copy
                // leaves the original unopened.
                tempCopyPath = Path.Combine(
                    Path.GetTempPath(),
                    Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(sourceFilePath));

                File.Copy(sourceFilePath, tempCopyPath, true);
                _currentWordSourcePath = sourceFilePath;

                // The PDF fields are reset so the preview and selection logic do not keep
                // referring to a previously loaded PDF.
                _currentPdfSourcePath = null;
                _renderedPdfPath = null;
                _pdfBitmapSource = null;
                _pdfBaseWidth = 0;
                _pdfBaseHeight = 0;
                _candidateVisuals.Clear();
                _currentPdfTextPage = null;
                _lastSelectionBaseRect = null;

                // Reads the temporary copy; if this throws, the exception reaches the caller after
                // the finally block has removed the copy.
                var readResult = WordReader.Read(tempCopyPath);
                _currentWordReadResult = readResult;
                
                _currentCandidates = DocumentCandidateBuilder.BuildCandidates(readResult);
                // Adds multi-paragraph blocks to the candidates so that a field spanning several
                // lines, such as an address, can be mapped as one candidate.
                _currentCandidates = ExpandWithCombinedParagraphCandidates(_currentCandidates);
                _detectedFieldsOnlyInvoice = InvoiceParser.Parse(readResult);
                _detectedInvoice = _detectedFieldsOnlyInvoice;

                // A null TableMappings from the parser becomes an empty list.
                _activeTableMappings = (_detectedFieldsOnlyInvoice.TableMappings ?? new List<InvoiceTableMapping>())
                    .Select(CloneTableMapping)
                    .ToList();

                _activeLines = InvoiceLineCompositionService.BuildLines(
                    readResult.Tables,
                    _activeTableMappings,
                    _detectedFieldsOnlyInvoice.DocumentTaxRate);

                // UI steps run after all state is set: reapply field mappings, rebuild the table
                // mapping controls, refresh the line preview, then render the document.
                ReapplyInvoiceFromCurrentMappings();
                BuildTableMappingUi();
                RefreshInvoiceLinePreview();
                RenderDocumentPreview(false);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempCopyPath))
                {
                    if (File.Exists(tempCopyPath))
                    {
                        // A failed delete is ignored so it cannot hide an exception from the try
                        // block.
                        try { File.Delete(tempCopyPath); } catch { }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns every source candidate, followed by new candidates for runs of 2 to 5 paragraphs
        /// whose indices follow one another. Only paragraph candidates with non-blank text and an
        /// index that TryGetParagraphIndex can read take part, sorted by that index.
        /// </summary>
        private List<DocumentFieldCandidate> ExpandWithCombinedParagraphCandidates(
            List<DocumentFieldCandidate> sourceCandidates)
        {
            var result = new List<DocumentFieldCandidate>(sourceCandidates);

            var paragraphCandidates = sourceCandidates
                .Where(c =>
                    c.SourceType == DocumentSourceType.Paragraph &&
                    !string.IsNullOrWhiteSpace(c.RawValue))
                .Select(c => new
                {
                    Candidate = c,
                    ParagraphIndex = TryGetParagraphIndex(c.Id)
                })
                .Where(x => x.ParagraphIndex.HasValue)
                .OrderBy(x => x.ParagraphIndex!.Value)
                .ToList();

            // With fewer than two usable paragraphs nothing can be combined, and the copy of the
            // input is returned.
            if (paragraphCandidates.Count < 2)
            {
                return result;
            }

            // Case-insensitive, so a block whose id differs from an existing one only in letter
            // case is not added again.
            var existingIds = result
                .Select(x => x.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < paragraphCandidates.Count; i++)
            {
                // Windows of 2 to 5 start at each position. With 4 paragraph candidates and i = 2,
                // size 2 covers positions 2 and 3; size 3 would need position 4, so the loop
                // breaks.
                for (int windowSize = 2; windowSize <= 5; windowSize++)
                {
                    if (i + windowSize - 1 >= paragraphCandidates.Count)
                    {
                        break;
                    }

                    var window = paragraphCandidates
                        .Skip(i)
                        .Take(windowSize)
                        .ToList();

                    // A gap in the indices, for example 3, 4, 6, rejects the window; any larger
                    // window from the same start also holds the gap and is rejected too.
                    if (!AreConsecutiveParagraphs(window.Select(x => x.ParagraphIndex)))
                    {
                        continue;
                    }

                    // Each paragraph is trimmed and then joined by newlines, so the block keeps
                    // its line structure in RawValue.
                    var combinedText = string.Join(
                        Environment.NewLine,
                        window.Select(x => (x.Candidate.RawValue ?? string.Empty).Trim()));

                    combinedText = combinedText.Trim();
                    if (string.IsNullOrWhiteSpace(combinedText))
                    {
                        continue;
                    }

                    var firstId = window.First().Candidate.Id;
                    var lastId = window.Last().Candidate.Id;

                    // The id is derived from the first and last candidate ids, so the same span
                    // always gets the same id.
                    var id = $"paragraphcombo:{firstId}__{lastId}";

                    if (existingIds.Contains(id))
                    {
                        continue;
                    }

                    // The label shows newlines as " | " and is cut to 90 characters plus "..."; a
                    // 120-character block shows its first 90 characters.
                    var previewText = combinedText.Replace(Environment.NewLine, " | ");
                    if (previewText.Length > 90)
                    {
                        previewText = previewText.Substring(0, 90) + "...";
                    }

                    // New blocks are typed as Paragraph, but they are not combined again, because
                    // paragraphCandidates was built before the loop.
                    result.Add(new DocumentFieldCandidate
                    {
                        Id = id,
                        RawValue = combinedText,
                        DisplayLabel = $"Absatzblock {window.First().ParagraphIndex}-{window.Last().ParagraphIndex}: {previewText}",
                        SourceType = DocumentSourceType.Paragraph
                    });

                    existingIds.Add(id);
                }
            }

            return result;
        }
    }
}
