/*
 * Builds the editable table-mapping cards from the current invoice, guards against a PDF and Word
 * document that may not belong together, and loads and renders the PDF preview.
 * BuildTableMappingUi creates one card per table mapping and stores its controls in
 * _tableMappingControls, keyed by table index, so the user's choices can be read back later. The
 * controls only carry the model's initial values, and nothing here writes changes back to the
 * model. LoadPdfPreview resets the cached preview fields and forces RenderDocumentPreview to
 * re-render the bitmap and re-read the PDF words into _currentPdfTextPage. Only after that does it
 * run the mismatch check, which searches those words for the invoice number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Services;

namespace tab2bill;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole mapping panel from scratch on every call instead of updating existing
    /// cards, so it is safe to call again after a new invoice is loaded.
    /// </summary>
    private void BuildTableMappingUi()
    {
        // The visual panel and the control dictionary are cleared together so that they stay in
        // step; otherwise entries for tables of a previous invoice would remain readable.
        PnlTableMappings.Children.Clear();
        _tableMappingControls.Clear();

        var invoice = _currentInvoice;
        // With no invoice or no table mappings, both the panel and the dictionary stay empty.
        if (invoice == null || invoice.TableMappings.Count == 0)
            return;

        // Cards appear in ascending TableIndex order; if two mappings shared a TableIndex, both
        // cards would be shown but the dictionary would keep only the later control set.
        foreach (var tableMapping in invoice.TableMappings.OrderBy(x => x.TableIndex))
        {
            var controls = new TableMappingControlSet();
            // The control set is registered before its properties are filled; the assignments
            // below complete it within this same call. With a single table the position checkbox
            // is never assigned here.
            _tableMappingControls[tableMapping.TableIndex] = controls;

            // Each table gets its own bordered card; the 10-unit bottom margin spaces consecutive
            // cards.
            var border = new Border
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E5E5")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10),
                Background = Brushes.White
            };

            var panel = new StackPanel();
            border.Child = panel;

            panel.Children.Add(new TextBlock
            {
                Text = tableMapping.TableTitle,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Only show the checkbox when there are multiple tables — with a
            // single table it's always the position table, no choice needed.
            if (invoice.TableMappings.Count > 1)
            {
                // Horizontal row holding the position-table checkbox with its help button beside
                // it.
                var isPositionRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 6, 0, 6)
                };

                // Starts from the model's IsPositionTable flag, so a rebuild reflects the stored
                // choice.
                controls.IsPositionTableCheckBox = new CheckBox
                {
                    Content = "Diese Tabelle für Rechnungspositionen verwenden",
                    IsChecked = tableMapping.IsPositionTable,
                    VerticalAlignment = VerticalAlignment.Center
                };

                isPositionRow.Children.Add(controls.IsPositionTableCheckBox);

                var positionHelpBtn = new Button
                {
                    Content = "?",
                    Width = 18,
                    Height = 18,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Padding = new Thickness(0),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb(230, 247, 249)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                    Cursor = System.Windows.Input.Cursors.Help,
                    ToolTip = "Klicken für Erklärung"
                };
                // Each click opens a fresh help popup; the text is fixed and does not depend on
                // the table.
                positionHelpBtn.Click += (_, __) =>
                    ShowHelpPopup(
                        "Hilfe – Positionstabelle",
                        "Das Word-Dokument enthält mehrere Tabellen. tab2bill muss wissen, welche davon die eigentlichen Rechnungspositionen enthält.\n\n" +
                        "─────────────────────────────────\n\n" +
                        "Diese Checkbox setzen, wenn in der Tabelle Ihre Rechnungspositionen (Beschreibung, Menge, Einzelpreis, Gesamtbetrag) stehen.\n\n" +
                        "Nicht setzen bei Hilfstabellen wie z. B.:\n" +
                        "  • Anschriftskopf (Name, Straße, PLZ, Ort)\n" +
                        "  • Rechnungsmetadaten (Rechnungsnummer, Datum, Kundennummer)\n" +
                        "  • Summenübersicht am Ende der Rechnung\n" +
                        "  • Steuerübersicht oder Kontaktdaten-Boxen\n\n" +
                        "─────────────────────────────────\n\n" +
                        "Regel: Mindestens eine Tabelle muss als Positionstabelle markiert sein, damit Rechnungspositionen erzeugt werden. Sind mehrere markiert, werden alle zusammengeführt.\n\n" +
                        "Bei Rechnungen mit nur einer Tabelle wird die Auswahl ausgeblendet — die einzige Tabelle ist dann automatisch die Positionstabelle.");
                // The help button is added after the checkbox, so it sits to the right of it.
                isPositionRow.Children.Add(positionHelpBtn);

                panel.Children.Add(isPositionRow);
            }

            // Unlike the position checkbox, the column-roles help button is shown for every table,
            // including when there is only one.
            var columnsHelpBtn = new Button
            {
                Content = "ℹ Was bedeuten die Spaltenrollen?",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 8),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromRgb(238, 244, 247)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                Cursor = System.Windows.Input.Cursors.Help
            };
            columnsHelpBtn.Click += (_, __) =>
                ShowHelpPopup(
                    "Hilfe – Spaltenrollen im Tabellen-Mapping",
                    "Jede Spalte der Word-Tabelle muss einer Rolle zugeordnet werden, damit die App weiß, was in dieser Spalte steht.\n\n" +
                    "─────────────────────────────────\n\n" +
                    "Ignorieren\n" +
                    "    Spalte wird beim Export weggelassen (z. B. eine Pos.-Nr. oder leere Hilfsspalte).\n\n" +
                    "Beschreibung\n" +
                    "    Die Bezeichnung der Leistung oder des Artikels. Pflicht.\n" +
                    "    Beispiel: \"Buchführungsarbeiten 2026\"\n\n" +
                    "Menge\n" +
                    "    Die Anzahl der Einheiten. Wenn leer und Default = 1 aktiv, wird 1 verwendet.\n" +
                    "    Beispiel: 2, 1, 0,5\n\n" +
                    "Mengeneinheit\n" +
                    "    Die EINHEIT der Menge (NICHT die Anzahl!). XRechnung-Pflicht.\n" +
                    "    Beispiel: \"Std\", \"Stk\", \"kg\" → wird in UN/ECE-Codes übersetzt (HUR, H87, KGM …).\n" +
                    "    Wenn die Tabelle keine eigene Einheits-Spalte hat: oben \"Default-Mengeneinheit\" setzen.\n\n" +
                    "Einzelpreis\n" +
                    "    Preis pro Einheit (netto). Optional, wird sonst aus Gesamt/Menge errechnet.\n" +
                    "    Beispiel: 100,00\n\n" +
                    "Gesamt\n" +
                    "    Die Zeilensumme (netto). Pflicht. Wird gegen den Nettobetrag der Rechnung gegengeprüft.\n" +
                    "    Beispiel: 200,00\n\n" +
                    "Steuer\n" +
                    "    Steuersatz für diese Position in Prozent. Wenn leer wird der \"Default-Steuersatz\" verwendet.\n" +
                    "    Beispiel: 19, 7, 0\n\n" +
                    "Zusatzinformation\n" +
                    "    Beliebiger Begleittext (Datum, Notiz, § etc.). Wird der Beschreibung im XML angehängt.\n\n" +
                    "─────────────────────────────────\n\n" +
                    "Tipp: Spalten, die für die Rechnung keinen Mehrwert haben, einfach auf \"Ignorieren\" setzen.");
            panel.Children.Add(columnsHelpBtn);

            // Column rows
            foreach (var col in tableMapping.Columns.OrderBy(x => x.ColumnIndex))
            {
                // One grid per source column, added to the card in ascending ColumnIndex order.
                var row = new Grid
                {
                    Margin = new Thickness(0, 4, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                // Layout is 40 px for the index, 130 px for the header, the remaining width (star)
                // for the sample value, and 180 px for the role picker. Only the sample column
                // grows when the window is resized.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });

                // ColumnIndex is zero-based, so it is shown one-based: index 0 is labelled "#1".
                var colLabel = new TextBlock
                {
                    Text = $"#{col.ColumnIndex + 1}",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(colLabel, 0);
                row.Children.Add(colLabel);

                // Blank or whitespace-only headers get a placeholder. The tooltip repeats the text
                // so that a header cut off by the 130 px width can still be read in full.
                var headerLabel = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(col.HeaderText) ? "(ohne Header)" : col.HeaderText,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeights.Medium,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = string.IsNullOrWhiteSpace(col.HeaderText) ? "(ohne Header)" : col.HeaderText
                };
                Grid.SetColumn(headerLabel, 1);
                row.Children.Add(headerLabel);

                // A blank sample value is shown as "-", so an empty cell is visibly different from
                // a missing row.
                var sampleLabel = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(col.SampleValue) ? "-" : col.SampleValue,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(8, 0, 8, 0),
                    ToolTip = string.IsNullOrWhiteSpace(col.SampleValue) ? "-" : col.SampleValue
                };
                Grid.SetColumn(sampleLabel, 2);
                row.Children.Add(sampleLabel);

                // SelectedValuePath "Role" makes SelectedValue the role itself, so setting it to
                // col.Role preselects the stored role. If no option carries that role, nothing is
                // selected.
                var roleComboBox = new ComboBox
                {
                    ItemsSource = GetTableColumnRoleOptions(),
                    DisplayMemberPath = "DisplayName",
                    SelectedValuePath = "Role",
                    SelectedValue = col.Role,
                    Width = 180,
                    MinWidth = 180,
                    Height = 30,
                    MaxDropDownHeight = 260,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                Grid.SetColumn(roleComboBox, 3);
                row.Children.Add(roleComboBox);

                // The role box is stored by ColumnIndex, so reading the choices back works per
                // source column regardless of display order.
                controls.ColumnRoleBoxes[col.ColumnIndex] = roleComboBox;
                panel.Children.Add(row);
            }

            // Quantity / tax / unit default block
            var quantityOptionsPanel = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0)
            };

            // This block holds the per-table defaults that apply when a row leaves quantity, tax
            // rate or unit empty.
            controls.DefaultQuantityIsOneCheckBox = new CheckBox
            {
                Content = "Menge standardmäßig = 1",
                IsChecked = tableMapping.DefaultQuantityIsOne
            };
            quantityOptionsPanel.Children.Add(controls.DefaultQuantityIsOneCheckBox);

            // Starts from the model's UseDocumentTaxRate flag, with a small top margin separating
            // it from the quantity checkbox.
            controls.UseDocumentTaxRateCheckBox = new CheckBox
            {
                Content = "Steuersatz aus Dokument verwenden",
                IsChecked = tableMapping.UseDocumentTaxRate,
                Margin = new Thickness(0, 4, 0, 0)
            };
            quantityOptionsPanel.Children.Add(controls.UseDocumentTaxRateCheckBox);

            var defaultTaxRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };

            defaultTaxRow.Children.Add(new TextBlock
            {
                Text = "Default-Steuersatz:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // A null DefaultTaxRate is shown as empty text. Whatever the user types is kept as raw
            // text and is not validated here.
            controls.DefaultTaxRateTextBox = new TextBox
            {
                Width = 80,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = tableMapping.DefaultTaxRate ?? string.Empty
            };

            defaultTaxRow.Children.Add(controls.DefaultTaxRateTextBox);
            quantityOptionsPanel.Children.Add(defaultTaxRow);

            var defaultUnitRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };

            defaultUnitRow.Children.Add(new TextBlock
            {
                Text = "Default-Mengeneinheit:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // SelectedValuePath "Code" matches DefaultUnitCode against each option's Code. A null
            // or unknown code leaves the box without a selection rather than picking a fallback.
            controls.DefaultUnitCodeComboBox = new ComboBox
            {
                Width = 240,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                ItemsSource = UnitCodeHelper.Options,
                DisplayMemberPath = "DisplayName",
                SelectedValuePath = "Code",
                SelectedValue = tableMapping.DefaultUnitCode,
                ToolTip = "Mengeneinheit (z. B. Stück, Stunden, kg) für alle Positionen dieser Tabelle. " +
                          "Wird nur überschrieben, wenn eine Spalte mit Rolle \"Mengeneinheit\" belegt ist. " +
                          "Pflichtfeld für XRechnung."
            };
            defaultUnitRow.Children.Add(controls.DefaultUnitCodeComboBox);

            var unitHelpBtn = new Button
            {
                Content = "?",
                Width = 18,
                Height = 18,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(230, 247, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 151, 159)),
                Cursor = System.Windows.Input.Cursors.Help,
                ToolTip = "Klicken für Erklärung"
            };
            // The unit help button shares the position help button's look but explains the unit
            // default and when a unit column overrides it.
            unitHelpBtn.Click += (_, __) =>
                ShowHelpPopup(
                    "Hilfe – Default-Mengeneinheit",
                    "\"Mengeneinheit\" meint die EINHEIT der Position (Stück, Stunden, kg, Pauschal …), NICHT die Anzahl. Die Anzahl wird in der Spalte \"Menge\" erfasst.\n\n" +
                    "Beispiel: \"2 Stunden Beratung\" — hier ist \"2\" die Menge, \"Stunden\" die Mengeneinheit.\n\n" +
                    "Pflichtfeld für XRechnung 3.0 (BT-130). Es muss pro Position eine Einheit angegeben werden.\n\n" +
                    "Drei Wege, das zu setzen:\n\n" +
                    "  1) Default hier wählen — gilt dann für alle Positionen dieser Tabelle (empfohlen, wenn alle Positionen die gleiche Einheit haben).\n\n" +
                    "  2) Eine Tabellen-Spalte als \"Mengeneinheit\" kennzeichnen — wenn die Word-Tabelle eine eigene Einheits-Spalte hat (z. B. \"Std\", \"Stk\", \"kg\").\n\n" +
                    "  3) Beides kombiniert — die Spalte hat Vorrang vor dem Default.\n\n" +
                    "Typische Werte:\n" +
                    "  • Stück (H87) — physische Stücke, Abrechnung pro Einheit\n" +
                    "  • Stunden (HUR) — Aufwandsabrechnung\n" +
                    "  • Tage (DAY) — Tagessätze\n" +
                    "  • Pauschal/dimensionslos (C62) — pauschale Leistungen ohne klare Einheit");
            defaultUnitRow.Children.Add(unitHelpBtn);

            quantityOptionsPanel.Children.Add(defaultUnitRow);

            panel.Children.Add(quantityOptionsPanel);
            // The finished card is added only after all its rows are built, so cards appear in the
            // same order as the sorted mappings.
            PnlTableMappings.Children.Add(border);
        }
    }

    /// <summary>
    /// Nulls are dropped first, and zero or one remaining values count as consecutive. The check
    /// follows the given order and requires each value to be exactly one more than the one before.
    /// For example, [3, 4, 5] and [3, null, 4] give true, while [3, 5], [4, 3] and [3, 3] give
    /// false.
    /// </summary>
    private bool AreConsecutiveParagraphs(IEnumerable<int?> paragraphIndexes)
    {
        var values = paragraphIndexes.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        if (values.Count <= 1)
            return true;

        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] != values[i - 1] + 1)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts only the whole form "paragraph:&lt;digits&gt;", ignoring case. "paragraph:12" gives
    /// 12 and "PARAGRAPH:7" gives 7; anything else, including blank input or extra text, gives
    /// null.
    /// </summary>
    private int? TryGetParagraphIndex(string? candidateId)
    {
        if (string.IsNullOrWhiteSpace(candidateId))
            return null;

        var match = Regex.Match(candidateId, @"^paragraph:(\d+)$", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;

        // A digit run too large for an int fails TryParse, so it yields null instead of throwing.
        return int.TryParse(match.Groups[1].Value, out var index) ? index : null;
    }

    // -------------------------------------------------------------------------
    // PDF / Word document mismatch guard
    // -------------------------------------------------------------------------

    /// <summary>
    /// Checks whether the invoice number from the Word document actually appears
    /// in the loaded PDF text.  If it does, returns without interrupting.  If
    /// it does NOT, and we are doing an export, shows a confirmation dialog so
    /// the user can decide whether to continue; otherwise shows a warning.
    /// Returns true if execution should proceed, false if it should stop.
    /// </summary>
    private bool CheckAndWarnPdfWordMismatch(bool isExport)
    {
        // Without extracted PDF words there is nothing to compare, so the check never blocks.
        if (_currentPdfTextPage == null ||
            _currentPdfTextPage.Words.Count == 0)
            return true; // No PDF text data → can't tell → do not block.

        var invoiceNumber = _currentInvoice?.InvoiceNumber?.Trim();
        // The number is trimmed first; values shorter than three characters are not checked at all
        // and let execution proceed.
        if (string.IsNullOrWhiteSpace(invoiceNumber) || invoiceNumber.Length < 3)
            return true; // Nothing to check.

        if (InvoiceNumberAppearsInPdf(invoiceNumber))
            return true;

        // Only the file names are shown in the dialogs; a null path becomes an empty name instead
        // of throwing.
        var pdfName  = Path.GetFileName(_currentPdfSourcePath  ?? string.Empty);
        var wordName = Path.GetFileName(_currentWordSourcePath ?? string.Empty);

        if (isExport)
        {
            // No is the default button, so accepting the dialog's default stops the export.
            var result = MessageBox.Show(
                $"Die Rechnungsnummer \"{invoiceNumber}\" aus dem Word-Dokument wurde im PDF nicht gefunden.\n\n" +
                $"Word:  {wordName}\n" +
                $"PDF:   {pdfName}\n\n" +
                "Möglicherweise gehören diese beiden Dateien nicht zusammen.\n\n" +
                "Trotzdem exportieren?",
                "Mögliche Dateiverwechselung",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // Only an explicit Yes lets the export continue.
            return result == MessageBoxResult.Yes;
        }
        else
        {
            // In the preview path the user only gets a notice; the result is ignored and execution
            // always proceeds.
            MessageBox.Show(
                $"Hinweis: Die Rechnungsnummer \"{invoiceNumber}\" aus dem Word-Dokument wurde im geladenen PDF nicht gefunden.\n\n" +
                $"Word:  {wordName}\n" +
                $"PDF:   {pdfName}\n\n" +
                "Bitte prüfen Sie, ob die richtige PDF-Datei geladen wurde.",
                "PDF und Word passen möglicherweise nicht zusammen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return true;
        }
    }

    /// <summary>
    /// Returns true if the given invoice number appears anywhere in the
    /// extracted text of the loaded PDF (case-insensitive, ignoring extra
    /// whitespace so "RE-2026-001" still matches "RE - 2026 - 001").
    /// </summary>
    private bool InvoiceNumberAppearsInPdf(string invoiceNumber)
    {
        // The same null guard as the caller, so the method also stands alone without throwing.
        if (_currentPdfTextPage == null)
            return true; // no data → assume consistent

        // Words are joined with single spaces and blank ones are skipped. As a result, a number
        // the extractor split across words gains a space at the split.
        var pdfText = string.Join(" ",
            _currentPdfTextPage.Words
                .Select(w => w.Text ?? string.Empty)
                .Where(t => !string.IsNullOrWhiteSpace(t)));

        // Normalise whitespace in the PDF text so multi-word fragments are
        // compared reliably.
        var normalised = Regex.Replace(pdfText, @"\s+", " ").ToUpperInvariant();
        // Both sides are uppercased with the invariant culture, and Contains compares ordinally,
        // so the match is case-insensitive and independent of culture.
        var target     = Regex.Replace(invoiceNumber, @"\s+", " ").Trim().ToUpperInvariant();

        if (normalised.Contains(target))
            return true;

        // Also try without any whitespace at all (handles fragmented extraction).
        var normalisedNoSpace = Regex.Replace(pdfText, @"\s+", "").ToUpperInvariant();
        // Second pass: removing all whitespace lets split fragments match. PDF words "RE-2026-"
        // and "001" join to "RE-2026- 001", which fails the first pass but becomes "RE-2026-001"
        // here and matches.
        var targetNoSpace     = Regex.Replace(invoiceNumber, @"\s+", "").ToUpperInvariant();

        return normalisedNoSpace.Contains(targetNoSpace);
    }

    private void LoadPdfPreview(string pdfFilePath)
    {
        // The file is checked before any state changes, so a missing file throws and leaves the
        // previous preview untouched.
        if (!File.Exists(pdfFilePath))
            throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", pdfFilePath);

        // Clearing the cached bitmap, rendered path, text words and selection rectangle prevents
        // the renderer from reusing data from the previous PDF. Fit-to-width is switched back on
        // for the new file.
        _currentPdfSourcePath = pdfFilePath;
        _renderedPdfPath = null;
        _pdfBitmapSource = null;
        _currentPdfTextPage = null;
        _lastSelectionBaseRect = null;
        _fitToWidthEnabled = true;

        // The forced reload makes RenderDocumentPreview render the bitmap and read the PDF words,
        // which the mismatch check below relies on.
        RenderDocumentPreview(forcePdfReload: true);

        // Warn if the PDF and the loaded Word document don't appear to belong
        // together (a notice during preview, a confirmation only at export).
        if (!string.IsNullOrWhiteSpace(_currentInvoice?.InvoiceNumber))
            CheckAndWarnPdfWordMismatch(isExport: false);
    }

    /// <summary>
    /// The bitmap and text words are rebuilt only when forced, when no bitmap exists, or when the
    /// source path differs from the last rendered one, compared without regard to case. Otherwise
    /// only the overlay is redrawn.
    /// </summary>
    private void RenderDocumentPreview(bool forcePdfReload = false)
    {
        // The mode text is updated first, so it is current even when the method returns early.
        UpdatePreviewModeText();

        if (!HasPdfPreview())
        {
            // Without a PDF preview the surface is cleared and an explanation is shown; no
            // rendering or overlay drawing happens.
            ClearPreviewSurface();
            ShowEmptyState(
                "Noch kein PDF geladen",
                "Word ist geladen. Für die visuelle Auswahl mit Rahmen benötigen Sie zusätzlich das passende PDF.");
            return;
        }

        try
        {
            if (forcePdfReload ||
                _pdfBitmapSource == null ||
                !string.Equals(_renderedPdfPath, _currentPdfSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                _pdfBitmapSource = RenderPdfDocumentBitmap(_currentPdfSourcePath!);
                _renderedPdfPath = _currentPdfSourcePath;

                // The pixel size of the rendered bitmap becomes the base size for later zoom and
                // fit calculations.
                _pdfBaseWidth = _pdfBitmapSource.PixelWidth;
                _pdfBaseHeight = _pdfBitmapSource.PixelHeight;

                PdfPreviewImage.Source = _pdfBitmapSource;

                // Versuche, echte PDF-Textwörter mit Koordinaten zu laden.
                try
                {
                    // The text reader receives the same width and page gap the bitmap was rendered
                    // with.
                    _currentPdfTextPage = PdfTextReader.ReadDocument(
                        _currentPdfSourcePath!,
                        _pdfBaseWidth,
                        PdfPageGap);
                }
                catch
                {
                    // Any failure while reading the text is swallowed and treated as "no words",
                    // so the preview still appears and falls back to candidate visuals.
                    _currentPdfTextPage = null;
                }

                // Fallback: ohne PDF-Textwörter werden Kandidaten aufgebaut.
                if (_currentPdfTextPage == null || _currentPdfTextPage.Words.Count == 0)
                    BuildCandidateVisuals();
                else
                    _candidateVisuals.Clear();

                // Fit-to-width, which LoadPdfPreview re-enables, takes precedence over the stored
                // zoom.
                if (_fitToWidthEnabled)
                    FitPreviewToWidth();
                else
                    ApplyZoom();
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers bitmap rendering, candidate building and zooming. On failure
            // the surface is cleared, the error message is shown and the overlay is not redrawn.
            ClearPreviewSurface();
            ShowEmptyState("PDF konnte nicht gerendert werden", "Die PDF-Vorschau konnte nicht aufgebaut werden: " + ex.Message);
            return;
        }

        // This is reached on success and also when no reload was needed, so the overlay is
        // refreshed every time.
        PreviewEmptyState.Visibility = Visibility.Collapsed;
        RedrawOverlay();
    }
}
