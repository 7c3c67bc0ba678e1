/*
 * Drives the status display and template handling of the main window. When a template is applied,
 * its field mappings replace the session's mappings, a country default is added if missing, and
 * its table settings are merged onto the detected tables. Invoice lines are then rebuilt, and
 * missing address and customer values are filled in. Finally the line preview is refreshed, which
 * triggers the global status, sum check and line check panels in turn. Processing mode decides
 * which panels and buttons are visible. ResetCurrentDocumentState clears all per-document fields
 * so the next document starts from empty mappings and empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;

namespace tab2bill
{
    public partial class MainWindow
    {
        /// <summary>
        /// Picks the border colour for a field's status, checking in a fixed order: detected beats
        /// template, template beats a manual mapping, and optional or alternatively satisfied
        /// fields are grey. Only a required field with none of these is red. A new brush is created
        /// on every call.
        /// </summary>
        private Brush CreateStatusBorderBrush(FieldRequirementKind requirement, bool hasMapping, bool detected, bool satisfiedByAlternative, bool fromTemplate = false)
        {
            if (detected)
                return new SolidColorBrush(Color.FromRgb(151, 203, 164)); // grün

            if (fromTemplate)
                return new SolidColorBrush(Color.FromRgb(230, 245, 234)); // grün (Vorlage)

            if (hasMapping)
                return new SolidColorBrush(Color.FromRgb(169, 199, 245)); // blau

            if (satisfiedByAlternative || requirement == FieldRequirementKind.Optional)
                return new SolidColorBrush(Color.FromRgb(215, 221, 227)); // grau

            return new SolidColorBrush(Color.FromRgb(224, 152, 152)); // rot
        }

        private void RefreshInvoiceStatusPanel()
        {
            // Returns silently if any of the three status controls is missing, so the panel is
            // never left half updated.
            if (BdInvoiceGlobalStatus == null || TxtInvoiceGlobalStatus == null || TxtInvoiceGlobalHint == null)
                return;

            // With no invoice loaded, the neutral grey state is shown and the sum check banner
            // hidden. RefreshLineCheckStatus is not reached on this path, so the line check panel
            // keeps its previous look.
            if (_currentInvoice == null)
            {
                BdInvoiceGlobalStatus.Background = new SolidColorBrush(Color.FromRgb(241, 243, 245));
                BdInvoiceGlobalStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 221, 227));
                TxtInvoiceGlobalStatus.Text = "Noch keine Rechnung geladen";
                TxtInvoiceGlobalHint.Text = "Bitte wählen Sie zuerst eine Vorlage aus und laden Sie eine Rechnung.";
                if (BdSumCheckStatus != null)
                    BdSumCheckStatus.Visibility = Visibility.Collapsed;
                return;
            }

            // The status is judged on the model built from the current UI values, so manual edits
            // count, not only what was detected.
            var invoice = BuildExportModelFromUi();
            var validationMessages = InvoiceValidator.ValidateForExport(invoice);
            // Validation messages are split by whether they mention the sum check: those go to
            // their own banner, all others count as mandatory field messages.
            var sumCheckMessages = validationMessages
                .Where(m => m.Contains("Summenprüfung", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var mandatoryMessages = validationMessages
                .Where(m => !m.Contains("Summenprüfung", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (BdSumCheckStatus != null && TxtSumCheckStatus != null && TxtSumCheckHint != null)
            {
                if (sumCheckMessages.Count > 0)
                {
                    BdSumCheckStatus.Visibility = Visibility.Visible;
                    TxtSumCheckStatus.Text = "Summenprüfung fehlgeschlagen";
                    TxtSumCheckHint.Text = string.Join(" | ", sumCheckMessages);
                }
                else
                {
                    BdSumCheckStatus.Visibility = Visibility.Collapsed;
                }
            }

            // A message is blocking only if its text contains one of the three German words for
            // missing, invalid or incomplete. Any other non-sum message only makes the status a
            // warning.
            bool hasBlocking = mandatoryMessages.Any(x =>
                x.Contains("fehlt", StringComparison.OrdinalIgnoreCase) ||
                x.Contains("ungültig", StringComparison.OrdinalIgnoreCase) ||
                x.Contains("unvollständig", StringComparison.OrdinalIgnoreCase));

            bool hasWarnings = mandatoryMessages.Count > 0 && !hasBlocking;

            if (hasBlocking)
            {
                BdInvoiceGlobalStatus.Background = new SolidColorBrush(Color.FromRgb(253, 236, 236));
                BdInvoiceGlobalStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(224, 152, 152));
                TxtInvoiceGlobalStatus.Text = "Pflichtfelder fehlen";
                // Only the first three messages are joined into the hint, in the validator's
                // order, to keep the hint short.
                TxtInvoiceGlobalHint.Text = string.Join(" | ", mandatoryMessages.Take(3));
            }
            else if (hasWarnings)
            {
                BdInvoiceGlobalStatus.Background = new SolidColorBrush(Color.FromRgb(255, 247, 219));
                BdInvoiceGlobalStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 193, 104));
                TxtInvoiceGlobalStatus.Text = "Prüfung empfohlen";
                TxtInvoiceGlobalHint.Text = string.Join(" | ", mandatoryMessages.Take(3));
            }
            else
            {
                BdInvoiceGlobalStatus.Background = new SolidColorBrush(Color.FromRgb(230, 245, 234));
                BdInvoiceGlobalStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(151, 203, 164));
                TxtInvoiceGlobalStatus.Text = "bereit für Export";
                // The ready state can still coexist with a failed sum check, so the hint then
                // points to the separate sum check banner.
                TxtInvoiceGlobalHint.Text = sumCheckMessages.Count > 0
                    ? "Pflichtangaben vollständig – bitte Summenprüfung beachten."
                    : "Alle aktuell bekannten Pflichtangaben sind vorhanden und die Summenprüfung ist ohne Hinweis.";
            }

            RefreshLineCheckStatus(invoice);
        }

        /// <summary>
        /// Compares the sum of the line totals with the invoice net amount and colours the line
        /// check panel grey (no lines), yellow (net amount unreadable), green (match) or red
        /// (mismatch).
        /// </summary>
        private void RefreshLineCheckStatus(InvoiceExportModel invoice)
        {
            if (BdLineCheckStatus == null || TxtLineCheckStatus == null)
                return;

            var lines = invoice.Lines ?? new List<InvoiceLine>();
            if (lines.Count == 0)
            {
                BdLineCheckStatus.Background = new SolidColorBrush(Color.FromRgb(241, 243, 245));
                BdLineCheckStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 221, 227));
                TxtLineCheckStatus.Text = "Summenprüfung offen";
                return;
            }

            decimal lineSum = 0m;
            foreach (var line in lines)
            {
                // Line totals that cannot be parsed are skipped rather than failing the check, so
                // they silently count as zero.
                if (TryParseAmountLoose(line.LineTotal, out var v))
                    lineSum += v;
            }

            if (!TryParseAmountLoose(invoice.NetAmount, out var net))
            {
                BdLineCheckStatus.Background = new SolidColorBrush(Color.FromRgb(255, 247, 219));
                BdLineCheckStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 193, 104));
                TxtLineCheckStatus.Text = "Summenprüfung empfohlen";
            }
            else if (Math.Abs(lineSum - net) <= 0.01m)
            {
                BdLineCheckStatus.Background = new SolidColorBrush(Color.FromRgb(230, 245, 234));
                BdLineCheckStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(151, 203, 164));
                TxtLineCheckStatus.Text = "Summenprüfung OK";
            }
            else
            {
                BdLineCheckStatus.Background = new SolidColorBrush(Color.FromRgb(253, 236, 236));
                BdLineCheckStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(224, 152, 152));
                TxtLineCheckStatus.Text = "Abweichung in Positionen";
            }

        }

        /// <summary>
        /// Parses an amount in German notation by dropping spaces and dots (thousands separators)
        /// and turning the comma into a decimal point, then parsing with the invariant culture. For
        /// example "1.234,56" becomes "1234.56" and yields 1234.56. Null or blank input returns
        /// false with result 0.
        /// </summary>
        private bool TryParseAmountLoose(string? value, out decimal result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = value.Trim().Replace(" ", string.Empty).Replace(".", string.Empty).Replace(',', '.');
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        private void RefreshInvoiceLinePreview()
        {
            var lines = _currentInvoice?.Lines ?? new List<InvoiceLine>();
            // The items source is cleared first so the grid rebinds even when the same list
            // instance is assigned again.
            DgInvoiceLines.ItemsSource = null;
            DgInvoiceLines.ItemsSource = lines;

            TxtLineSummary.Text = lines.Count == 0
                ? "Noch keine Positionen erkannt."
                : $"{lines.Count} Position(en) sichtbar. Die Tabelle ist im Rechnungsmodus readonly.";

            // Every preview refresh also recalculates the status panels, which keeps them in step
            // with the lines shown.
            RefreshInvoiceStatusPanel();
        }

        private void LoadAvailableTemplates(Guid? preferredTemplateId = null, string? preferredTemplateName = null)
        {
            // The current selection is captured before the items source is replaced, because
            // resetting the source clears the combo box selection.
            var previouslySelected = GetSelectedTemplateItem();

            if (preferredTemplateId == null)
                preferredTemplateId = previouslySelected?.Id;

            if (string.IsNullOrWhiteSpace(preferredTemplateName))
                preferredTemplateName = previouslySelected?.Name;

            var templateDefinitionService = new TemplateDefinitionService();
            var repository = templateDefinitionService.Load();

            // Only active templates are offered, sorted by name, so the index 0 fallback picks the
            // alphabetically first active template.
            _availableTemplates = repository.Templates
                .Where(x => x.IsActive)
                .OrderBy(x => x.Name)
                .ToList();

            CmbTemplates.ItemsSource = null;
            CmbTemplates.ItemsSource = _availableTemplates;

            // With no active templates the combo box stays empty and nothing is selected.
            if (_availableTemplates.Count == 0)
                return;

            TemplateDefinitionModel? selectedTemplate = null;

            // Selection is restored by id first, then by trimmed, case-insensitive name, and only
            // then falls back to the first entry.
            if (preferredTemplateId != null)
                selectedTemplate = _availableTemplates.FirstOrDefault(x => x.Id == preferredTemplateId.Value);

            if (selectedTemplate == null && !string.IsNullOrWhiteSpace(preferredTemplateName))
                selectedTemplate = _availableTemplates.FirstOrDefault(x => string.Equals(x.Name?.Trim(), preferredTemplateName.Trim(), StringComparison.OrdinalIgnoreCase));

            if (selectedTemplate != null)
                CmbTemplates.SelectedItem = selectedTemplate;
            else
                CmbTemplates.SelectedIndex = 0;
        }

        private TemplateDefinitionModel? GetSelectedTemplateItem()
        {
            return CmbTemplates?.SelectedItem as TemplateDefinitionModel;
        }

        private Guid? ResolveCurrentTemplateDefinitionId()
        {
            return GetSelectedTemplateItem()?.Id;
        }

        /// <summary>
        /// An invoice counts as loaded only when a read result, a detected invoice and at least one
        /// field candidate are all present.
        /// </summary>
        private bool HasLoadedInvoiceContext()
        {
            return _currentWordReadResult != null &&
                   _detectedInvoice != null &&
                   _currentCandidates != null &&
                   _currentCandidates.Count > 0;
        }

        /// <summary>
        /// Re-applies the chosen template only when template mode is on, a template is selected and
        /// a document is loaded. Otherwise it does nothing, so it is harmless before a document is
        /// open.
        /// </summary>
        private void ApplySelectedTemplateToLoadedInvoice(bool updateFooterText, string? footerText = null)
        {
            if (!IsUseTemplateMode())
                return;

            var template = GetSelectedTemplateItem();
            if (template == null)
                return;

            if (!HasLoadedInvoiceContext())
                return;

            ApplyTemplateToCurrentInvoice(template);
        }

        /// <summary>
        /// Switches the window between template mode (invoice panel, export button, read-only
        /// preview) and mapping mode (mapping panel, save button, crosshair selection on the
        /// preview). Each control is null-checked, so a missing one is skipped instead of throwing.
        /// </summary>
        private void UpdateProcessingModeUi()
        {
            var useTemplate = IsUseTemplateMode();

            if (TemplateSelectorPanel != null)
                TemplateSelectorPanel.Visibility = Visibility.Visible;

            if (TxtTemplateLabel != null)
                TxtTemplateLabel.Visibility = Visibility.Visible;

            if (CmbTemplates != null)
            {
                CmbTemplates.IsEnabled = true;
                CmbTemplates.Visibility = Visibility.Visible;
            }

            if (BtnLoadInvoice != null)
            {
                // The same load button is relabelled: in template mode it loads an invoice,
                // otherwise it loads a document for building a template.
                BtnLoadInvoice.Content = useTemplate ? "Rechnung laden" : "Vorlage laden";
                BtnLoadInvoice.Visibility = Visibility.Visible;
            }

            if (BtnSaveTemplate != null)
            {
                BtnSaveTemplate.Content = "Vorlage speichern";
                BtnSaveTemplate.Visibility = useTemplate ? Visibility.Collapsed : Visibility.Visible;
                BtnSaveTemplate.IsEnabled = true;
            }

            if (BtnExportXRechnung != null)
            {
                BtnExportXRechnung.Content = "eRechnung exportieren";
                BtnExportXRechnung.Visibility = useTemplate ? Visibility.Visible : Visibility.Collapsed;
                BtnExportXRechnung.IsEnabled = true;
            }

            if (TopBarBorder != null)
            {
                var resourceKey = useTemplate ? "HeaderGlowBrushGreen" : "HeaderGlowBrush";
                // The header background changes only if the named resource exists; otherwise the
                // previous brush stays.
                if (TryFindResource(resourceKey) is Brush brush)
                    TopBarBorder.Background = brush;
            }

            if (LeftMappingPanel != null)
                LeftMappingPanel.Visibility = useTemplate ? Visibility.Collapsed : Visibility.Visible;

            if (LeftInvoicePanel != null)
                LeftInvoicePanel.Visibility = useTemplate ? Visibility.Visible : Visibility.Collapsed;

            if (PreviewOverlayCanvas != null)
            {
                // In template mode the overlay ignores mouse input, so no field selection can be
                // drawn over the preview.
                PreviewOverlayCanvas.IsHitTestVisible = !useTemplate;
                PreviewOverlayCanvas.Cursor = useTemplate ? Cursors.Arrow : Cursors.Cross;
            }

            if (TxtSelectionInfo != null)
            {
                TxtSelectionInfo.Text = useTemplate
                    ? "Prüfmodus – keine Auswahl aktiv"
                    : "Noch keine Auswahl";
            }

            UpdateActiveTemplateBadge();
        }

        /// <summary>
        /// Shows the active template's name only in template mode and only when the selected
        /// template has a non-blank name; otherwise the badge is hidden.
        /// </summary>
        private void UpdateActiveTemplateBadge()
        {
            if (BdActiveTemplateBadge == null || TxtActiveTemplateName == null)
                return;

            var showBadge = IsUseTemplateMode();
            var selectedTemplate = showBadge ? GetSelectedTemplateItem() : null;

            if (selectedTemplate != null && !string.IsNullOrWhiteSpace(selectedTemplate.Name))
            {
                TxtActiveTemplateName.Text = selectedTemplate.Name;
                BdActiveTemplateBadge.Visibility = Visibility.Visible;
            }
            else
            {
                BdActiveTemplateBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Drops all state tied to the current document. Collections are reset to empty lists
        /// rather than null, since later code such as TryAutoFillMissingAddressFields reads the
        /// candidate count without a null check.
        /// </summary>
        private void ResetCurrentDocumentState()
        {
            _mappingSession.FieldMappings.Clear();

            _currentWordReadResult = null;
            _detectedInvoice = null;
            _detectedFieldsOnlyInvoice = null;
            _currentInvoice = null;
            _currentCandidates = new List<DocumentFieldCandidate>();
            _fieldItems = new List<MappingFieldListItem>();
            _tableMappingControls.Clear();
            _activeTableMappings = new List<InvoiceTableMapping>();
            _activeLines = new List<InvoiceLine>();
        }

        /// <summary>
        /// Rebuilds the loaded invoice from the given template; the steps run in this order so that
        /// each one sees the mappings and lines produced by the one before.
        /// </summary>
        private void ApplyTemplateToCurrentInvoice(TemplateDefinitionModel template)
        {
            if (template == null)
                throw new InvalidOperationException("Vorlage konnte nicht geladen werden.");

            // Template mappings fully replace the session's mappings; any mappings made earlier
            // for this document are discarded.
            _mappingSession.FieldMappings.Clear();

            foreach (var field in template.FieldMappings.Select(CloneFieldMapping))
                _mappingSession.FieldMappings.Add(field);

            // Standardvorlagen sind auf deutsche B2B-Rechnungen ausgelegt.
            // Falls die Vorlage keine separate Land-Zuordnung enthält, wird DE
            // als Fallback verwendet, damit Export/Prüfung nicht leer bleibt.
            EnsureDefaultCustomerCountryMapping();

            // Table mappings come from the detection-only result when it exists; otherwise the
            // merge starts from an empty list and yields no tables.
            var detectedMappings = _detectedFieldsOnlyInvoice?.TableMappings?
                .Select(CloneTableMapping)
                .ToList() ?? new List<InvoiceTableMapping>();

            _activeTableMappings = MergeTableMappings(
                detectedMappings,
                template.TableMappings ?? new List<InvoiceTableMapping>());

            // Lines are built from the document's tables using the merged table mappings, with the
            // detected document tax rate as a fallback input.
            _activeLines = InvoiceLineCompositionService.BuildLines(
                _currentWordReadResult?.Tables,
                _activeTableMappings,
                _detectedFieldsOnlyInvoice?.DocumentTaxRate);

            ReapplyInvoiceFromCurrentMappings();
            // Address autofill and customer prefill run after the invoice has been rebuilt from
            // the mappings, and only add values that are still missing.
            TryAutoFillMissingAddressFields();
            TryPrefillFromCustomerTemplateSettings();
            BuildTableMappingUi();
            RefreshInvoiceLinePreview();
        }

        /// <summary>
        /// Fills blank invoice fields from the resolved customer profile and customer template
        /// settings, and never overwrites a value that is already set. The field list and
        /// references card are refreshed only if at least one value was filled.
        /// </summary>
        private void TryPrefillFromCustomerTemplateSettings()
        {
            if (_currentInvoice == null)
                return;

            var ctx = BuildResolvedInvoiceContext();
            if (ctx == null)
                return;

            var changed = false;

            if (ctx.CustomerProfile != null)
            {
                if (string.IsNullOrWhiteSpace(_currentInvoice.CustomerRegistrationName) && !string.IsNullOrWhiteSpace(ctx.CustomerProfile.RegistrationName))
                {
                    _currentInvoice.CustomerRegistrationName = ctx.CustomerProfile.RegistrationName;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(_currentInvoice.CustomerVatId) && !string.IsNullOrWhiteSpace(ctx.CustomerProfile.VatId))
                {
                    _currentInvoice.CustomerVatId = ctx.CustomerProfile.VatId;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(_currentInvoice.CustomerElectronicAddress) && !string.IsNullOrWhiteSpace(ctx.CustomerProfile.ElectronicAddress))
                {
                    _currentInvoice.CustomerElectronicAddress = ctx.CustomerProfile.ElectronicAddress;
                    // The address scheme is set together with the address and defaults to "EM"
                    // when the profile gives none.
                    _currentInvoice.CustomerElectronicAddressSchemeId = string.IsNullOrWhiteSpace(ctx.CustomerProfile.ElectronicAddressSchemeId) ? "EM" : ctx.CustomerProfile.ElectronicAddressSchemeId;
                    changed = true;
                }
            }

            if (ctx.CustomerTemplateSettings != null)
            {
                if (string.IsNullOrWhiteSpace(_currentInvoice.BuyerReference) && !string.IsNullOrWhiteSpace(ctx.SuggestedBuyerReference))
                {
                    _currentInvoice.BuyerReference = ctx.SuggestedBuyerReference;
                    changed = true;
                }

                if ((_currentInvoice.PrecedingInvoices == null || _currentInvoice.PrecedingInvoices.Count == 0) &&
                    ctx.SuggestedPrecedingInvoices != null && ctx.SuggestedPrecedingInvoices.Count > 0)
                {
                    // Suggested preceding invoices are copied into new reference objects, so later
                    // edits on the invoice do not change the suggestion list itself.
                    _currentInvoice.PrecedingInvoices = ctx.SuggestedPrecedingInvoices
                        .Select(x => new PrecedingInvoiceReference
                        {
                            InvoiceNumber = x.InvoiceNumber,
                            InvoiceDate = x.InvoiceDate,
                            Amount = x.Amount,
                            Note = x.Note
                        })
                        .ToList();
                    changed = true;
                }
            }

            if (changed)
            {
                RefreshInvoiceFieldList();
                RefreshReferencesCard();
            }
        }

        /// <summary>
        /// Adds a fixed country value of "DE" for the customer only when no customer country
        /// mapping exists, so a template's own country mapping always wins.
        /// </summary>
        private void EnsureDefaultCustomerCountryMapping()
        {
            var existing = _mappingSession.GetMapping(InvoiceFieldKey.CustomerCountry);
            if (existing != null)
                return;

            _mappingSession.SetMapping(new InvoiceFieldMapping
            {
                FieldKey = InvoiceFieldKey.CustomerCountry,
                FixedValue = "DE",
                CandidateId = string.Empty,
                ExtractionMode = ExtractionMode.FullText
            });
        }

        /// <summary>
        /// Tries to map the customer street and postal code when at least one of them is unmapped,
        /// starting from the candidate that holds the customer name.
        /// </summary>
        private void TryAutoFillMissingAddressFields()
        {
            if (_currentCandidates.Count == 0)
                return;

            var hasStreet = _mappingSession.GetMapping(InvoiceFieldKey.CustomerStreet) != null;
            var hasPostalCode = _mappingSession.GetMapping(InvoiceFieldKey.CustomerPostalCode) != null;

            if (hasStreet && hasPostalCode)
                return;

            DocumentFieldCandidate? customerNameCandidate = null;
            // The name candidate is found by the mapped candidate id first, then by matching the
            // detected customer name text, preferring the detection-only result over the full
            // detected invoice.
            var customerNameMapping = _mappingSession.GetMapping(InvoiceFieldKey.CustomerName);
            if (customerNameMapping != null)
                customerNameCandidate = _currentCandidates.FirstOrDefault(c => c.Id == customerNameMapping.CandidateId);

            if (customerNameCandidate == null)
            {
                var customerName = (_detectedFieldsOnlyInvoice ?? _detectedInvoice)?.CustomerName?.Trim();
                if (!string.IsNullOrWhiteSpace(customerName))
                    customerNameCandidate = FindCandidateMatchingText(customerName);
            }

            if (customerNameCandidate == null)
                return;

            TryAutoMapCustomerAddressFromNameCandidate(customerNameCandidate);
            // The invoice is rebuilt after the auto-mapping so the new address mappings take
            // effect.
            ReapplyInvoiceFromCurrentMappings();
        }

        /// <summary>
        /// Combines detected tables with template settings: each detected table keeps its own
        /// structure and columns, while the matching template table supplies the position flag,
        /// defaults and column roles. Template tables without a detected counterpart are dropped,
        /// and detected tables without a match are kept unchanged.
        /// </summary>
        private List<InvoiceTableMapping> MergeTableMappings(
            List<InvoiceTableMapping> detectedMappings,
            List<InvoiceTableMapping> templateMappings)
        {
            var merged = new List<InvoiceTableMapping>();

            // When several template tables share a structure key, only the first one is used.
            var templateByKey = templateMappings
                .GroupBy(BuildTableStructureKey)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var detected in detectedMappings.OrderBy(x => x.TableIndex))
            {
                InvoiceTableMapping? matchedTemplate = null;

                var key = BuildTableStructureKey(detected);
                // Blank structure keys are never looked up, so such tables can only match by table
                // index.
                if (!string.IsNullOrWhiteSpace(key))
                    templateByKey.TryGetValue(key, out matchedTemplate);

                if (matchedTemplate == null)
                {
                    // Falls back to the same table index when no template table has the same
                    // structure.
                    matchedTemplate = templateMappings.FirstOrDefault(x => x.TableIndex == detected.TableIndex);
                }

                if (matchedTemplate == null)
                {
                    merged.Add(CloneTableMapping(detected));
                    continue;
                }

                var merge = CloneTableMapping(detected);
                merge.IsPositionTable = matchedTemplate.IsPositionTable;
                merge.DefaultQuantityIsOne = matchedTemplate.DefaultQuantityIsOne;
                merge.UseDocumentTaxRate = matchedTemplate.UseDocumentTaxRate;
                merge.DefaultTaxRate = matchedTemplate.DefaultTaxRate;
                merge.DefaultUnitCode = matchedTemplate.DefaultUnitCode;

                foreach (var col in merge.Columns)
                {
                    // Column roles are copied only for columns whose index exists in both tables;
                    // extra template columns are ignored.
                    var tpl = matchedTemplate.Columns.FirstOrDefault(x => x.ColumnIndex == col.ColumnIndex);
                    if (tpl != null)
                        col.Role = tpl.Role;
                }

                merged.Add(merge);
            }

            return merged;
        }
    }
}
