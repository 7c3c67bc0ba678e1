/*
 * Scores text candidates from a document for invoice fields, decides whether the best one can be
 * taken without asking or the user must pick from a small dialog, and stores the chosen candidate
 * as field mappings. It also drives the startup choice between template mapping and invoice
 * creation. It loads a Word invoice and, optionally, a PDF preview. It sets the requirement,
 * status and colour rules for each field row. IsDirectMatch treats hits[0] as the best and hits[1]
 * as the runner-up, so candidate lists must arrive sorted by descending score. The workflow mode
 * is kept only as the Tag of the selected CmbWorkflowMode item: SetWorkflowMode writes it and
 * IsUseTemplateMode reads it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using tab2bill.Models;
using tab2bill.Services;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Documents;
using UglyToad.PdfPig;
using System.Windows.Media;
using PDFtoImage;
using SkiaSharp;
using tab2bill.Models.MasterData;
using System.Collections.Concurrent;
using System.Numerics;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a score adjustment that depends only on where the candidate came from. Name,
        /// number, date and due fields favour paragraphs, Description favours whole table rows, and
        /// amounts favour single table cells. Any field key not listed gets 0.0. Example:
        /// TotalAmount from a TableCell gives 0.80, from a TableRow 0.15, and from a Paragraph
        /// -0.25.
        /// </summary>
        private double GetSourceTypeBonus(InvoiceFieldKey fieldKey, DocumentSourceType sourceType)
        {
            switch (fieldKey)
            {
                case InvoiceFieldKey.SupplierName:
                    return sourceType == DocumentSourceType.Paragraph ? 0.35 : -0.35;

                case InvoiceFieldKey.CustomerName:
                    return sourceType == DocumentSourceType.Paragraph ? 0.40 : -0.30;

                case InvoiceFieldKey.InvoiceNumber:
                    // Non-paragraph sources are neutral here rather than penalised, unlike the two
                    // name fields above.
                    return sourceType == DocumentSourceType.Paragraph ? 0.30 : 0.0;

                case InvoiceFieldKey.InvoiceDate:
                case InvoiceFieldKey.PerformanceDate:
                case InvoiceFieldKey.PerformancePeriodStart:
                case InvoiceFieldKey.PerformancePeriodEnd:
                    return sourceType == DocumentSourceType.Paragraph ? 0.30 : 0.0;

                case InvoiceFieldKey.DueText:
                    return sourceType == DocumentSourceType.Paragraph ? 0.35 : -0.10;

                case InvoiceFieldKey.Description:
                    // A whole row scores highest because it carries the full line-item text; any
                    // source other than a row or cell still gets a small 0.05.
                    return sourceType == DocumentSourceType.TableRow ? 0.45 :
                           sourceType == DocumentSourceType.TableCell ? 0.15 : 0.05;

                case InvoiceFieldKey.NetAmount:
                case InvoiceFieldKey.VatAmount:
                    // Amounts sit in individual cells, so a cell beats a whole row, and anything
                    // else is pushed below zero.
                    if (sourceType == DocumentSourceType.TableRow) return 0.15;
                    if (sourceType == DocumentSourceType.TableCell) return 0.75;
                    return -0.25;

                case InvoiceFieldKey.TotalAmount:
                    if (sourceType == DocumentSourceType.TableRow) return 0.15;
                    if (sourceType == DocumentSourceType.TableCell) return 0.80;
                    return -0.25;

                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Scores the candidate's trimmed text against simple regex hints, mostly German keywords
        /// and a d.m.y date shape, and sums weighted bonuses and penalties for the given field key.
        /// Keys not handled in the switch score 0.0. Blank text returns -1.0 at once, so an empty
        /// candidate is penalised whatever the field.
        /// </summary>
        private double GetFieldSpecificBonus(InvoiceFieldKey fieldKey, DocumentFieldCandidate candidate)
        {
            string text = (candidate.RawValue ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return -1.0;

            // Matches dates such as 1.2.24 or 01.02.2024; the \b anchors require word boundaries
            // around the digit groups.
            bool hasDate = Regex.IsMatch(text, @"\b\d{1,2}\.\d{1,2}\.\d{2,4}\b");
            bool hasAmount = AmountTextHelper.ContainsAmount(text);
            // Matches a digit followed by at least three more digits, spaces, dots, slashes or
            // hyphens, so a dotted date such as 01.02.2024 matches here as well.
            bool hasLongNumber = Regex.IsMatch(text, @"\b\d[\d\s./-]{3,}\b");
            bool hasStreetHint = Regex.IsMatch(text, @"\b(straße|str\.|weg|allee|platz|gasse|ufer|chaussee)\b", RegexOptions.IgnoreCase);
            bool hasCommercialHint = Regex.IsMatch(text, @"\b(gmbh|ag|ug|kg|ohg|steuerberatung|kanzlei|consulting|solutions)\b", RegexOptions.IgnoreCase);
            bool hasDueHint = Regex.IsMatch(text, @"\b(fällig|zahlbar|tage|skonto|abzug)\b", RegexOptions.IgnoreCase);
            bool hasPersonHint = Regex.IsMatch(text, @"\b(herr|herrn|frau)\b", RegexOptions.IgnoreCase);
            bool hasContactHint = Regex.IsMatch(text, @"\b(tel\.?|fax|mobil)\b", RegexOptions.IgnoreCase);
            bool hasInvoiceNumberHint = Regex.IsMatch(text, @"\b(rechnungsnummer|rechnung)\b", RegexOptions.IgnoreCase);
            // Counts whitespace-separated tokens, used as a rough length signal for names and
            // descriptions.
            int wordCount = Regex.Matches(text, @"\S+").Count;

            double score = 0.0;

            switch (fieldKey)
            {
                // Example: "Muster Kanzlei GmbH" has a commercial hint and three words, so the
                // bonuses sum to 1.10 + 0.25 = 1.35 before any penalties.
                case InvoiceFieldKey.SupplierName:
                    if (hasCommercialHint) score += 1.10;
                    if (hasStreetHint) score += 0.65;
                    if (wordCount >= 3) score += 0.25;

                    // Two words or fewer that include Herr or Frau look like a person rather than
                    // a supplier, so this is the heaviest penalty in the branch.
                    if (hasPersonHint && wordCount <= 2) score -= 1.30;
                    if (hasDate) score -= 0.70;
                    if (hasAmount) score -= 0.90;
                    if (hasContactHint) score -= 0.55;
                    break;

                case InvoiceFieldKey.CustomerName:
                    // Example: "Frau Dr. Muster" has a person hint and three words, giving 0.95 +
                    // 0.35 = 1.30 before any penalties.
                    if (hasPersonHint) score += 0.95;
                    if (wordCount >= 2 && wordCount <= 5) score += 0.35;
                    if (hasDate) score -= 0.60;
                    if (hasAmount) score -= 0.80;
                    if (hasContactHint) score -= 0.45;
                    break;

                case InvoiceFieldKey.InvoiceNumber:
                    // Example: "Rechnung 2024-0012" has the keyword and a long number, so it gets
                    // 0.90 + 0.85 = 1.75 before any amount penalty.
                    if (hasInvoiceNumberHint) score += 0.90;
                    if (hasLongNumber) score += 0.85;
                    if (hasDate && !hasLongNumber) score -= 0.75;
                    if (hasAmount) score -= 0.70;
                    break;

                case InvoiceFieldKey.InvoiceDate:
                    if (hasDate) score += 1.20;
                    if (hasAmount) score -= 0.75;
                    break;

                case InvoiceFieldKey.PerformanceDate:
                    if (hasDate) score += 1.15;
                    // A mention of rechnungsdatum raises the performance-date score, so a line
                    // naming the invoice date also counts towards this field.
                    if (text.Contains("rechnungsdatum", StringComparison.OrdinalIgnoreCase)) score += 0.70;
                    if (hasAmount) score -= 0.60;
                    break;

                case InvoiceFieldKey.PerformancePeriodStart:
                case InvoiceFieldKey.PerformancePeriodEnd:
                    if (hasDate) score += 1.20;
                    // These are plain substring tests without word boundaries, unlike the regex
                    // hints above, so any word containing von or bis also earns the bonus.
                    if (text.Contains("zeitraum", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains("von", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains("bis", StringComparison.OrdinalIgnoreCase))
                        score += 0.85;
                    if (hasAmount) score -= 0.55;
                    break;

                case InvoiceFieldKey.DueText:
                    if (hasDueHint) score += 1.20;
                    if (hasAmount) score -= 0.35;
                    break;

                case InvoiceFieldKey.Description:
                    // The same TableRow preference also appears in GetSourceTypeBonus.
                    if (candidate.SourceType == DocumentSourceType.TableRow) score += 0.45;
                    if (wordCount >= 3) score += 0.20;
                    break;

                case InvoiceFieldKey.NetAmount:
                case InvoiceFieldKey.VatAmount:
                case InvoiceFieldKey.TotalAmount:
                    // Amount fields hinge on AmountTextHelper: text with an amount starts at +1.25
                    // and text without one at -1.00. So a table cell with an amount reaches 1.70,
                    // while a paragraph without one falls to -1.35.
                    if (hasAmount) score += 1.25;
                    else score -= 1.00;

                    if (candidate.SourceType == DocumentSourceType.TableCell) score += 0.45;
                    if (candidate.SourceType == DocumentSourceType.Paragraph) score -= 0.35;
                    break;
            }

            return score;
        }

        /// <summary>
        /// Decides whether the top hit is clear enough to apply without a prompt. Example: scores
        /// 2.6 and 2.0 fail the margin rule (0.6 &lt; 0.8) and the ratio rule (2.0 × 1.55 = 3.1),
        /// so the user is asked. Scores 2.4 and 1.5 pass the ratio rule, since 1.5 × 1.55 = 2.325.
        /// </summary>
        private bool IsDirectMatch(List<CandidateMatchInfo> hits)
        {
            if (hits.Count == 0)
                return false;

            // A lone hit is accepted only from a score of 2.0.
            if (hits.Count == 1)
                return hits[0].Score >= 2.0;

            var best = hits[0];
            var second = hits[1];

            // sehr eindeutiger Treffer
            if (best.Score >= 2.5 && (best.Score - second.Score) >= 0.8)
                return true;

            // sehr starker Einzeltreffer
            if (best.Score >= 5.0)
                return true;

            // A second hit at zero or below is no rival, so the one-hit threshold applies; the
            // ratio below only means something for a positive second score.
            if (second.Score <= 0)
                return best.Score >= 2.0;

            // deutlich besser als Zweitplatzierter
            return best.Score >= (second.Score * 1.55);
        }

        /// <summary>
        /// Builds one line for the choice dialog. It uses the raw value, or the display label when
        /// the raw value is blank. Text longer than 80 characters is cut to 77 plus an ellipsis,
        /// and a source-kind prefix goes in front. Example: a 100-character cell value becomes
        /// "[Tabelle]  " followed by its first 77 characters and "…".
        /// </summary>
        private static string BuildCandidateDisplayText(DocumentFieldCandidate c)
        {
            string text = string.IsNullOrWhiteSpace(c.RawValue) ? c.DisplayLabel : c.RawValue.Trim();
            if (text.Length > 80)
                text = text.Substring(0, 77) + "…";

            // Any source type other than a cell or a row is labelled as a paragraph.
            string prefix = c.SourceType == DocumentSourceType.TableCell ? "[Tabelle]" :
                            c.SourceType == DocumentSourceType.TableRow ? "[Tabellenzeile]" :
                            "[Absatz]";

            return $"{prefix}  {text}";
        }

        /// <summary>
        /// Shows a modal list of at most the first five hits and returns the candidate the user
        /// confirms. Cancelling or closing the window returns null.
        /// </summary>
        private DocumentFieldCandidate? PromptUserToChooseCandidate(MappingFieldListItem selectedField, List<CandidateMatchInfo> hits)
        {
            var items = hits
                .Take(5)
                .Select(x => new CandidateChoiceItem
                {
                    Candidate = x.Candidate,
                    DisplayText = BuildCandidateDisplayText(x.Candidate)
                })
                .ToList();

            var listBox = new System.Windows.Controls.ListBox
            {
                MinWidth = 640,
                MaxHeight = 280,
                Margin = new Thickness(0, 10, 0, 12),
                ItemsSource = items,
                DisplayMemberPath = nameof(CandidateChoiceItem.DisplayText),
                FontSize = 13
            };

            // Preselecting the first entry lets the default button accept the top-ranked hit
            // straight away; with no hits nothing is selected and OK does nothing.
            if (items.Count > 0)
                listBox.SelectedIndex = 0;

            var okButton = new System.Windows.Controls.Button
            {
                Content = "Übernehmen",
                Width = 110,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "Abbrechen",
                Width = 110,
                Height = 32,
                IsCancel = true
            };

            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(16)
            };

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Der markierte Bereich ist nicht eindeutig. Bitte passenden Treffer für „{selectedField.DisplayName}“ auswählen:",
                TextWrapping = TextWrapping.Wrap,
                Width = 640
            });
            panel.Children.Add(listBox);
            panel.Children.Add(buttonPanel);

            var dialog = new System.Windows.Window
            {
                Title = "Passenden Bereich auswählen",
                Content = panel,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            // Captured by both handlers below; it stays null unless a handler finds a selected
            // item, which is how cancel or closing turns into a null result.
            DocumentFieldCandidate? chosenCandidate = null;

            // Setting DialogResult closes the modal window and lets ShowDialog return; with
            // nothing selected the click is ignored and the dialog stays open.
            okButton.Click += (_, __) =>
            {
                if (listBox.SelectedItem is CandidateChoiceItem item)
                {
                    chosenCandidate = item.Candidate;
                    dialog.DialogResult = true;
                }
            };

            // A double-click on an entry accepts it the same way as the OK button.
            listBox.MouseDoubleClick += (_, __) =>
            {
                if (listBox.SelectedItem is CandidateChoiceItem item)
                {
                    chosenCandidate = item.Candidate;
                    dialog.DialogResult = true;
                }
            };

            dialog.ShowDialog();
            return chosenCandidate;
        }

        /// <summary>
        /// Stores a mapping for the selected field from the chosen candidate and the words under
        /// the last selection rectangle, then re-applies all mappings to the invoice. For street
        /// and postal-code fields whose text can be split, it also stores a companion mapping for
        /// house number or city from the same candidate, and narrows the main field to its own
        /// part.
        /// </summary>
        private void ApplyCandidateToField(MappingFieldListItem selectedField, DocumentFieldCandidate? candidate)
        {
            // Without a stored selection rectangle the selected text is empty, and the split
            // helpers below then fall back to the candidate's raw value.
            var selectedWords = _lastSelectionBaseRect.HasValue
                ? GetSelectedPdfWords(_lastSelectionBaseRect.Value)
                : new List<PdfTextWord>();

            string selectedText = string.Join(" ", selectedWords.Select(x => x.Text));
            // This default mode comes from ResolveExtractionMode; the street and postal-code
            // branches may override it.
            ExtractionMode mode = ResolveExtractionMode(selectedField.FieldKey, candidate);

            if (selectedField.FieldKey == InvoiceFieldKey.CustomerStreet)
            {
                var streetParts = InvoiceMappingEngine.TrySplitStreet(
                    !string.IsNullOrWhiteSpace(selectedText) ? selectedText : candidate.RawValue);

                if (streetParts != null)
                {
                    mode = ExtractionMode.StreetOnly;

                    // The house-number mapping shares candidate, rectangle and selected text with
                    // the street mapping and differs only in field key and extraction mode.
                    _mappingSession.SetMapping(new InvoiceFieldMapping
                    {
                        FieldKey = InvoiceFieldKey.CustomerHouseNumber,
                        CandidateId = candidate.Id,
                        ExtractionMode = ExtractionMode.HouseNumberOnly,
                        PreviewRect = _lastSelectionBaseRect,
                        SelectedPdfText = selectedText
                    });
                }
            }

            if (selectedField.FieldKey == InvoiceFieldKey.CustomerPostalCode)
            {
                var cityParts = InvoiceMappingEngine.TrySplitPostalCodeCity(
                    !string.IsNullOrWhiteSpace(selectedText) ? selectedText : candidate.RawValue);

                if (cityParts != null)
                {
                    mode = ExtractionMode.PostalCodeOnly;

                    // The city mapping is built the same way as the house-number companion above,
                    // with CityOnly as its mode.
                    _mappingSession.SetMapping(new InvoiceFieldMapping
                    {
                        FieldKey = InvoiceFieldKey.CustomerCity,
                        CandidateId = candidate.Id,
                        ExtractionMode = ExtractionMode.CityOnly,
                        PreviewRect = _lastSelectionBaseRect,
                        SelectedPdfText = selectedText
                    });
                }
            }

            // The field's own mapping is set after any companion mapping and uses the possibly
            // overridden mode.
            _mappingSession.SetMapping(new InvoiceFieldMapping
            {
                FieldKey = selectedField.FieldKey,
                CandidateId = candidate.Id,
                ExtractionMode = mode,
                PreviewRect = _lastSelectionBaseRect,
                SelectedPdfText = selectedText
            });

            // Wenn KundeName manuell gesetzt wird, Adresse separat suchen
            if (selectedField.FieldKey == InvoiceFieldKey.CustomerName)
            {
                TryAutoMapCustomerAddressFromNameCandidate(candidate);
            }

            // Runs last so the invoice reflects every mapping set above, including companion and
            // address mappings.
            ReapplyInvoiceFromCurrentMappings();
        }

        /// <summary>
        /// Loads the templates and chooses the starting mode. With no saved template it forces
        /// template mapping and informs the user, unless _skipWorkflowDialog is set. Otherwise it
        /// asks through StartupWorkflowChoiceDialog.
        /// </summary>
        private void RunStartupWorkflow()
        {
            LoadAvailableTemplates();

            if (_availableTemplates == null || _availableTemplates.Count == 0)
            {
                SetWorkflowMode(StartupWorkflowMode.TemplateMapping);

                // The mode is already set before this return, so skipping only suppresses the
                // message.
                if (_skipWorkflowDialog)
                    return;

                MessageBox.Show(
                    "Es ist noch keine Vorlage gespeichert.\n\ntab2bill wechselt deshalb direkt in den Modus zur Vorlagenerstellung.",
                    "Vorlagenmodus",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var dialog = new StartupWorkflowChoiceDialog(_availableTemplates.Count)
            {
                Owner = this
            };

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; false or null, for example after closing the
            // window, both fall back to invoice creation.
            if (result == true)
            {
                SetWorkflowMode(dialog.SelectedMode);
            }
            else
            {
                SetWorkflowMode(StartupWorkflowMode.InvoiceCreation);
            }
        }

        /// <summary>
        /// Selects the CmbWorkflowMode item whose Tag equals the mode's name, so the item tags must
        /// read exactly TemplateMapping and InvoiceCreation. If no tag matches, the selection is
        /// left unchanged, and nothing happens before the combo box exists.
        /// </summary>
        private void SetWorkflowMode(StartupWorkflowMode mode)
        {
            if (CmbWorkflowMode == null)
                return;

            foreach (var item in CmbWorkflowMode.Items)
            {
                if (item is not ComboBoxItem comboItem)
                    continue;

                string tag = comboItem.Tag?.ToString() ?? "";

                if (mode == StartupWorkflowMode.TemplateMapping &&
                    tag == nameof(StartupWorkflowMode.TemplateMapping))
                {
                    CmbWorkflowMode.SelectedItem = comboItem;
                    break;
                }

                if (mode == StartupWorkflowMode.InvoiceCreation &&
                    tag == nameof(StartupWorkflowMode.InvoiceCreation))
                {
                    CmbWorkflowMode.SelectedItem = comboItem;
                    break;
                }
            }

            // In invoice-creation mode the first template is preselected when templates exist and
            // none is chosen yet.
            if (mode == StartupWorkflowMode.InvoiceCreation &&
                _availableTemplates != null && _availableTemplates.Count > 0 &&
                CmbTemplates.SelectedItem == null)
            {
                CmbTemplates.SelectedIndex = 0;
            }

            // The SelectionChanged handler skips updates until the window has loaded, so this
            // explicit call keeps the UI in step either way.
            UpdateProcessingModeUi();
        }


        /// <summary>
        /// In invoice-creation mode a saved template must be selected before any Word file is
        /// chosen; in template-mapping mode the Word file starts a new template.
        /// </summary>
        private void BtnLoadInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (IsUseTemplateMode())
            {
                var selectedTemplate = GetSelectedTemplateItem();
                if (selectedTemplate == null)
                {
                    MessageBox.Show(
                        "Bitte zuerst eine gespeicherte Vorlage auswählen.",
                        "Vorlage auswählen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                LoadInvoiceForExistingTemplate(selectedTemplate);
            }
            else
            {
                LoadInvoiceForNewTemplate();
            }
        }

        /// <summary>
        /// Lets the user pick a .docx, resets the document state, loads it, and applies the
        /// currently selected template if there is one. On any load error it shows the message and
        /// stops without offering the PDF.
        /// </summary>
        private void LoadInvoiceForNewTemplate()
        {
            var openWordDialog = CreateWordDialog("Word-Datei für neue Vorlage auswählen");

            if (openWordDialog.ShowDialog() != true)
                return;

            try
            {
                // The reset happens before loading, so a failed load still leaves the previous
                // document cleared.
                ResetCurrentDocumentState();
                LoadWordInvoice(openWordDialog.FileName);

                // Optional direkt aktuelle Auswahl anwenden
                var selectedTemplate = GetSelectedTemplateItem();
                if (selectedTemplate != null)
                {
                    ApplyTemplateToCurrentInvoice(selectedTemplate);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Fehler beim Laden der Word-Datei:" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            PromptOptionalPdfLoad();
        }

        /// <summary>
        /// Follows the same flow as LoadInvoiceForNewTemplate, except that the given template is
        /// always applied after loading.
        /// </summary>
        private void LoadInvoiceForExistingTemplate(TemplateDefinitionModel selectedTemplate)
        {
            var openWordDialog = CreateWordDialog("Word-Rechnung für vorhandene Vorlage auswählen");

            if (openWordDialog.ShowDialog() != true)
                return;

            try
            {
                ResetCurrentDocumentState();
                LoadWordInvoice(openWordDialog.FileName);
                ApplyTemplateToCurrentInvoice(selectedTemplate);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Fehler beim Laden der Rechnung:" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            PromptOptionalPdfLoad();
        }

        private OpenFileDialog CreateWordDialog(string title)
        {
            return new OpenFileDialog
            {
                Title = title,
                Filter = "Word-Dateien (*.docx)|*.docx",
                CheckFileExists = true,
                Multiselect = false
            };
        }

        /// <summary>
        /// Offers a matching PDF for the preview after the Word file has loaded. Declining or
        /// cancelling the file dialog just returns. A PDF load failure is only a warning, because
        /// the Word data stays loaded.
        /// </summary>
        private void PromptOptionalPdfLoad()
        {
            var askForPdf = MessageBox.Show(
                "Möchten Sie zusätzlich das zugehörige PDF für die Vorschau laden?",
                "PDF optional laden",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (askForPdf != MessageBoxResult.Yes)
                return;

            var openPdfDialog = new OpenFileDialog
            {
                Title = "Passende PDF-Datei auswählen",
                Filter = "PDF-Dateien (*.pdf)|*.pdf",
                CheckFileExists = true,
                Multiselect = false
            };

            if (openPdfDialog.ShowDialog() != true)
                return;

            try
            {
                LoadPdfPreview(openPdfDialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Die Word-Datei wurde geladen, aber das PDF konnte nicht geladen werden:" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "PDF konnte nicht geladen werden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the selected item's Tag is exactly InvoiceCreation under ordinal
        /// comparison; a missing combo box or no selection counts as template-mapping mode.
        /// </summary>
        private bool IsUseTemplateMode()
        {
            var selectedItem = CmbWorkflowMode?.SelectedItem as ComboBoxItem;
            if (selectedItem == null)
                return false;

            return string.Equals(
                selectedItem.Tag?.ToString(),
                nameof(StartupWorkflowMode.InvoiceCreation),
                StringComparison.Ordinal);
        }

        private void CmbWorkflowMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the window has loaded.
            if (!IsLoaded)
                return;

            UpdateProcessingModeUi();
        }

        /// <summary>
        /// Any field not listed is required. The performance date and period fields are conditional
        /// because either a date or a full period is enough, which IsFieldSatisfiedByAlternative
        /// checks.
        /// </summary>
        private FieldRequirementKind GetFieldRequirementKind(InvoiceFieldKey fieldKey)
        {
            return fieldKey switch
            {
                InvoiceFieldKey.PrepaidAmount => FieldRequirementKind.Optional,
                InvoiceFieldKey.Description => FieldRequirementKind.Optional,
                InvoiceFieldKey.PerformanceDate => FieldRequirementKind.Conditional,
                InvoiceFieldKey.PerformancePeriodStart => FieldRequirementKind.Conditional,
                InvoiceFieldKey.PerformancePeriodEnd => FieldRequirementKind.Conditional,
                _ => FieldRequirementKind.Required
            };
        }

        private string GetRequirementLabel(FieldRequirementKind requirement)
        {
            return requirement switch
            {
                FieldRequirementKind.Required => "Pflichtfeld",
                FieldRequirementKind.Conditional => "Bedingt erforderlich",
                FieldRequirementKind.Optional => "Optional",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Decides whether an empty performance field is covered by its alternative. The period
        /// fields count as covered when a performance date is present; the date counts as covered
        /// only when it is empty and both period ends are filled. Example: date empty with start
        /// and end set gives true for PerformanceDate, while a start without an end gives false.
        /// </summary>
        private bool IsFieldSatisfiedByAlternative(InvoiceExportModel exportModel, InvoiceFieldKey fieldKey)
        {
            bool hasDate = !string.IsNullOrWhiteSpace(exportModel.PerformanceDate);
            bool hasPeriod =
                !string.IsNullOrWhiteSpace(exportModel.PerformancePeriodStart) &&
                !string.IsNullOrWhiteSpace(exportModel.PerformancePeriodEnd);

            return fieldKey switch
            {
                InvoiceFieldKey.PerformanceDate => !hasDate && hasPeriod,
                InvoiceFieldKey.PerformancePeriodStart => hasDate,
                InvoiceFieldKey.PerformancePeriodEnd => hasDate,
                _ => false
            };
        }

        /// <summary>
        /// Checks the flags in a fixed order: detected wins over fromTemplate, then hasMapping,
        /// then the alternative, then the optional default. A required or conditional field with no
        /// flag set is labelled missing.
        /// </summary>
        private string GetStatusLabel(FieldRequirementKind requirement, bool hasMapping, bool detected, bool satisfiedByAlternative, bool fromTemplate = false)
        {
            if (detected)
                return "erkannt";

            if (fromTemplate)
                return "Vorlage";

            if (hasMapping)
                return "aus Vorlage";

            if (satisfiedByAlternative)
                return "nicht nötig";

            if (requirement == FieldRequirementKind.Optional)
                return "Standardwert";

            return "fehlt";
        }

        /// <summary>
        /// Follows the same priority as GetStatusLabel; detected and fromTemplate share one colour,
        /// and satisfied-by-alternative and optional share another.
        /// </summary>
        private Brush CreateRowBackground(FieldRequirementKind requirement, bool hasMapping, bool detected, bool satisfiedByAlternative, bool fromTemplate = false)
        {
            if (detected)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234));

            if (fromTemplate)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234));

            if (hasMapping)
                return new SolidColorBrush(Color.FromRgb(237, 244, 255));

            if (satisfiedByAlternative || requirement == FieldRequirementKind.Optional)
                return new SolidColorBrush(Color.FromRgb(241, 243, 245));

            return new SolidColorBrush(Color.FromRgb(253, 236, 236));
        }

        /// <summary>
        /// Uses the same priority order for the border; fromTemplate gets the same colour as its
        /// row background, while detected has a separate border colour.
        /// </summary>
        private Brush CreateRowBorderBrush(FieldRequirementKind requirement, bool hasMapping, bool detected, bool satisfiedByAlternative, bool fromTemplate = false)
        {
            if (detected)
                return new SolidColorBrush(Color.FromRgb(151, 203, 164));

            if (fromTemplate)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234));

            if (hasMapping)
                return new SolidColorBrush(Color.FromRgb(169, 199, 245));

            if (satisfiedByAlternative || requirement == FieldRequirementKind.Optional)
                return new SolidColorBrush(Color.FromRgb(215, 221, 227));

            return new SolidColorBrush(Color.FromRgb(224, 152, 152));
        }

        /// <summary>
        /// Returns the same colours in the same order as CreateRowBackground.
        /// </summary>
        private Brush CreateStatusBrush(FieldRequirementKind requirement, bool hasMapping, bool detected, bool satisfiedByAlternative, bool fromTemplate = false)
        {
            if (detected)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234));

            if (fromTemplate)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234));

            if (hasMapping)
                return new SolidColorBrush(Color.FromRgb(237, 244, 255));

            if (satisfiedByAlternative || requirement == FieldRequirementKind.Optional)
                return new SolidColorBrush(Color.FromRgb(241, 243, 245));

            return new SolidColorBrush(Color.FromRgb(253, 236, 236));
        }
    }
}
