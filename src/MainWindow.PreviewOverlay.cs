/*
 * Renders a PDF into one tall preview bitmap and draws WPF overlay shapes on a canvas above it, so
 * a user can see and pick which document text belongs to each invoice field.
 * RenderPdfDocumentBitmap stacks page renders into a single SkiaSharp bitmap and hands it to
 * ConvertSkBitmapToBitmapSource for WPF. BuildCandidateVisuals estimates a base-coordinate
 * rectangle for each candidate from the Word block structure and stores it in _candidateVisuals,
 * which DrawMappedRegion later searches. RedrawOverlay rebuilds the canvas from scratch on each
 * call, layering header, mapped region and user selection in that order. Separate helpers guess
 * customer address mappings from a name paragraph and group positioned PDF words into text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

using SkiaSharp;
using PDFtoImage;

using tab2bill.Models;
using tab2bill.Services;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// PdfPig opens the file only to read the page count. Each page is then rendered through
        /// PDFtoImage and kept as a copy, because the rendered bitmap is disposed by its using at
        /// the end of the iteration.
        /// </summary>
        private BitmapSource RenderPdfDocumentBitmap(string pdfFilePath)
        {
            using var pdf = PdfDocument.Open(pdfFilePath);

            var pageBitmaps = new List<SKBitmap>();

            try
            {
                for (var pageNumber = 0; pageNumber < pdf.NumberOfPages; pageNumber++)
                {
                    // Each page gets its own freshly opened stream starting at position zero,
                    // disposed when the iteration ends.
                    using var stream = File.OpenRead(pdfFilePath);

                    using var pageBitmap = Conversion.ToImage(
                        stream,
                        pageNumber);

                    pageBitmaps.Add(pageBitmap.Copy());
                }

                // A document with zero pages leaves nothing to compose, and a zero-height SKBitmap
                // would follow, so this case throws instead.
                if (pageBitmaps.Count == 0)
                {
                    throw new InvalidOperationException("Die PDF enthält keine renderbaren Seiten.");
                }

                var composedWidth = pageBitmaps.Max(x => x.Width);
                // Width is the widest page and height stacks all pages with a gap between
                // neighbours; for three pages of heights 800, 800 and 600 the height is 2200 plus
                // two PdfPageGap.
                var composedHeight = pageBitmaps.Sum(x => x.Height) + ((pageBitmaps.Count - 1) * PdfPageGap);

                using var composedBitmap = new SKBitmap(composedWidth, composedHeight, false);
                using var canvas = new SKCanvas(composedBitmap);

                // This grey shows only in the gaps, since each page area is painted white across
                // the full width below.
                canvas.Clear(new SKColor(244, 245, 247));

                var offsetY = 0;

                foreach (var pageBitmap in pageBitmaps)
                {
                    // The white band spans the full composed width, so a narrower page sits on
                    // white rather than on the grey gap colour.
                    using var whitePaint = new SKPaint { Color = SKColors.White };
                    canvas.DrawRect(
                        new SKRect(0, offsetY, composedWidth, offsetY + pageBitmap.Height),
                        whitePaint);

                    canvas.DrawBitmap(pageBitmap, 0, offsetY);

                    // Skipping the gap here keeps the next page aligned with the height reserved
                    // above.
                    offsetY += pageBitmap.Height + PdfPageGap;
                }

                canvas.Flush();

                // Conversion runs before composedBitmap and canvas are disposed at method exit.
                // The finally block still disposes every page copy if rendering or composition
                // throws.
                return ConvertSkBitmapToBitmapSource(composedBitmap);
            }
            finally
            {
                foreach (var page in pageBitmaps)
                {
                    page.Dispose();
                }
            }
        }

        /// <summary>
        /// Resets the preview to an empty 900 by 1200 surface with no image, no overlay shapes and
        /// the default selection text.
        /// </summary>
        private void ClearPreviewSurface()
        {
            PdfPreviewImage.Source = null;

            PreviewOverlayCanvas.Children.Clear();
            PreviewOverlayCanvas.Width = 900;
            PreviewOverlayCanvas.Height = 1200;

            PreviewPageSurface.Width = 900;
            PreviewPageSurface.Height = 1200;

            TxtSelectionInfo.Text = "Noch keine Auswahl";
        }

        /// <summary>
        /// Only shows the empty-state panel; nothing here hides it again.
        /// </summary>
        private void ShowEmptyState(string title, string text)
        {
            TxtEmptyTitle.Text = title;
            TxtEmptyText.Text = text;
            PreviewEmptyState.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// True only when a source path is set and the file still exists on disk.
        /// </summary>
        private bool HasPdfPreview()
        {
            return !string.IsNullOrWhiteSpace(_currentPdfSourcePath)
                   && File.Exists(_currentPdfSourcePath);
        }

        /// <summary>
        /// Round-trips through PNG in memory. OnLoad caching makes WPF read the whole stream during
        /// EndInit, so the image stays valid after the MemoryStream is disposed. Freeze makes it
        /// immutable and usable from other threads.
        /// </summary>
        private BitmapSource ConvertSkBitmapToBitmapSource(SKBitmap bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(data.ToArray());

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            return bitmapImage;
        }

        /// <summary>
        /// Clearing first means every early return below leaves no candidate visuals, so
        /// DrawMappedRegion then finds no candidate-based match.
        /// </summary>
        private void BuildCandidateVisuals()
        {
            _candidateVisuals.Clear();

            if (_currentWordReadResult?.Blocks == null || _currentWordReadResult.Blocks.Count == 0)
            {
                return;
            }

            if (_pdfBaseWidth <= 0 || _pdfBaseHeight <= 0)
            {
                return;
            }

            // ToDictionary throws on a duplicate Id, so candidate Ids must be unique here.
            var byId = _currentCandidates.ToDictionary(x => x.Id, x => x);

            // Annäherung:
            // Wir verteilen die in Word gefundenen Blöcke gewichtet auf die Seitenhöhe,
            // weil wir im WordReadResult zwar Reihenfolge und Strukturindizes haben,
            // aber noch keine exakten PDF-Koordinaten pro Block.

            var marginLeft = Math.Max(40, _pdfBaseWidth * 0.06);
            // Each margin is a share of the base size with a floor; for a base width of 600, 6
            // percent is 36, so the floor of 40 is used.
            var marginRight = Math.Max(40, _pdfBaseWidth * 0.06);
            var marginTop = Math.Max(50, _pdfBaseHeight * 0.07);
            var marginBottom = Math.Max(40, _pdfBaseHeight * 0.05);
            var blockGap = Math.Max(12, _pdfBaseHeight * 0.008);

            // The floors keep the content area at least 100 by 200 even when margins eat most of a
            // small page.
            var inner = new Rect(
                marginLeft,
                marginTop,
                Math.Max(100, _pdfBaseWidth - marginLeft - marginRight),
                Math.Max(200, _pdfBaseHeight - marginTop - marginBottom));

            // Weights set each block's share of height: a paragraph counts 0.95, a table 0.3 plus
            // 0.85 per row with a minimum of 1. A four-row table weighs 0.3 + 3.4 = 3.7. Blocks of
            // any other type add no weight.
            var totalWeight = 0.0;

            foreach (var block in _currentWordReadResult.Blocks)
            {
                if (block.BlockType == WordDocumentBlockType.Paragraph)
                {
                    totalWeight += 0.95;
                }
                else if (block.BlockType == WordDocumentBlockType.Table && block.Table != null)
                {
                    totalWeight += 0.3 + Math.Max(1, block.Table.Rows.Count * 0.85);
                }
            }

            if (totalWeight <= 0)
            {
                return;
            }

            // Height of one weight unit after subtracting a gap between every pair of blocks,
            // including blocks of other types. For inner height 1000, gap 12 and two paragraphs
            // plus a four-row table: (1000 - 24) / 5.6 ≈ 174.3.
            var slotHeight = (inner.Height - ((_currentWordReadResult.Blocks.Count - 1) * blockGap)) / totalWeight;

            var y = inner.Top;

            foreach (var block in _currentWordReadResult.Blocks)
            {
                if (block.BlockType == WordDocumentBlockType.Paragraph)
                {
                    // The key must match the Id format used for paragraph candidates, or the
                    // paragraph gets no visual.
                    var candidateId = $"paragraph:{block.BlockIndex}";
                    if (byId.TryGetValue(candidateId, out var candidate))
                    {
                        // The paragraph rectangle is sized inside 80 percent of one slot starting
                        // at the current y.
                        var rect = EstimateParagraphRect(candidate, inner, y, slotHeight * 0.8);
                        _candidateVisuals.Add(new CandidateVisualInfo(candidate, rect));
                    }

                    // y advances even when no candidate matched, so later blocks keep their
                    // estimated positions.
                    y += slotHeight + blockGap;
                    continue;
                }

                if (block.BlockType == WordDocumentBlockType.Table && block.Table != null)
                {
                    var tableRows = block.Table.Rows;

                    // kleiner Knick / Abstand vor Tabelle
                    y += slotHeight * 0.3;

                    // Each row gets 0.88 of a slot, and its drawn boxes use 78 percent of that,
                    // leaving space between rows.
                    var rowHeight = (slotHeight * 0.88);

                    foreach (var row in tableRows)
                    {
                        // A row visual spans the full content width so it can be picked as a
                        // whole.
                        var rowKey = $"table:{block.Table.TableIndex}:row:{row.RowIndex}";
                        var rowRect = new Rect(inner.Left, y, inner.Width, rowHeight * 0.78);

                        if (byId.TryGetValue(rowKey, out var rowCandidate))
                        {
                            _candidateVisuals.Add(new CandidateVisualInfo(rowCandidate, rowRect));
                        }

                        // Columns split the width evenly; with width 480 and three cells, each is
                        // 160 wide. Cell 1 then starts 164 from the left edge and is 152 wide
                        // after the 4-unit insets.
                        var colCount = Math.Max(1, row.Cells.Count);
                        var cellWidth = inner.Width / colCount;

                        foreach (var cell in row.Cells)
                        {
                            var cellKey = $"table:{block.Table.TableIndex}:row:{row.RowIndex}:cell:{cell.ColumnIndex}";
                            if (!byId.TryGetValue(cellKey, out var cellCandidate))
                            {
                                continue;
                            }

                            // Insets of 4 horizontally and 2 vertically keep cell boxes inside the
                            // row box, with a minimum size of 20 so tiny rows stay visible.
                            var rect = new Rect(
                                inner.Left + (cell.ColumnIndex * cellWidth) + 4,
                                y + 2,
                                Math.Max(20, cellWidth - 8),
                                Math.Max(20, (rowHeight * 0.78) - 4));

                            _candidateVisuals.Add(new CandidateVisualInfo(cellCandidate, rect));
                        }

                        y += rowHeight;
                    }

                    // The gap is added once after the last row, matching the gap counted per block
                    // when computing slotHeight.
                    y += blockGap;
                }
            }
        }

        /// <summary>
        /// The slotHeight received here is already 80 percent of a block slot. Height is clamped to
        /// 26–52 and centred in that slot. Width comes from a character-based estimate clamped to
        /// 16–72 percent of the content width, then placed using a text-dependent anchor factor.
        /// </summary>
        private Rect EstimateParagraphRect(DocumentFieldCandidate candidate, Rect inner, double y, double slotHeight)
        {
            var text = (candidate.RawValue ?? string.Empty).Trim();

            var wordCount = Regex.Matches(text, @"\S+").Count;
            var estimatedFontSize = slotHeight;

            // Textbreite grob aus Zeichenlänge ableiten
            var estimatedTextWidth = GetEstimatedTextWidth(text);

            // untere / mittlere Werte dürfen nicht wie Headline behandelt werden
            var maxAllowedWidth = inner.Width * 0.72;
            var minAllowedWidth = inner.Width * 0.16;

            // For "Kundennummer" in a content width of 500: the estimate is 128, inside the 80–360
            // range, so it stays 128.
            estimatedTextWidth = Math.Clamp(estimatedTextWidth, minAllowedWidth, maxAllowedWidth);

            var height = Math.Clamp(estimatedFontSize, 26.0, 52.0);

            // nicht linksbündig festsetzen, sondern je nach Feldart ziehen
            var xFactor = GetHorizontalAnchorFactor(text);
            // The anchor factor spreads the free space; for "Kundennummer" the factor 0.18 gives
            // left + (500 - 128) × 0.18 ≈ left + 67.
            var x = inner.Left + ((inner.Width - estimatedTextWidth) * xFactor);

            // nie rechts rausschießen
            x = Math.Clamp(x, inner.Left, inner.Right - estimatedTextWidth);

            // bei sehr kurzen Werten (z. B. Datum, Kundennummer, Rechnungsnummer)
            // Breite begrenzen
            if (wordCount <= 2 && text.Length <= 18)
            {
                // Short values of at most two words and 18 characters are capped at 28 percent of
                // the width. x is clamped again because the width may have changed.
                estimatedTextWidth = Math.Min(estimatedTextWidth, inner.Width * 0.28);
                x = Math.Clamp(x, inner.Left, inner.Right - estimatedTextWidth);
            }

            // With a slot below 26 the clamped height exceeds the slot, and the negative offset
            // makes the rectangle start above y.
            return new Rect(
                x,
                y + ((slotHeight - height) / 2.0),
                estimatedTextWidth,
                height);
        }

        /// <summary>
        /// Linear estimate from character counts, with extra width per uppercase letter and digit;
        /// "Kundennummer" gives 40 + 12 × 7.2 + 1 × 1.6 = 128. Blank text falls back to 120.
        /// </summary>
        private double GetEstimatedTextWidth(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 120;
            }

            // grober Pixel-Schätzer für PDF-Textbreite
            // z. B. "Kundennummer"
            var length = text.Length;
            var uppercaseCount = text.Count(char.IsUpper);
            var digitCount = text.Count(char.IsDigit);

            return 40
                   + (length * 7.2)
                   + (uppercaseCount * 1.6)
                   + (digitCount * 0.8);
        }

        /// <summary>
        /// Returns 0 for left-aligned to 1 for right-aligned. Checks run in order and the first
        /// match wins, so text starting with "Rechnung" gets 0.62 even if it also contains a date.
        /// </summary>
        private double GetHorizontalAnchorFactor(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0.05;
            }

            text = text.Trim();

            // Adresszeile / Kommunikationsdaten meist eher rechts
            if (Regex.IsMatch(text, @"^(Tel\.?|Fax|Mobil|E-Mail|Mail|Web)\b", RegexOptions.IgnoreCase))
            {
                return 0.72;
            }

            // Rechnungskopf / Datum / Rechnungsnummer eher rechter Seitenbereich
            if (Regex.IsMatch(text, @"^(Rechnungsnummer|Rechnung|Datum|PL)\b", RegexOptions.IgnoreCase))
            {
                return 0.62;
            }

            // Datum im Header eher rechts
            if (Regex.IsMatch(text, @"\b\d{1,2}\.\d{1,2}\.\d{2,4}\b"))
            {
                return 0.68;
            }

            // typische kurze Wertfelder wie Kundennummer / Rechnungs-Nr.
            if (text.Length <= 20 && !text.Contains(' '))
            {
                // A single token of up to 20 characters, such as a number, gets a slight right
                // shift.
                return 0.18;
            }

            return 0.05;
        }

        /// <summary>
        /// Children are drawn in the order added, so the selection rectangle sits above the mapped
        /// region and both sit above the header. Without a rendered bitmap the canvas stays empty.
        /// </summary>
        private void RedrawOverlay()
        {
            PreviewOverlayCanvas.Children.Clear();

            if (_pdfBitmapSource == null)
            {
                TxtSelectionInfo.Text = "Noch keine Auswahl";
                return;
            }

            DrawOverlayHeader();
            DrawMappedRegion();
            DrawSelectionRectangle();

            TxtSelectionInfo.Text = !_lastSelectionBaseRect.HasValue
                ? "Noch keine Auswahl"
                : "Auswahl vorhanden";
        }

        /// <summary>
        /// The header sits at 14,14 in canvas coordinates. Disabling hit testing lets mouse drags
        /// over it reach the canvas for selection.
        /// </summary>
        private void DrawOverlayHeader()
        {
            var selected = GetSelectedFieldItem();
            var title = selected == null
                ? "Kein Feld gewählt"
                : $"Aktives Feld: {selected.DisplayName}";

            var headerBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 185, 192)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                IsHitTestVisible = false
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Mit gedrückter linker Maustaste einen Bereich aufziehen.",
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Brushes.DimGray
            });

            headerBorder.Child = panel;

            Canvas.SetLeft(headerBorder, 14);
            Canvas.SetTop(headerBorder, 14);
            PreviewOverlayCanvas.Children.Add(headerBorder);
        }

        /// <summary>
        /// A stored PreviewRect takes precedence over a candidate reference. Otherwise the
        /// candidate's estimated rectangle from _candidateVisuals is used, which needs
        /// BuildCandidateVisuals to have run for the current document. Both rectangles are in base
        /// coordinates and go through ScaleRect before drawing.
        /// </summary>
        private void DrawMappedRegion()
        {
            var item = GetSelectedFieldItem();
            if (item == null)
            {
                return;
            }

            var mapping = _mappingSession.GetMapping(item.FieldKey);
            if (mapping == null)
            {
                return;
            }

            if (mapping.PreviewRect.HasValue)
            {
                DrawRect(
                    ScaleRect(mapping.PreviewRect.Value),
                    Color.FromArgb(60, 40, 167, 69),
                    Brushes.ForestGreen,
                    2,
                    string.IsNullOrWhiteSpace(mapping.SelectedPdfText)
                        ? $"{item.DisplayName} zugeordnet"
                        : $"{item.DisplayName} → {mapping.SelectedPdfText}");

                return;
            }

            if (string.IsNullOrWhiteSpace(mapping.CandidateId))
            {
                return;
            }

            var match = _candidateVisuals.FirstOrDefault(x => x.Candidate.Id == mapping.CandidateId);
            if (match == null)
            {
                return;
            }

            DrawRect(
                ScaleRect(match.BaseRect),
                Color.FromArgb(60, 40, 167, 69),
                Brushes.ForestGreen,
                2,
                $"{item.DisplayName} → {match.Candidate.DisplayLabel}");
        }

        /// <summary>
        /// The last selection is drawn dashed in blue with a lighter fill, so it stays
        /// distinguishable from the green mapped region.
        /// </summary>
        private void DrawSelectionRectangle()
        {
            if (!_lastSelectionBaseRect.HasValue)
            {
                return;
            }

            var scaled = ScaleRect(_lastSelectionBaseRect.Value);

            DrawRect(
                scaled,
                Color.FromArgb(35, 0, 120, 215),
                Brushes.DodgerBlue,
                2,
                null,
                new DoubleCollection { 4, 3 });
        }

        /// <summary>
        /// Width and height are raised to at least 1 so degenerate rectangles still appear. Shapes
        /// are not hit-testable, so they never intercept the user's drag.
        /// </summary>
        private void DrawRect(Rect rect, Color fillColor, Brush stroke, double thickness, string? label, DoubleCollection? dashArray = null)
        {
            var shape = new Rectangle
            {
                Width = Math.Max(1, rect.Width),
                Height = Math.Max(1, rect.Height),
                Fill = new SolidColorBrush(fillColor),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeDashArray = dashArray,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(shape, rect.X);
            Canvas.SetTop(shape, rect.Y);
            PreviewOverlayCanvas.Children.Add(shape);

            if (!string.IsNullOrWhiteSpace(label))
            {
                // The label badge reuses the stroke brush as its background, so it matches the
                // rectangle's outline colour.
                var badge = new Border
                {
                    Background = stroke,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 3, 6, 3),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = label,
                        Foreground = Brushes.White,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }
                };

                Canvas.SetLeft(badge, rect.X);
                // The badge sits 26 above the rectangle but is clamped at 0, so labels for
                // rectangles near the top stay on the canvas.
                Canvas.SetTop(badge, Math.Max(0, rect.Y - 26));
                PreviewOverlayCanvas.Children.Add(badge);
            }
        }

        /// <summary>
        /// Infers customer address fields from paragraph order after the name paragraph, using the
        /// "paragraph:N" Id scheme. Returns without changes when the name candidate has no
        /// paragraph index or no postal line follows.
        /// </summary>
        private void TryAutoMapCustomerAddressFromNameCandidate(DocumentFieldCandidate nameCandidate)
        {
            var nameParagraphIndex = TryGetParagraphIndex(nameCandidate.Id);
            if (!nameParagraphIndex.HasValue)
            {
                return;
            }

            var effectiveNameIndex = nameParagraphIndex.Value;

            // Anrede etwas abfangen:
            // Sollte eine gefundene "Name" eigentlich nur "Herr" / "Frau" sein,
            // dann versuchen wir das Namensfeld im folgenden Absatz zu setzen.
            if (IsGermanSalutation(nameCandidate.RawValue))
            {
                // When the name is only a salutation, the next paragraph becomes the customer
                // name, and the address search starts after it.
                var followingNameCandidate = _currentCandidates.FirstOrDefault(x => x.Id == $"paragraph:{effectiveNameIndex + 1}");
                if (followingNameCandidate == null)
                {
                    return;
                }

                _mappingSession.SetMapping(new InvoiceFieldMapping
                {
                    FieldKey = InvoiceFieldKey.CustomerName,
                    CandidateId = followingNameCandidate.Id,
                    ExtractionMode = ExtractionMode.FullText,
                    SelectedPdfText = followingNameCandidate.RawValue
                });

                effectiveNameIndex += 1;
            }

            var followingParagraphs = new List<DocumentFieldCandidate>();

            // Looks at up to 12 following paragraph Ids; Ids without a candidate are skipped, so
            // gaps in numbering are tolerated.
            for (var i = 1; i <= 12; i++)
            {
                var candidate = _currentCandidates.FirstOrDefault(x => x.Id == $"paragraph:{effectiveNameIndex + i}");
                if (candidate == null)
                {
                    continue;
                }

                followingParagraphs.Add(candidate);
            }

            if (followingParagraphs.Count == 0)
            {
                return;
            }

            // The first paragraph matching the postal code pattern is treated as the postal code
            // and city line.
            var plzOrt = followingParagraphs.FirstOrDefault(c =>
                GermanPostalCodeLineRegex.IsMatch(c.RawValue?.Trim() ?? string.Empty));

            if (plzOrt == null)
            {
                return;
            }

            // The street is the last non-salutation paragraph before that line; with paragraphs 6
            // and 7 before a postal line at 8, paragraph 7 is chosen.
            var streetParagraphs = followingParagraphs
                .TakeWhile(c => c.Id != plzOrt.Id)
                .ToList();

            var streetCandidate = streetParagraphs
                .LastOrDefault(c => !IsGermanSalutation(c.RawValue));

            // Postal code and city both point to the same candidate and differ only by extraction
            // mode.
            _mappingSession.SetMapping(new InvoiceFieldMapping
            {
                FieldKey = InvoiceFieldKey.CustomerPostalCode,
                CandidateId = plzOrt.Id,
                ExtractionMode = ExtractionMode.PostalCodeOnly,
                SelectedPdfText = plzOrt.RawValue
            });

            _mappingSession.SetMapping(new InvoiceFieldMapping
            {
                FieldKey = InvoiceFieldKey.CustomerCity,
                CandidateId = plzOrt.Id,
                ExtractionMode = ExtractionMode.CityOnly,
                SelectedPdfText = plzOrt.RawValue
            });

            if (streetCandidate != null)
            {
                // Street and house number are mapped only when the street text can be split;
                // otherwise neither is set.
                var streetResult = InvoiceMappingEngine.TrySplitStreet(streetCandidate.RawValue);
                if (streetResult.HasValue)
                {
                    _mappingSession.SetMapping(new InvoiceFieldMapping
                    {
                        FieldKey = InvoiceFieldKey.CustomerStreet,
                        CandidateId = streetCandidate.Id,
                        ExtractionMode = ExtractionMode.StreetOnly,
                        SelectedPdfText = streetCandidate.RawValue
                    });

                    _mappingSession.SetMapping(new InvoiceFieldMapping
                    {
                        FieldKey = InvoiceFieldKey.CustomerHouseNumber,
                        CandidateId = streetCandidate.Id,
                        ExtractionMode = ExtractionMode.HouseNumberOnly,
                        SelectedPdfText = streetCandidate.RawValue
                    });
                }
            }
        }

        /// <summary>
        /// Greedy line grouping: words sorted by top, then left, join the current line while their
        /// top stays within a tolerance of the line's average top.
        /// </summary>
        private static List<string> GroupPdfWordsIntoTextLines(List<PdfTextWord> words)
        {
            if (words.Count == 0)
            {
                return [];
            }

            var ordered = words
                .OrderBy(w => w.PreviewRect.Top)
                .ThenBy(w => w.PreviewRect.Left)
                .ToList();

            var groups = new List<List<PdfTextWord>>();
            var current = new List<PdfTextWord> { ordered[0] };

            for (var i = 1; i < ordered.Count; i++)
            {
                var word = ordered[i];

                var currentAverageTop = current.Average(x => x.PreviewRect.Top);
                var currentAverageHeight = current.Average(x => x.PreviewRect.Height);
                // With an average height of 10 the tolerance is 6.5, so a word at top 105 joins a
                // line averaging 100 while one at 108 starts a new line.
                var tolerance = Math.Max(4.0, currentAverageHeight * 0.65);

                if (Math.Abs(word.PreviewRect.Top - currentAverageTop) <= tolerance)
                {
                    current.Add(word);
                    continue;
                }

                // Because words arrive sorted by top, a closed group is never reopened.
                groups.Add(current);
                current = new List<PdfTextWord> { word };
            }

            groups.Add(current);

            // Words are reordered left to right inside each line; null text becomes empty, and
            // lines that end up blank are dropped.
            return groups
                .Select(group => string.Join(
                    " ",
                    group.OrderBy(w => w.PreviewRect.Left).Select(w => w.Text ?? "")))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
        }
    }
}
