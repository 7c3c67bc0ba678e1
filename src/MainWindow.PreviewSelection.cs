/*
 * Lets the user drag a rectangle over the rendered PDF preview and links the marked area to a
 * document field candidate for the invoice field selected in the list. The three mouse handlers
 * share _isSelecting, _selectionStartScaled and _lastSelectionBaseRect, so a button-down must
 * start the drag before move and up do anything. On release the rectangle is converted to base
 * page coordinates and handed to HandleSelectionFinished. For customer address fields it first
 * tries to split a multi-line address block into several mappings at once. Otherwise it ranks
 * candidates by the text of the PDF words under the rectangle, falling back to pure rectangle
 * geometry, and then applies the top hit directly or lets the user choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using tab2bill.Models;
using tab2bill.Services;

using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfMessageBox = System.Windows.MessageBox;

namespace tab2bill;

// MainWindow – Non-Editor Interaction-Code (Preview-Overlay, Word-Zuordnung, Candidate-Finding)

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the PDF words under the selection, groups them into text lines and drops salutation
    /// lines. The first remaining line becomes the customer name and the last line matching the
    /// postal code pattern becomes postal code and city. The line just before that postal line
    /// becomes the street. Example: salutation, name line, street line, postal line gives name =
    /// name line and street = street line. Returns false without writing any mapping when the name
    /// or postal line finds no candidate, so the caller can fall back to normal matching.
    /// </summary>
    private bool TryDetectAndMapAddressBlockFromPdfSelection(WpfRect selectionBaseRect)
    {
        if (_currentPdfTextPage is null || _currentPdfTextPage.Words.Count == 0)
        {
            return false;
        }

        var selectedWords = GetSelectedPdfWords(selectionBaseRect);

        if (selectedWords.Count == 0)
        {
            return false;
        }

        // Salutations are removed before counting, so a block of only a salutation and one postal
        // line ends up below the two-line minimum.
        var lines = GroupPdfWordsIntoTextLines(selectedWords)
            .Where(l => !IsGermanSalutation(l))
            .ToList();

        if (lines.Count < 2)
        {
            return false;
        }

        // LastOrDefault picks the lowest matching line when several lines look like a postal code
        // line.
        var plzOrtLine = lines.LastOrDefault(l => GermanPostalCodeLineRegex.IsMatch(l.Trim()));

        if (plzOrtLine is null)
        {
            return false;
        }

        var nameLine = lines.First();

        // TakeWhile compares by text, so it stops at the first line whose text equals the postal
        // line.
        var linesBeforePostalCode = lines
            .TakeWhile(l => l != plzOrtLine)
            .ToList();

        // A street is only taken when at least two lines precede the postal line, so the name line
        // is never reused as the street.
        string? streetLine = linesBeforePostalCode.Count > 1 ? linesBeforePostalCode.Last() : null;

        var nameCandidate = FindCandidateMatchingText(nameLine);
        var postalCodeCandidate = FindCandidateMatchingText(plzOrtLine);
        var streetCandidate = streetLine is not null ? FindCandidateMatchingText(streetLine) : null;

        if (nameCandidate is null || postalCodeCandidate is null)
        {
            return false;
        }

        // Every mapping of the block stores the whole selection as PreviewRect, not the rectangle
        // of its own line.
        _mappingSession.SetMapping(new InvoiceFieldMapping
        {
            FieldKey = InvoiceFieldKey.CustomerName,
            CandidateId = nameCandidate.Id,
            ExtractionMode = ExtractionMode.FullText,
            PreviewRect = selectionBaseRect,
            SelectedPdfText = nameLine
        });

        // Postal code and city point to the same candidate and differ only in the extraction mode
        // that cuts their part out of the line.
        _mappingSession.SetMapping(new InvoiceFieldMapping
        {
            FieldKey = InvoiceFieldKey.CustomerPostalCode,
            CandidateId = postalCodeCandidate.Id,
            ExtractionMode = ExtractionMode.PostalCodeOnly,
            PreviewRect = selectionBaseRect,
            SelectedPdfText = plzOrtLine
        });

        _mappingSession.SetMapping(new InvoiceFieldMapping
        {
            FieldKey = InvoiceFieldKey.CustomerCity,
            CandidateId = postalCodeCandidate.Id,
            ExtractionMode = ExtractionMode.CityOnly,
            PreviewRect = selectionBaseRect,
            SelectedPdfText = plzOrtLine
        });

        // A street line that found no candidate leaves street and house number unmapped while
        // name, postal code and city are still set.
        if (streetCandidate is not null && streetLine is not null)
        {
            // When the street splits into name and number, one candidate feeds two fields;
            // otherwise the whole line is mapped as street text and no house number mapping is
            // written.
            if (InvoiceMappingEngine.TrySplitStreet(streetLine).HasValue)
            {
                _mappingSession.SetMapping(new InvoiceFieldMapping
                {
                    FieldKey = InvoiceFieldKey.CustomerStreet,
                    CandidateId = streetCandidate.Id,
                    ExtractionMode = ExtractionMode.StreetOnly,
                    PreviewRect = selectionBaseRect,
                    SelectedPdfText = streetLine
                });

                _mappingSession.SetMapping(new InvoiceFieldMapping
                {
                    FieldKey = InvoiceFieldKey.CustomerHouseNumber,
                    CandidateId = streetCandidate.Id,
                    ExtractionMode = ExtractionMode.HouseNumberOnly,
                    PreviewRect = selectionBaseRect,
                    SelectedPdfText = streetLine
                });
            }
            else
            {
                _mappingSession.SetMapping(new InvoiceFieldMapping
                {
                    FieldKey = InvoiceFieldKey.CustomerStreet,
                    CandidateId = streetCandidate.Id,
                    ExtractionMode = ExtractionMode.FullText,
                    PreviewRect = selectionBaseRect,
                    SelectedPdfText = streetLine
                });
            }
        }

        return true;
    }

    /// <summary>
    /// Compares after trimming and lower-casing. "herr" and "frau" must stand alone or be followed
    /// by a space, so words that merely begin with these letters do not count. "herrn", "sehr
    /// geehr" and "an " are plain prefixes.
    /// </summary>
    private static bool IsGermanSalutation(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var lower = text.Trim().ToLowerInvariant();

        return lower.StartsWith("herrn")
            || lower.StartsWith("herr ")
            || lower == "herr"
            || lower.StartsWith("frau ")
            || lower == "frau"
            || lower.StartsWith("sehr geehr")
            || lower.StartsWith("an ");
    }

    /// <summary>
    /// Starts a drag only in mapping mode, with a rendered page and a field chosen in the list;
    /// otherwise it shows a hint or does nothing.
    /// </summary>
    private void PreviewOverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsUseTemplateMode())
        {
            return;
        }

        if (_pdfBitmapSource is null)
        {
            return;
        }

        if (GetSelectedFieldItem() is null)
        {
            WpfMessageBox.Show(
                "Bitte zuerst links ein eRechnungsfeld auswählen.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        _isSelecting = true;
        // The start point stays in canvas (scaled) coordinates; conversion to base coordinates
        // happens on every move and on release.
        _selectionStartScaled = e.GetPosition(PreviewOverlayCanvas);
        _lastSelectionBaseRect = null;

        // Capturing the mouse keeps move and up events coming while the pointer leaves the canvas,
        // so the drag always ends in the up handler.
        PreviewOverlayCanvas.CaptureMouse();
        RedrawOverlay();
    }

    private void PreviewOverlayCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (IsUseTemplateMode())
        {
            return;
        }

        if (!_isSelecting)
        {
            return;
        }

        // Updates the live rectangle in base coordinates only for drawing; no matching happens
        // during the drag.
        var currentPoint = e.GetPosition(PreviewOverlayCanvas);
        var scaledRect = NormalizeRect(_selectionStartScaled, currentPoint);
        _lastSelectionBaseRect = ToBaseRect(scaledRect);

        RedrawOverlay();
    }

    private void PreviewOverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsUseTemplateMode())
        {
            return;
        }

        if (!_isSelecting)
        {
            return;
        }

        // The flag is reset and capture released before any early return, so a rejected selection
        // cannot leave the canvas captured.
        _isSelecting = false;
        PreviewOverlayCanvas.ReleaseMouseCapture();

        var endPoint = e.GetPosition(PreviewOverlayCanvas);
        var scaledRect = NormalizeRect(_selectionStartScaled, endPoint);
        var selectionBaseRect = ToBaseRect(scaledRect);

        // Selections smaller than 12 base units in either direction count as a click and are
        // discarded. Example: a 30 by 8 drag is cleared and nothing is mapped.
        if (selectionBaseRect.Width < 12 || selectionBaseRect.Height < 12)
        {
            _lastSelectionBaseRect = null;
            RedrawOverlay();
            return;
        }

        _lastSelectionBaseRect = selectionBaseRect;
        RedrawOverlay();

        HandleSelectionFinished(selectionBaseRect);
    }

    /// <summary>
    /// Chooses between the address block path and single-field candidate matching for the finished
    /// selection.
    /// </summary>
    private void HandleSelectionFinished(WpfRect selectionBaseRect)
    {
        var fieldItem = GetSelectedFieldItem();
        if (fieldItem is null)
        {
            return;
        }

        // The two-line check here counts lines before salutations are removed, so the block
        // detection can still return false; the method then falls through to normal candidate
        // matching.
        if (CustomerAddressFields.Contains(fieldItem.FieldKey)
            && _currentPdfTextPage is not null
            && _currentPdfTextPage.Words.Count > 0
            && GroupPdfWordsIntoTextLines(GetSelectedPdfWords(selectionBaseRect)).Count >= 2
            && TryDetectAndMapAddressBlockFromPdfSelection(selectionBaseRect))
        {
            // After a block mapping several fields change at once, so the invoice is rebuilt from
            // all current mappings instead of applying one candidate.
            ReapplyInvoiceFromCurrentMappings();
            return;
        }

        var matchedCandidates = FindBestCandidatesForSelection(selectionBaseRect, fieldItem.FieldKey);

        // SingleValueField-Filter (verhindert Fehlzuordnung zu Paragraph-Kandidaten)
        if (IsSingleValueField(fieldItem.FieldKey))
        {
            // The prefix test here is case-sensitive, while GetCombinedParagraphBonus tests the
            // same prefix ignoring case.
            matchedCandidates = matchedCandidates
                .Where(h => !h.Candidate.Id.StartsWith("paragraphcombo:", StringComparison.Ordinal))
                .ToList();
        }

        // Also reached when every hit was a paragraph candidate removed by the single-value
        // filter.
        if (matchedCandidates.Count == 0)
        {
            WpfMessageBox.Show(
                "Für diesen markierten Bereich konnte noch kein passender Word-Kandidat ermittelt werden.\n\nBitte den Bereich etwas größer oder präziser markieren.",
                "Keine passende Zuordnung",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (IsDirectMatch(matchedCandidates))
        {
            ApplyCandidateToField(fieldItem, matchedCandidates[0].Candidate);
            return;
        }

        var chosenCandidate = PromptUserToChooseCandidate(fieldItem, matchedCandidates);

        if (chosenCandidate is null)
        {
            return;
        }

        ApplyCandidateToField(fieldItem, chosenCandidate);
    }

    /// <summary>
    /// Fields not listed, such as DueText, keep paragraph candidates in their hit list.
    /// </summary>
    private static bool IsSingleValueField(InvoiceFieldKey key)
    {
        return key switch
        {
            InvoiceFieldKey.CustomerStreet => true,
            InvoiceFieldKey.CustomerHouseNumber => true,
            InvoiceFieldKey.CustomerPostalCode => true,
            InvoiceFieldKey.CustomerCity => true,
            InvoiceFieldKey.CustomerCountry => true,
            InvoiceFieldKey.SupplierName => true,
            InvoiceFieldKey.CustomerName => true,
            InvoiceFieldKey.InvoiceNumber => true,
            InvoiceFieldKey.InvoiceDate => true,
            InvoiceFieldKey.PerformanceDate => true,
            InvoiceFieldKey.PerformancePeriodStart => true,
            InvoiceFieldKey.PerformancePeriodEnd => true,
            InvoiceFieldKey.NetAmount => true,
            InvoiceFieldKey.VatAmount => true,
            InvoiceFieldKey.TotalAmount => true,
            InvoiceFieldKey.PrepaidAmount => true,
            _ => false
        };
    }

    /// <summary>
    /// Text-based matching wins whenever the page has words and at least one candidate passes its
    /// threshold; only then is the geometry-only ranking used.
    /// </summary>
    private List<CandidateMatchInfo> FindBestCandidatesForSelection(WpfRect selectionBaseRect, InvoiceFieldKey fieldKey)
    {
        if (_currentPdfTextPage is not null && _currentPdfTextPage.Words.Count > 0)
        {
            var pdfWordMatches = FindBestCandidatesUsingPdfWords(selectionBaseRect, fieldKey);

            if (pdfWordMatches.Count > 0)
            {
                return pdfWordMatches;
            }
        }

        return FindBestCandidatesUsingVisualRects(selectionBaseRect, fieldKey);
    }

    /// <summary>
    /// Scores each candidate by comparing its normalized raw value with the normalized text of the
    /// selected words. Containment bonuses, token overlap, field and source bonuses, amount and
    /// paragraph bonuses, a length penalty and the overlap with the candidate rectangle are all
    /// summed. Candidates scoring 0.8 or less are dropped.
    /// </summary>
    private List<CandidateMatchInfo> FindBestCandidatesUsingPdfWords(WpfRect selectionBaseRect, InvoiceFieldKey fieldKey)
    {
        var selectedWords = GetSelectedPdfWords(selectionBaseRect);

        if (selectedWords.Count == 0)
        {
            return new List<CandidateMatchInfo>();
        }

        var selectedText = string.Join(" ", selectedWords.Select(x => x.Text));
        var normalizedSelectedText = NormalizeForMatch(selectedText);

        if (string.IsNullOrWhiteSpace(normalizedSelectedText))
        {
            return new List<CandidateMatchInfo>();
        }

        // PrepaidAmount is not treated as an amount field here, so it gets no amount bonus.
        var isAmountField = fieldKey == InvoiceFieldKey.NetAmount
                            || fieldKey == InvoiceFieldKey.VatAmount
                            || fieldKey == InvoiceFieldKey.TotalAmount;

        var selectedAmountValue = isAmountField
            ? TryExtractAmountFromText(selectedText)
            : null;

        var matches = new List<CandidateMatchInfo>();

        foreach (var candidate in _currentCandidates)
        {
            var rawValue = candidate.RawValue ?? string.Empty;

            // 1) Inhaltliche Ähnlichkeit

            var normalizedCandidateValue = NormalizeForMatch(rawValue);

            if (string.IsNullOrWhiteSpace(normalizedCandidateValue))
            {
                continue;
            }

            // Example: identical normalized texts collect 10 + 6.5 + 4 = 20.5, because equal
            // strings also contain each other, plus the full token overlap of 4.3 and no length
            // penalty.
            double score = 0.0;

            bool exactMatch = normalizedCandidateValue == normalizedSelectedText;
            bool selectedContainsCandidate =
                normalizedSelectedText.Contains(normalizedCandidateValue);

            bool candidateContainsSelected =
                normalizedCandidateValue.Contains(normalizedSelectedText);

            if (exactMatch)
                score += 10.0;

            if (candidateContainsSelected)
                score += 6.5;

            if (selectedContainsCandidate)
                score += 4.0;

            score += GetTokenOverlapScore(normalizedSelectedText, normalizedCandidateValue);
            score += GetSourceTypeBonus(fieldKey, candidate.SourceType);
            score += GetFieldSpecificBonus(fieldKey, candidate);
            score += GetFieldLabelBonus(fieldKey, candidate);
            score += GetCombinedParagraphBonus(fieldKey, candidate, selectedWords);

            if (isAmountField)
            {
                score += GetAmountSelectionBonus(selectedAmountValue, candidate);
            }

            // Penalizes length mismatch symmetrically. Example: a 40-character candidate against a
            // 10-character selection gives |ln 4| ≈ 1.39, so 0.69 is subtracted; a 2.5-character
            // ratio the other way costs the same.
            var lengthPenalty = Math.Abs(Math.Log(
                normalizedCandidateValue.Length /
                (double)Math.Max(1, normalizedSelectedText.Length)));

            score -= lengthPenalty * 0.5;

            // 2) SICHERHEITSNETZ: zusätzlicher visual/rect-basierter Bonus

            var visualCandidate = _candidateVisuals
                .FirstOrDefault(x => x.Candidate.Id == candidate.Id);

            // Adds up to 6 for the share of the candidate rectangle covered by the selection.
            // Example: half of the candidate covered adds 3.
            if (visualCandidate is not null)
            {
                var intersection = WpfRect.Intersect(
                    selectionBaseRect,
                    visualCandidate.BaseRect);

                if (!intersection.IsEmpty &&
                    intersection.Width > 0 &&
                    intersection.Height > 0)
                {
                    var candidateArea = Math.Max(
                        1,
                        visualCandidate.BaseRect.Width * visualCandidate.BaseRect.Height);

                    var intersectionArea = intersection.Width * intersection.Height;

                    score += intersectionArea / candidateArea * 6.0;
                }
            }

            // Nachbar-Erkennung

            if (IsLikelyNeighborMatch(selectedWords, rawValue))
            {
                // IsLikelyNeighborMatch repeats the containment test on the same normalized texts,
                // so any containment also earns this extra 0.35.
                score += 0.35;
            }

            // The list may end up empty, which makes FindBestCandidatesForSelection use the
            // geometry ranking instead.
            if (score > 0.8)
            {
                matches.Add(new CandidateMatchInfo(candidate, score));
            }
        }

        // Ties in score are broken by display label, so the order is stable for equal scores.
        return matches
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Candidate.DisplayLabel)
            .ToList();
    }

    /// <summary>
    /// Ranks candidates only by how their rectangles relate to the selection. The candidate
    /// rectangle is grown by 4 units on each side just for the hit test, while areas and centers
    /// use the unmodified rectangle. Unlike the text path there is no minimum score, so any
    /// overlapping candidate is returned, even with a negative score.
    /// </summary>
    private List<CandidateMatchInfo> FindBestCandidatesUsingVisualRects(
        WpfRect selectionBaseRect,
        InvoiceFieldKey fieldKey)
    {
        var matches = new List<CandidateMatchInfo>();

        foreach (var candidateVisual in _candidateVisuals)
        {
            var candidateRect = candidateVisual.BaseRect;

            var grown = candidateRect;
            grown.Inflate(4.0, 4.0);

            var intersection = WpfRect.Intersect(selectionBaseRect, grown);

            if (intersection.IsEmpty ||
                intersection.Width <= 0 ||
                intersection.Height <= 0)
            {
                continue;
            }

            var previewArea = Math.Max(
                1.0,
                selectionBaseRect.Width * selectionBaseRect.Height);

            var candidateArea = Math.Max(
                1.0,
                candidateRect.Width * candidateRect.Height);

            var intersectionArea = intersection.Width * intersection.Height;

            var overlapPreview = intersectionArea / previewArea;
            var overlapCandidate = intersectionArea / candidateArea;

            // A candidate is skipped only when the overlap is below 10% of both the selection and
            // the candidate area.
            if (overlapPreview < 0.1 && overlapCandidate < 0.1)
            {
                continue;
            }

            // Width and height overlap are measured against the narrower and lower of the two
            // rectangles, so a small selection fully inside a large candidate still scores 1 here.
            var widthOverlapRatio =
                intersection.Width /
                Math.Max(
                    1.0,
                    Math.Min(selectionBaseRect.Width, candidateRect.Width));

            var heightOverlapRatio =
                intersection.Height /
                Math.Max(
                    1.0,
                    Math.Min(selectionBaseRect.Height, candidateRect.Height));

            var selectionCenter = new WpfPoint(
                selectionBaseRect.X + (selectionBaseRect.Width / 2.0),
                selectionBaseRect.Y + (selectionBaseRect.Height / 2.0));

            var candidateCenter = new WpfPoint(
                candidateRect.X + (candidateRect.Width / 2.0),
                candidateRect.Y + (candidateRect.Height / 2.0));

            // Center distances are divided by the page size and weigh little; with no known page
            // size they contribute 0.
            var dx = Math.Abs(selectionCenter.X - candidateCenter.X);
            var dy = Math.Abs(selectionCenter.Y - candidateCenter.Y);

            // Distanzen nur noch als kleine Bonus/Malus-Stabilisatoren

            var normalizedDx = _pdfBaseWidth <= 0 ? 0 : dx / _pdfBaseWidth;
            var normalizedDy = _pdfBaseHeight <= 0 ? 0 : dy / _pdfBaseHeight;

            // Example: a candidate four times the selection area gives ln 4 ≈ 1.39, minus 1.32
            // after weighting; the same holds for a selection four times the candidate.
            var areaRatioPenalty =
                Math.Abs(Math.Log(candidateArea / previewArea));

            var score =
                (overlapPreview * 3.8) +
                (overlapCandidate * 2.8) +
                (widthOverlapRatio * 2.4) +
                (heightOverlapRatio * 2.0) -
                (normalizedDx * 1.8) -
                (normalizedDy * 1.1) -
                (areaRatioPenalty * 0.95) +
                GetSourceTypeBonus(fieldKey, candidateVisual.Candidate.SourceType) +
                GetFieldSpecificBonus(fieldKey, candidateVisual.Candidate);

            if (candidateRect.Contains(selectionCenter))
            {
                score += 0.35;
            }

            if (selectionBaseRect.Contains(candidateCenter))
            {
                score += 0.25;
            }

            // Extra penalties for selections much smaller than the candidate, below 35% of its
            // area or below 45% of its width, favour candidates close to the marked size.
            if (previewArea < candidateArea * 0.35)
            {
                score -= 0.6;
            }

            if (selectionBaseRect.Width < candidateRect.Width * 0.45)
            {
                score -= 0.35;
            }

            matches.Add(new CandidateMatchInfo(candidateVisual.Candidate, score));
        }

        return matches
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Candidate.DisplayLabel)
            .ToList();
    }

    /// <summary>
    /// Applies only to candidates whose Id starts with "paragraphcombo:", ignoring case, and
    /// rewards them when the selection spans a similar number of lines. A single-line selection
    /// always gets -1.5.
    /// </summary>
    private double GetCombinedParagraphBonus(
        InvoiceFieldKey fieldKey,
        DocumentFieldCandidate candidate,
        List<PdfTextWord> selectedWords)
    {
        if (string.IsNullOrWhiteSpace(candidate.Id)
            || !candidate.Id.StartsWith("paragraphcombo:", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var selectedLineCount = EstimateSelectedLineCount(selectedWords);

        // The candidate's line count ignores blank lines and accepts CRLF, CR or LF breaks.
        var candidateLines = Regex.Split(candidate.RawValue ?? string.Empty, @"\r\n|\r|\n")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Count();

        // 👉 WICHTIG: bei Einzelzeile KEIN Paragraph-Bonus

        if (selectedLineCount <= 1)
        {
            return -1.5;
        }

        // Multi-Line → Paragraph sinnvoll

        if (selectedLineCount >= 2)
        {
            // Each line of difference costs 0.3. Example: 3 selected lines against a 5-line
            // paragraph gives 0.4, so 0.6 for CustomerName; a difference of four or more lines
            // turns the bonus into a penalty.
            var lineMatch = 1.0 - Math.Abs(candidateLines - selectedLineCount) * 0.3;

            return fieldKey switch
            {
                InvoiceFieldKey.CustomerName => 1.5 * lineMatch,
                _ when CustomerAddressFields.Contains(fieldKey) => 1.2 * lineMatch,
                _ => 0.3 * lineMatch,
            };
        }

        return 0;
    }

    /// <summary>
    /// Returns the first amount written with a comma and two decimals, with spaces removed, or
    /// null. Example: "Summe 1.812,88 EUR" gives "1.812,88", while "744" without decimals gives
    /// null.
    /// </summary>
    private string? TryExtractAmountFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var cleaned = text.Trim();

        // enge Spaces um Zahlen/Punkt/Komma entfernen
        cleaned = Regex.Replace(cleaned, AmountTextHelper.ThousandsGroupSpacePattern, "");
        // These two passes join a split separator such as "744 , 00" into "744,00" before
        // matching.
        cleaned = Regex.Replace(cleaned, @"(?<=\d)\s+(?=[\.,])", "");
        cleaned = Regex.Replace(cleaned, @"(?<=[\.,])\s+(?=\d)", "");

        // Beispiele: 744,00 | 1.812,88 | 1,00 | 744 , 00
        var match = Regex.Match(
            cleaned,
            @"\d{1,3}(?:[.\s]\d{3})*,\d{2}|\d+,\d{2}");

        if (!match.Success)
            return null;

        // Spaces may still serve as thousands separators inside the match, so they are stripped to
        // compare amounts as plain strings.
        var value = match.Value.Replace(" ", "");
        return value;
    }

    /// <summary>
    /// Compares the amount found in the selection with the one in the candidate text. Example:
    /// selection "12,88" and candidate "1.812,88" end alike and the candidate is longer, so +4.5;
    /// equal amounts give 0.75 + 0.25 = 1.0. Table cells get another 1.2, a candidate without an
    /// amount gets -0.5 and a shorter amount costs 1.0.
    /// </summary>
    private double GetAmountSelectionBonus(string? selectedAmount, DocumentFieldCandidate candidate)
    {
        if (string.IsNullOrWhiteSpace(selectedAmount))
            return 0;

        var candidateAmount = TryExtractAmountFromText(candidate.RawValue);

        if (string.IsNullOrWhiteSpace(candidateAmount))
            return -0.5;

        double bonus = 0;

        // Tabellenzelle bekommt etwas mehr Vertrauen bei Betragsfeldern
        if (candidate.SourceType == DocumentSourceType.TableCell)
            bonus += 1.2;

        // Exakter Betrag
        if (candidateAmount == selectedAmount)
            bonus += 0.75;

        if (candidateAmount.EndsWith(selectedAmount, StringComparison.Ordinal))
        {
            if (candidateAmount.Length > selectedAmount.Length)
                bonus += 4.5;

            else
                bonus += 0.25;
        }

        if (candidateAmount.Length < selectedAmount.Length)
            bonus -= 1.0;

        return bonus;
    }

    /// <summary>
    /// Lines are estimated by rounding the word top divided by 10, so nearby tops can fall into
    /// different bands. Example: Y 14 and Y 16 round to 1 and 2 and count as two lines.
    /// </summary>
    private int EstimateSelectedLineCount(List<PdfTextWord> words)
    {
        if (words.Count == 0)
            return 0;

        var distinctLines = words
            .GroupBy(w => Math.Round(w.PreviewRect.Y / 10.0))
            .ToList();

        return distinctLines.Count;
    }

    /// <summary>
    /// A word counts as selected when at least 20% of its area lies in the selection or it lies
    /// fully inside. Example: a 20 by 10 word with 30 units of overlap reaches 0.15 and is left out
    /// unless contained.
    /// </summary>
    private List<PdfTextWord> GetSelectedPdfWords(WpfRect selectionBaseRect)
    {
        if (_currentPdfTextPage is null || _currentPdfTextPage.Words.Count == 0)
        {
            return new List<PdfTextWord>();
        }

        var words = new List<PdfTextWord>();

        foreach (var word in _currentPdfTextPage.Words)
        {
            var intersection = WpfRect.Intersect(selectionBaseRect, word.PreviewRect);

            if (intersection.IsEmpty ||
                intersection.Width <= 0 ||
                intersection.Height <= 0)
            {
                continue;
            }

            var wordArea = Math.Max(1.0, word.PreviewRect.Width * word.PreviewRect.Height);
            var intersectionArea = intersection.Width * intersection.Height;

            var overlapRatio = intersectionArea / wordArea;

            if (overlapRatio < 0.2 && !selectionBaseRect.Contains(word.PreviewRect))
            {
                continue;
            }

            words.Add(word);
        }

        // Sorts into reading order by bands of 8 units, then X, then the extraction order.
        // Math.Round rounds halves to even, so Y 100 and Y 103 fall into bands 12 and 13.
        return words
            .OrderBy(x => Math.Round(x.PreviewRect.Y / 8.0))
            .ThenBy(x => x.PreviewRect.X)
            .ThenBy(x => x.OrderIndex)
            .ToList();
    }

    /// <summary>
    /// Makes texts comparable: lower case, single spaces, no spaces inside numbers and only
    /// letters, digits, space and . , : / - + kept. Example: "1 812 , 88 €" becomes "1812,88".
    /// </summary>
    private string NormalizeForMatch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        value = value.ToLowerInvariant();
        value = Regex.Replace(value, @"\s+", " ");

        // Leerzeichen innerhalb von Zahlen/Beträgen entfernen
        value = Regex.Replace(value, @"(?<=\d)\s+(?=\d)", "");
        value = Regex.Replace(value, @"(?<=\d)\s+(?=[\.,])", "");
        value = Regex.Replace(value, @"(?<=[\.,])\s+(?=\d)", "");

        // Removing symbols can leave double spaces, such as "a € b", so whitespace is collapsed
        // again before trimming.
        value = Regex.Replace(value, @"[^\p{L}\p{N}\.,:/\-\+ ]+", "");
        value = Regex.Replace(value, @"\s+", " ");

        return value.Trim();
    }

    /// <summary>
    /// Adds a fixed bonus when the candidate text contains a keyword typical for the field. Plain
    /// substring tests also hit inside longer words, for example "von" or "bis"; only "ag" is
    /// required to stand as a whole word.
    /// </summary>
    private double GetFieldLabelBonus(InvoiceFieldKey fieldKey, DocumentFieldCandidate candidate)
    {
        var text = NormalizeForMatch(candidate.RawValue ?? string.Empty);

        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return fieldKey switch
        {
            InvoiceFieldKey.SupplierName =>
                text.Contains("steuerberatung") || text.Contains("kanzlei") || text.Contains("gmbh") || Regex.IsMatch(text, @"\bag\b") ? 1.4 : 0,
            InvoiceFieldKey.CustomerName =>
                text.Contains("herrn") || text.Contains("frau") ? 0.8 : 0,
            InvoiceFieldKey.InvoiceNumber =>
                text.Contains("rechnungsnummer") ? 1.8 : 0,
            InvoiceFieldKey.InvoiceDate =>
                text.Contains("datum") || text.Contains("pl ") ? 0.6 : 0,
            InvoiceFieldKey.PerformanceDate =>
                text.Contains("leistungsdatum") || text.Contains("lieferdatum") || text.Contains("leistungszeitraum") || text.Contains("abrechnungszeitraum") ? 1.8 : 0,
            InvoiceFieldKey.PerformancePeriodStart =>
                text.Contains("leistungszeitraum") || text.Contains("abrechnungszeitraum") || text.Contains("von") || text.Contains("bis") ? 1.9 : 0,
            InvoiceFieldKey.PerformancePeriodEnd =>
                text.Contains("leistungszeitraum") || text.Contains("abrechnungszeitraum") || text.Contains("von") || text.Contains("bis") ? 1.9 : 0,
            InvoiceFieldKey.DueText =>
                text.Contains("zahlbar") || text.Contains("tage") || text.Contains("abzug") ? 1.4 : 0,
            InvoiceFieldKey.NetAmount =>
                text.Contains("zwischensumme") || text.Contains("netto") ? 1.8 : 0,
            InvoiceFieldKey.VatAmount =>
                text.Contains("umsatzsteuer") || text.Contains("mwst") || text.Contains("mehrwertsteuer") ? 2.0 : 0,
            InvoiceFieldKey.TotalAmount =>
                text.Contains("rechnungsendbetrag") || text.Contains("endbetrag") || text.Contains("gesamtbetrag") ? 2.4 : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Rewards shared space-separated tokens, weighting how much of the selection is covered more
    /// than how much of the candidate; the maximum is 4.3. Example: selection "rechnung nr 123"
    /// against candidate "nr 123" gives 2.5 × 2/3 + 1.8 × 1 ≈ 3.47.
    /// </summary>
    private double GetTokenOverlapScore(string selected, string candidate)
    {
        var selectedTokens = selected
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .ToHashSet();

        var candidateTokens = candidate
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .ToHashSet();

        if (selectedTokens.Count == 0 || candidateTokens.Count == 0)
        {
            return 0;
        }

        var commonCount = selectedTokens.Intersect(candidateTokens).Count();

        if (commonCount == 0)
        {
            return 0;
        }

        var selectedCoverage = commonCount / (double)selectedTokens.Count;
        var candidateCoverage = commonCount / (double)candidateTokens.Count;

        return (selectedCoverage * 2.5) + (candidateCoverage * 1.8);
    }

    /// <summary>
    /// Rebuilds the normalized selection text and is true when either normalized text contains the
    /// other; empty input on either side gives false.
    /// </summary>
    private bool IsLikelyNeighborMatch(List<PdfTextWord> selectedWords, string? candidateText)
    {
        if (selectedWords.Count == 0 || string.IsNullOrWhiteSpace(candidateText))
        {
            return false;
        }

        var normalizedSelected = NormalizeForMatch(string.Join(" ", selectedWords.Select(x => x.Text)));
        var normalizedCandidate = NormalizeForMatch(candidateText);

        if (string.IsNullOrWhiteSpace(normalizedSelected) || string.IsNullOrWhiteSpace(normalizedCandidate))
        {
            return false;
        }

        return normalizedSelected.Contains(normalizedCandidate)
            || normalizedCandidate.Contains(normalizedSelected);
    }
}
