/*
 * Handles invoice templates in the main window. It copies the user's table-mapping edits from the
 * per-table controls into the session, rebuilds the invoice lines from them and can write them
 * back into the selected template. It saves the current field and table mappings as a named
 * template after a Word/PDF conflict warning and a name dialog, and it creates, edits and deletes
 * template definitions through an editor window, reapplying the loaded invoice afterwards. It also
 * reacts to template selection changes and asks for supplier master data at startup. Each
 * operation loads templates fresh from TemplateDefinitionService, and the
 * _suppressTemplateSelectionApply flag keeps list reloads from applying a template again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using tab2bill.Models;
using tab2bill.Services;
using tab2bill.Windows;
using WinControls = System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;


namespace tab2bill;

public partial class MainWindow : Window
{

    /// <summary>
    /// Builds a key from the column count and the trimmed, lower-cased header texts in column
    /// order, joined by "|". For example, columns 0 "Pos" and 1 " Menge " give "2:pos|menge". A
    /// null mapping gives an empty string, and a null header adds an empty segment.
    /// </summary>
    private string BuildTableStructureKey(InvoiceTableMapping mapping)
    {
        if (mapping == null)
            return string.Empty;

        var headerSignature = string.Join("|",
            mapping.Columns
                .OrderBy(x => x.ColumnIndex)
                .Select(x => (x.HeaderText ?? string.Empty).Trim().ToLowerInvariant()));

        return $"{mapping.Columns.Count}:{headerSignature}";
    }

    /// <summary>
    /// Starts from clones of the active mappings, or of the current invoice's mappings if there are
    /// none, or from an empty list. It overwrites each clone with the values in that table's
    /// controls, then stores the list and rebuilds the invoice lines, the invoice, the mapping UI
    /// and the line preview from it.
    /// </summary>
    private void ApplyTableMappingsFromUi(bool persistToActiveTemplate = true)
    {
        // Without a Word read result there are no tables to build lines from, so nothing is
        // changed.
        if (_currentWordReadResult == null)
            return;

        // The values are written into clones, so the previous list and the invoice's own mappings
        // stay unchanged until the new list replaces them.
        var tableMappings = (_activeTableMappings.Count > 0
            ? _activeTableMappings
            : _currentInvoice?.TableMappings ?? new List<InvoiceTableMapping>())
            .Select(CloneTableMapping)
            .ToList();

        foreach (var mapping in tableMappings)
        {
            // A table with no controls keeps the values it was cloned with.
            if (!_tableMappingControls.TryGetValue(mapping.TableIndex, out var controlSet))
                continue;

            if (controlSet.IsPositionTableCheckBox != null)
                mapping.IsPositionTable = controlSet.IsPositionTableCheckBox.IsChecked == true;

            foreach (var column in mapping.Columns)
            {
                if (!controlSet.ColumnRoleBoxes.TryGetValue(column.ColumnIndex, out var comboBox))
                    continue;

                // A combo box with no selection, or with a value that is not a role, leaves the
                // column's role unchanged.
                if (comboBox.SelectedValue is TableColumnRole role)
                    column.Role = role;
            }

            // A missing checkbox, or one that is unchecked or indeterminate, gives false.
            mapping.DefaultQuantityIsOne = controlSet.DefaultQuantityIsOneCheckBox?.IsChecked == true;
            mapping.UseDocumentTaxRate = controlSet.UseDocumentTaxRateCheckBox?.IsChecked == true;
            // A blank tax-rate box stores null. Other text is kept as a trimmed string, so " 19 "
            // becomes "19".
            mapping.DefaultTaxRate = string.IsNullOrWhiteSpace(controlSet.DefaultTaxRateTextBox?.Text)
                ? null
                : controlSet.DefaultTaxRateTextBox.Text.Trim();
            // Gives null when no unit is selected or the selected value is not a string.
            mapping.DefaultUnitCode = controlSet.DefaultUnitCodeComboBox?.SelectedValue as string;
        }

        // The mappings must be stored before the steps below, because they rebuild the lines and
        // the mapping controls from _activeTableMappings.
        _activeTableMappings = tableMappings;
        _activeLines = InvoiceLineCompositionService.BuildLines(
            _currentWordReadResult.Tables,
            _activeTableMappings,
            _detectedFieldsOnlyInvoice?.DocumentTaxRate);

        ReapplyInvoiceFromCurrentMappings();
        BuildTableMappingUi();
        RefreshInvoiceLinePreview();
        // Persisting comes last; a save failure is reported as a warning only and does not roll
        // back the session state set above. Saving a template stores the mappings itself, once
        // the user has confirmed it.
        if (persistToActiveTemplate)
            PersistTableMappingsToActiveTemplate();
    }

    /// <summary>
    /// Writes only the table mappings into the selected template, leaving its stored field mappings
    /// as they were. Nothing happens if no template is selected or its Id is not found in the
    /// freshly loaded repository. Errors while loading, saving or reloading are shown as a warning.
    /// </summary>
    private void PersistTableMappingsToActiveTemplate()
    {
        var selectedTemplateItem = GetSelectedTemplateItem();

        if (selectedTemplateItem == null)
            return;

        try
        {
            var templateDefinitionService = new TemplateDefinitionService();
            var repository = templateDefinitionService.Load();
            var template = repository.Templates.FirstOrDefault(x => x.Id == selectedTemplateItem.Id);

            if (template == null)
                return;

            // Stores clones, so later edits in the session do not change the saved template
            // object.
            template.TableMappings = _activeTableMappings.Select(CloneTableMapping).ToList();
            templateDefinitionService.SaveTemplate(template);

            // Reloading the list keeps the saved template selected, using its Id first and its
            // name as the fallback search text. The reselection must not apply the template again,
            // which would replace the user's field mappings with the template's stored ones.
            _suppressTemplateSelectionApply = true;
            // The finally block clears the flag even if the reload throws, so later selections
            // apply templates again.
            try
            {
                LoadAvailableTemplates(template.Id, template.Name);
            }
            finally
            {
                _suppressTemplateSelectionApply = false;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die Tabellen-Mapping-Einstellungen konnten nicht in der aktiven Vorlage gespeichert werden:\n\n" +
                ex.Message + "\n\n" +
                "Die Änderungen bleiben für diese Sitzung wirksam, gehen aber beim nächsten App-Start verloren.",
                "Vorlage konnte nicht aktualisiert werden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds the save dialog in code. The caller reaches the text boxes through a Tag chain:
    /// dialog.Tag holds the name box, and the name box's Tag holds the description box. The name is
    /// not checked here; the caller checks it after the dialog closes.
    /// </summary>
    private System.Windows.Window BuildSaveTemplateDialog()
    {
        var nameBox = new TextBox
        {
            Width = 420,
            Margin = new Thickness(0, 6, 0, 10)
        };

        var descriptionBox = new TextBox
        {
            Width = 420,
            Height = 80,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true
        };

        // This link lets the caller find the description box through the name box.
        nameBox.Tag = descriptionBox;

        // IsDefault lets Enter trigger this button; the IsCancel button closes the dialog without
        // a true result.
        var saveButton = new WinControls.Button
        {
            Content = "Speichern",
            Width = 110,
            Height = 32,
            IsDefault = true,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var cancelButton = new WinControls.Button
        {
            Content = "Abbrechen",
            Width = 110,
            Height = 32,
            IsCancel = true
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(16)
        };

        panel.Children.Add(new TextBlock { Text = "Vorlagenname" });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "Beschreibung (optional)" });
        panel.Children.Add(descriptionBox);

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        buttonPanel.Children.Add(saveButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(buttonPanel);

        var dialog = new System.Windows.Window
        {
            Title = "Vorlage speichern",
            Content = panel,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Tag = nameBox
        };

        // Setting DialogResult closes the modal dialog, and ShowDialog then returns true.
        saveButton.Click += (_, _) =>
        {
            dialog.DialogResult = true;
        };

        return dialog;
    }

    /// <summary>
    /// Copies the five mapping properties into a new instance.
    /// </summary>
    private static InvoiceFieldMapping CloneFieldMapping(InvoiceFieldMapping source)
    {
        return new InvoiceFieldMapping
        {
            FieldKey = source.FieldKey,
            CandidateId = source.CandidateId,
            ExtractionMode = source.ExtractionMode,
            SelectedPdfText = source.SelectedPdfText,
            FixedValue = source.FixedValue
        };
    }

    /// <summary>
    /// Creates new column objects as well, so changing a clone's columns leaves the source's
    /// columns unchanged.
    /// </summary>
    private static InvoiceTableMapping CloneTableMapping(InvoiceTableMapping source)
    {
        return new InvoiceTableMapping
        {
            TableIndex = source.TableIndex,
            TableTitle = source.TableTitle,
            IsPositionTable = source.IsPositionTable,
            DefaultQuantityIsOne = source.DefaultQuantityIsOne,
            UseDocumentTaxRate = source.UseDocumentTaxRate,
            DefaultTaxRate = source.DefaultTaxRate,
            DefaultUnitCode = source.DefaultUnitCode,
            Columns = source.Columns.Select(x => new InvoiceTableColumnMapping
            {
                ColumnIndex = x.ColumnIndex,
                HeaderText = x.HeaderText,
                SampleValue = x.SampleValue,
                Role = x.Role
            }).ToList()
        };
    }

    /// <summary>
    /// Copies the four reference properties into a new instance.
    /// </summary>
    private static PrecedingInvoiceReference ClonePrecedingInvoiceReference(PrecedingInvoiceReference source)
    {
        return new PrecedingInvoiceReference
        {
            InvoiceNumber = source.InvoiceNumber,
            InvoiceDate = source.InvoiceDate,
            Amount = source.Amount,
            Note = source.Note
        };
    }

    /// <summary>
    /// Saves only in mapping mode and only with a loaded invoice. Pending table edits are applied,
    /// conflicts are shown, and a name is asked for. A template with the same name is overwritten
    /// only after the user confirms.
    /// </summary>
    private void BtnSaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (IsUseTemplateMode())
        {
            MessageBox.Show(
                "Vorlagen können nur im Modus 'Neue Vorlage mappen' gespeichert werden.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (_currentInvoice == null)
        {
            MessageBox.Show(
                "Bitte zuerst eine Vorlage laden und mappen.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Applies pending table edits first, so the conflict check and the saved template both see
        // the current UI state; nothing is written to the selected template before the save is
        // confirmed.
        ApplyTableMappingsFromUi(persistToActiveTemplate: false);

        // The conflict warning is only informational; the save continues once the user closes it.
        var invoiceForConflictCheck = BuildInvoiceFromUi();
        ShowMappedSourceConflictWarning(invoiceForConflictCheck, "Speichern der Vorlage");

        var dialog = BuildSaveTemplateDialog();
        var result = dialog.ShowDialog();

        if (result != true)
            return;

        // The null-forgiving casts rely on the Tag chain set up in BuildSaveTemplateDialog.
        var nameBox = (TextBox)dialog.Tag!;
        var descriptionBox = (TextBox)nameBox.Tag!;
        var templateName = nameBox.Text.Trim();
        var templateDescription = string.IsNullOrWhiteSpace(descriptionBox.Text)
            ? string.Empty
            : descriptionBox.Text.Trim();

        // An empty name ends the save; the user has to open the dialog again.
        if (string.IsNullOrWhiteSpace(templateName))
        {
            MessageBox.Show(
                "Bitte einen Vorlagennamen eingeben.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var templateDefinitionService = new TemplateDefinitionService();
        var existingRepository = templateDefinitionService.Load();
        // Names are compared trimmed and case-insensitively, so "Kunde A" matches a stored " kunde
        // a ". Answering No cancels the whole save.
        var existingTemplate = existingRepository.Templates.FirstOrDefault(x =>
            string.Equals(x.Name?.Trim(), templateName, StringComparison.OrdinalIgnoreCase));

        if (existingTemplate != null &&
            MessageBox.Show(
                "Eine Vorlage mit diesem Namen existiert bereits. Soll sie überschrieben werden?",
                "Vorlage überschreiben",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Overwriting reuses the existing model, so its Id and any property not set below are
        // kept. A new template starts active.
        var template = existingTemplate ?? new Models.MasterData.TemplateDefinitionModel
        {
            IsActive = true
        };

        template.Name = templateName;
        template.Description = templateDescription;
        // Field mappings come from the mapping session and table mappings from the current
        // invoice, both cloned.
        template.FieldMappings = _mappingSession.FieldMappings.Select(CloneFieldMapping).ToList();
        template.TableMappings = _currentInvoice.TableMappings.Select(CloneTableMapping).ToList();

        templateDefinitionService.SaveTemplate(template);

        // Reloads the list and selects the saved template by Id, using its name as the fallback.
        LoadAvailableTemplates(preferredTemplateId: template.Id, preferredTemplateName: template.Name);

        MessageBox.Show(
            "Vorlage wurde gespeichert.",
            "Gespeichert",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void BtnCreateTemplateDefinition_Click(object sender, RoutedEventArgs e)
    {
        CreateNewTemplateDefinition();
    }

    private void BtnEditTemplateDefinition_Click(object sender, RoutedEventArgs e)
    {
        EditCurrentTemplateDefinition();
    }

    private void BtnDeleteTemplateDefinition_Click(object sender, RoutedEventArgs e)
    {
        DeleteCurrentTemplateDefinition();
    }

    /// <summary>
    /// Shows the prompt only if it has not been turned off and all four supplier fields are blank.
    /// A missing supplier counts as blank.
    /// </summary>
    private void EnsureMasterDataOnStartup()
    {
        var settings = AppSettingsService.Load();

        if (settings.SuppressMasterDataPrompt)
            return;

        var masterDataService = new MasterDataService();
        var masterData = masterDataService.Load();

        var hasSupplierData =
            !string.IsNullOrWhiteSpace(masterData.Supplier?.Name) ||
            !string.IsNullOrWhiteSpace(masterData.Supplier?.Street) ||
            !string.IsNullOrWhiteSpace(masterData.Supplier?.PostalCode) ||
            !string.IsNullOrWhiteSpace(masterData.Supplier?.City);

        if (hasSupplierData)
            return;

        var dialog = new MasterDataPromptDialog
        {
            Owner = this
        };

        dialog.ShowDialog();

        // The opt-out is saved before the editor may open, so it is kept even if editing is
        // cancelled.
        if (dialog.SuppressInFuture)
        {
            settings.SuppressMasterDataPrompt = true;
            AppSettingsService.Save(settings);
        }

        if (dialog.OpenEditor)
            OpenMasterDataEditor();
    }

    /// <summary>
    /// Ignores the change before the window has loaded. While the suppress flag is set, it only
    /// refreshes the badge. Otherwise it needs a selected template and a loaded invoice, and it
    /// then applies the template in one of two ways depending on the mode.
    /// </summary>
    private void CmbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        if (_suppressTemplateSelectionApply)
        {
            UpdateActiveTemplateBadge();
            return;
        }

        var selectedTemplate = GetSelectedTemplateItem();

        if (selectedTemplate == null)
            return;

        // Without a loaded invoice only the selection changes; the badge is not refreshed on this
        // path.
        if (!HasLoadedInvoiceContext())
            return;

        // Outside use-template mode, the selected template is applied to the current invoice being
        // mapped.
        if (!IsUseTemplateMode())
        {
            try
            {
                ApplyTemplateToCurrentInvoice(GetSelectedTemplateItem());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Fehler beim Laden der Vorlage:" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Vorlage laden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                UpdateActiveTemplateBadge();
            }

            return;
        }

        try
        {
            // In use-template mode, the template is applied to the loaded invoice together with a
            // status text that names it.
            ApplySelectedTemplateToLoadedInvoice(true, $"Vorlage gewechselt: {GetSelectedTemplateItem()?.Name}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Fehler beim Anwenden der ausgewählten Vorlage:" + Environment.NewLine + Environment.NewLine + ex.Message,
                "Vorlage anwenden",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // The badge is refreshed whether applying succeeded or failed.
            UpdateActiveTemplateBadge();
        }
    }

    /// <summary>
    /// Shows nothing when there are no conflicts. Otherwise it lists each field's label with its
    /// raw Word value and its marked PDF text, and states that editing, saving and export remain
    /// possible.
    /// </summary>
    private void ShowMappedSourceConflictWarning(InvoiceModel invoice, string actionLabel)
    {
        var conflicts = GetMappedSourceConflicts(invoice);

        if (conflicts.Count == 0)
            return;

        var lines = new List<string>
        {
            $"Hinweis vor {actionLabel}: Für einzelne bereits gemappte Felder unterscheiden sich Word-Zuordnung und markierter PDF-Text.",
            string.Empty
        };

        foreach (var conflict in conflicts)
        {
            lines.Add($"{conflict.FieldLabel}:");
            lines.Add($"Word/Zuordnung = {conflict.WordValue}");
            lines.Add($"Markierter PDF-Text = {conflict.PdfValue}");
            lines.Add(string.Empty);
        }

        lines.Add("Die Bearbeitung, das Speichern und der Export bleiben trotzdem möglich.");
        lines.Add("Bitte prüfe die betroffenen Felder aber bewusst.");

        MessageBox.Show(
            string.Join(Environment.NewLine, lines),
            "Hinweis zu Unterschieden zwischen Word und PDF",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// The editor gets a new active model, all existing templates and the master data. The result
    /// is saved only if the user confirms. The list is then reloaded with the new Id and no name
    /// fallback, and the loaded invoice is reapplied.
    /// </summary>
    private void CreateNewTemplateDefinition()
    {
        var masterDataService = new MasterDataService();
        var templateDefinitionService = new TemplateDefinitionService();
        var masterData = masterDataService.Load();
        var repository = templateDefinitionService.Load();

        var model = new Models.MasterData.TemplateDefinitionModel
        {
            IsActive = true
        };

        var dialog = new TemplateDefinitionEditorWindow(model, repository.Templates, masterData)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        templateDefinitionService.SaveTemplate(dialog.ResultModel);
        LoadAvailableTemplates(dialog.ResultModel.Id, null);

        MessageBox.Show(
            "Neue Vorlagen-Definition wurde gespeichert.",
            "Gespeichert",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        if (_currentInvoice != null)
            ReapplyInvoiceFromCurrentMappings();
    }

    /// <summary>
    /// Needs a resolvable template Id and a matching model in a freshly loaded repository;
    /// otherwise it shows a hint or an error. A confirmed result is saved and the loaded invoice is
    /// reapplied.
    /// </summary>
    private void EditCurrentTemplateDefinition()
    {
        var templateId = ResolveCurrentTemplateDefinitionId();

        if (templateId == null)
        {
            MessageBox.Show(
                "Für die aktuell ausgewählte Vorlage wurde noch keine neue Vorlagen-Definition gefunden.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var masterDataService = new MasterDataService();
        var templateDefinitionService = new TemplateDefinitionService();
        var masterData = masterDataService.Load();
        var repository = templateDefinitionService.Load();
        var model = repository.Templates.FirstOrDefault(x => x.Id == templateId.Value);

        if (model == null)
        {
            MessageBox.Show(
                "Die Vorlagen-Definition konnte nicht geladen werden.",
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var dialog = new TemplateDefinitionEditorWindow(model, repository.Templates, masterData)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        templateDefinitionService.SaveTemplate(dialog.ResultModel);

        MessageBox.Show(
            "Vorlagen-Definition wurde aktualisiert.",
            "Gespeichert",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        if (_currentInvoice != null)
            ReapplyInvoiceFromCurrentMappings();
    }

    /// <summary>
    /// Deletes by Id only after the user confirms. The message states that the old mapping template
    /// is not affected, and the loaded invoice is reapplied afterwards.
    /// </summary>
    private void DeleteCurrentTemplateDefinition()
    {
        var templateId = ResolveCurrentTemplateDefinitionId();

        if (templateId == null)
        {
            MessageBox.Show(
                "Für die aktuell ausgewählte Vorlage wurde noch keine neue Vorlagen-Definition gefunden.",
                "Hinweis",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var result = MessageBox.Show(
            "Soll die neue Vorlagen-Definition wirklich gelöscht werden?\n\nDie alte Mapping-Vorlage bleibt davon unberührt.",
            "Vorlagen-Definition löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        var templateDefinitionService = new TemplateDefinitionService();
        templateDefinitionService.DeleteTemplate(templateId.Value);

        MessageBox.Show(
            "Vorlagen-Definition wurde gelöscht.",
            "Gelöscht",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        if (_currentInvoice != null)
            ReapplyInvoiceFromCurrentMappings();
    }

    /// <summary>
    /// Checks each key from GetConflictCheckFieldKeys. A field is skipped if it has no mapping, no
    /// marked PDF text, or if either side is blank after normalization. Normalized values are
    /// compared ignoring case, so "re-12" and "RE-12" do not conflict. A conflict reports the raw
    /// values rather than the normalized ones.
    /// </summary>
    private List<SourceFieldConflict> GetMappedSourceConflicts(InvoiceModel invoice)
    {
        var conflicts = new List<SourceFieldConflict>();

        foreach (var fieldKey in GetConflictCheckFieldKeys())
        {
            var mapping = _mappingSession.GetMapping(fieldKey);
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.SelectedPdfText))
                continue;

            var wordValue = NormalizeFieldValueForConflictCompare(
                fieldKey,
                GetInvoiceFieldValue(invoice, fieldKey));

            // The PDF side goes through the preview normalization before the conflict
            // normalization, so both sides end in the same comparable form.
            var pdfValue = GetComparablePdfFieldValue(fieldKey, mapping.SelectedPdfText);

            if (string.IsNullOrWhiteSpace(wordValue) || string.IsNullOrWhiteSpace(pdfValue))
                continue;

            if (!string.Equals(wordValue, pdfValue, StringComparison.OrdinalIgnoreCase))
            {
                conflicts.Add(new SourceFieldConflict
                {
                    FieldKey = fieldKey,
                    FieldLabel = GetFieldDisplayName(fieldKey),
                    WordValue = GetInvoiceFieldValue(invoice, fieldKey),
                    PdfValue = mapping.SelectedPdfText ?? string.Empty
                });
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Lists twelve keys. Description is not among them, so it is never checked for conflicts.
    /// </summary>
    private static IEnumerable<InvoiceFieldKey> GetConflictCheckFieldKeys()
    {
        yield return InvoiceFieldKey.SupplierName;
        yield return InvoiceFieldKey.CustomerName;
        yield return InvoiceFieldKey.InvoiceNumber;
        yield return InvoiceFieldKey.InvoiceDate;
        yield return InvoiceFieldKey.PerformanceDate;
        yield return InvoiceFieldKey.PerformancePeriodStart;
        yield return InvoiceFieldKey.PerformancePeriodEnd;
        yield return InvoiceFieldKey.DueText;
        yield return InvoiceFieldKey.NetAmount;
        yield return InvoiceFieldKey.VatAmount;
        yield return InvoiceFieldKey.TotalAmount;
        yield return InvoiceFieldKey.PrepaidAmount;
    }

    /// <summary>
    /// A null property gives an empty string, and any key not listed here gives an empty string
    /// too. An empty value makes the conflict check skip that field.
    /// </summary>
    private static string GetInvoiceFieldValue(InvoiceModel invoice, InvoiceFieldKey fieldKey)
    {
        return fieldKey switch
        {
            InvoiceFieldKey.SupplierName => invoice.SupplierName ?? string.Empty,
            InvoiceFieldKey.CustomerName => invoice.CustomerName ?? string.Empty,
            InvoiceFieldKey.InvoiceNumber => invoice.InvoiceNumber ?? string.Empty,
            InvoiceFieldKey.InvoiceDate => invoice.InvoiceDate ?? string.Empty,
            InvoiceFieldKey.PerformanceDate => invoice.PerformanceDate ?? string.Empty,
            InvoiceFieldKey.PerformancePeriodStart => invoice.PerformancePeriodStart ?? string.Empty,
            InvoiceFieldKey.PerformancePeriodEnd => invoice.PerformancePeriodEnd ?? string.Empty,
            InvoiceFieldKey.DueText => invoice.DueText ?? string.Empty,
            InvoiceFieldKey.NetAmount => invoice.NetAmount ?? string.Empty,
            InvoiceFieldKey.VatAmount => invoice.VatAmount ?? string.Empty,
            InvoiceFieldKey.TotalAmount => invoice.TotalAmount ?? string.Empty,
            InvoiceFieldKey.PrepaidAmount => invoice.PrepaidAmount ?? string.Empty,
            InvoiceFieldKey.Description => invoice.Description ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Passes the PDF text through the engine's preview normalization, using an empty InvoiceModel
    /// as context, and then through the same conflict normalization as the Word value.
    /// </summary>
    private static string GetComparablePdfFieldValue(InvoiceFieldKey fieldKey, string pdfText)
    {
        var tempInvoice = new InvoiceModel();
        var normalized = InvoiceMappingEngine.NormalizeFieldValueForPreview(tempInvoice, fieldKey, pdfText);
        return NormalizeFieldValueForConflictCompare(fieldKey, normalized);
    }
}
