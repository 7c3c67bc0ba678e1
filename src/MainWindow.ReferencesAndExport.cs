/*
 * Keeps the references card and the export flow of the main window: the current invoice's buyer
 * reference, preceding-invoice references and recipient extension fields are stored per customer
 * profile and template definition, and the card's status badges are redrawn from the invoice.
 * Preceding references are edited in a modal dialog built in code, whose
 * PrepaidReferenceDialogContext works on a cloned list and writes it back to the invoice only on
 * save. Export runs a fixed chain on the data built from the UI: emptiness check, validation
 * prompt, source warnings, format choice, save dialog, then the XML or ZUGFeRD exporter. The saved
 * path is kept in _lastExportedFilePath so the validate button can reopen it later.
 * _currentInvoice is the shared state that every step reads, and each entry point checks it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;
using tab2bill.Exports;
using tab2bill.Windows;

namespace tab2bill;

public partial class MainWindow
{
    /// <summary>
    /// Requires a loaded invoice and a resolvable template definition id. It upserts the customer
    /// profile from the invoice address, writes the extension fields, then stores BuyerReference in
    /// the settings record for the pair (profile id, template id). Unlike
    /// SaveReferencesForCurrentCustomerAndTemplate it leaves SavedPrecedingInvoices alone, so an
    /// existing record keeps the list it already had.
    /// </summary>
    private void SaveBuyerReferenceForCurrentCustomerAndTemplate()
    {
        if (_currentInvoice == null)
        {
            System.Windows.MessageBox.Show("Bitte zuerst eine Rechnung laden.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // A null id means no template definition matched the current selection; the method returns
        // before anything is written, so profile and settings stay untouched.
        var templateDefinitionId = ResolveCurrentTemplateDefinitionId();
        if (templateDefinitionId == null)
        {
            System.Windows.MessageBox.Show("Für die aktuell ausgewählte Vorlage wurde noch keine neue TemplateDefinition gefunden.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var profileService = new CustomerProfileService();
        var templateSettingsService = new CustomerTemplateSettingsService();

        // The customer name is also passed as the factory's last two arguments.
        var profile = tab2bill.Services.CustomerProfileFactory.Create(
            _currentInvoice.CustomerName,
            _currentInvoice.CustomerStreet,
            _currentInvoice.CustomerHouseNumber,
            _currentInvoice.CustomerPostalCode,
            _currentInvoice.CustomerCity,
            _currentInvoice.CustomerCountry,
            _currentInvoice.CustomerName,
            _currentInvoice.CustomerName);
        // The returned profile replaces the local one, and its Id is the key for both the
        // extension-field update and the settings lookup below.
        profile = profileService.SaveOrUpdate(profile);

        // Factur-X-Felder des Rechnungsempfängers persistieren (CustomerRegistrationName,
        // CustomerVatId, CustomerElectronicAddress etc.)
        profileService.UpdateExtensionFields(
            profileId: profile.Id,
            registrationName: _currentInvoice.CustomerRegistrationName,
            vatId: _currentInvoice.CustomerVatId,
            electronicAddress: _currentInvoice.CustomerElectronicAddress,
            electronicAddressSchemeId: _currentInvoice.CustomerElectronicAddressSchemeId);

        // The lookup uses both keys. When no record exists, a new model is created carrying both
        // ids, so the single SaveOrUpdate call below handles first and repeated saves alike.
        var setting = templateSettingsService.Find(profile.Id, templateDefinitionId.Value);
        if (setting == null)
        {
            setting = new CustomerTemplateSettingsModel
            {
                CustomerProfileId = profile.Id,
                TemplateDefinitionId = templateDefinitionId.Value
            };
        }

        // A null reference is stored as an empty string, so a cleared reference overwrites an
        // earlier value instead of being skipped.
        setting.BuyerReference = _currentInvoice.BuyerReference ?? string.Empty;
        // Every save marks the record active, including one that was inactive before.
        setting.IsActive = true;
        templateSettingsService.SaveOrUpdate(setting);

        System.Windows.MessageBox.Show(
            "BuyerReference und Kundendaten wurden für Kunde + Vorlage gespeichert.",
            "Gespeichert",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Works like SaveBuyerReferenceForCurrentCustomerAndTemplate, but also stores a copy of the
    /// invoice's preceding references. Afterwards it shows a confirmation listing the recipient,
    /// the template, the buyer reference and how many references were kept.
    /// </summary>
    private void SaveReferencesForCurrentCustomerAndTemplate()
    {
        if (_currentInvoice == null)
        {
            System.Windows.MessageBox.Show("Bitte zuerst eine Rechnung laden.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var templateDefinitionId = ResolveCurrentTemplateDefinitionId();
        if (templateDefinitionId == null)
        {
            System.Windows.MessageBox.Show("Für die aktuell ausgewählte Vorlage wurde noch keine TemplateDefinition gefunden.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var profileService = new CustomerProfileService();
        var templateSettingsService = new CustomerTemplateSettingsService();

        var profile = tab2bill.Services.CustomerProfileFactory.Create(
            _currentInvoice.CustomerName,
            _currentInvoice.CustomerStreet,
            _currentInvoice.CustomerHouseNumber,
            _currentInvoice.CustomerPostalCode,
            _currentInvoice.CustomerCity,
            _currentInvoice.CustomerCountry,
            _currentInvoice.CustomerName,
            _currentInvoice.CustomerName);
        profile = profileService.SaveOrUpdate(profile);

        // Factur-X-Felder des Rechnungsempfängers persistieren
        profileService.UpdateExtensionFields(
            profileId: profile.Id,
            registrationName: _currentInvoice.CustomerRegistrationName,
            vatId: _currentInvoice.CustomerVatId,
            electronicAddress: _currentInvoice.CustomerElectronicAddress,
            electronicAddressSchemeId: _currentInvoice.CustomerElectronicAddressSchemeId);

        var setting = templateSettingsService.Find(profile.Id, templateDefinitionId.Value);
        if (setting == null)
        {
            setting = new CustomerTemplateSettingsModel
            {
                CustomerProfileId = profile.Id,
                TemplateDefinitionId = templateDefinitionId.Value
            };
        }

        setting.BuyerReference = _currentInvoice.BuyerReference ?? string.Empty;
        // Each reference is copied into a new object, so later edits to the invoice's reference
        // objects don't change what this setting holds. A null list becomes an empty one, giving a
        // count of 0 below.
        setting.SavedPrecedingInvoices = (_currentInvoice.PrecedingInvoices ?? new List<PrecedingInvoiceReference>())
            .Select(x => new PrecedingInvoiceReference
            {
                InvoiceNumber = x.InvoiceNumber,
                InvoiceDate = x.InvoiceDate,
                Amount = x.Amount,
                Note = x.Note
            }).ToList();
        setting.IsActive = true;
        templateSettingsService.SaveOrUpdate(setting);

        // Ausführlichere Bestätigung: Zeigt welche Vorlage, welcher Empfänger, welche Felder
        var templateName = GetSelectedTemplateItem()?.Name ?? "(unbekannte Vorlage)";
        // Pluralisation check: a count of 1 adds no suffix, and a count of 3 reads "3
        // Abschlags-/Vorrechnungsreferenzen.".
        var precedingCount = setting.SavedPrecedingInvoices.Count;
        var precedingSummary = precedingCount > 0
            ? $"{precedingCount} Abschlags-/Vorrechnungsreferenz{(precedingCount == 1 ? "" : "en")}."
            : "Keine Abschlags-/Vorrechnungsreferenzen.";

        // Each address part is trimmed, and null becomes "", so the comparisons below never see
        // null.
        var recipientStreet = _currentInvoice.CustomerStreet?.Trim() ?? "";
        var recipientHouse = _currentInvoice.CustomerHouseNumber?.Trim() ?? "";
        var recipientPlz = _currentInvoice.CustomerPostalCode?.Trim() ?? "";
        var recipientCity = _currentInvoice.CustomerCity?.Trim() ?? "";
        // The house number is appended only when it is non-blank and not already in the street
        // text: "Hauptstr." with "5" gives "Hauptstr. 5", while "Hauptstr. 5" with "5" stays as it
        // is.
        var fullRecipientStreet = (!string.IsNullOrWhiteSpace(recipientHouse) && !recipientStreet.Contains(recipientHouse))
            ? (recipientStreet + " " + recipientHouse).Trim()
            : recipientStreet;
        string recipientPlzCity;
        // Equal values, including both empty, are shown once. When both are filled, a city that
        // already starts with the postal code is used alone: "10115" with "10115 Berlin" gives
        // "10115 Berlin", and "10115" with "Berlin" gives the same. If only one is filled, that
        // one is used.
        if (recipientPlz == recipientCity)
            recipientPlzCity = recipientPlz;
        else if (!string.IsNullOrWhiteSpace(recipientPlz) && !string.IsNullOrWhiteSpace(recipientCity))
            recipientPlzCity = recipientCity.StartsWith(recipientPlz) ? recipientCity : recipientPlz + " " + recipientCity;
        else
            recipientPlzCity = (recipientPlz + recipientCity).Trim();

        // Blank parts are dropped so the message has no empty lines. The join inserts spaces after
        // each newline so follow-up lines line up under the value after "Empfänger:".
        var recipientInfo = new[]
        {
            _currentInvoice.CustomerName?.Trim(),
            fullRecipientStreet,
            recipientPlzCity,
            _currentInvoice.CustomerCountry?.Trim()
        }.Where(x => !string.IsNullOrWhiteSpace(x));
        var recipientInfoText = string.Join("\n              ", recipientInfo);
        // This fallback appears only when name, street, postal/city and country are all blank.
        if (string.IsNullOrWhiteSpace(recipientInfoText))
            recipientInfoText = "(Rechnungsempfänger nicht erkannt – bitte Vorlage prüfen)";

        // A blank buyer reference is shown as "(leer)" rather than as an empty value.
        System.Windows.MessageBox.Show(
            $"Gespeichert für:\n\n" +
            $"Empfänger:    {recipientInfoText}\n" +
            $"Vorlage:         {templateName}\n\n" +
            $"BuyerReference:  {(string.IsNullOrWhiteSpace(setting.BuyerReference) ? "(leer)" : setting.BuyerReference)}\n" +
            $"{precedingSummary}",
            "Für Kunden gemerkt",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Does nothing without an invoice. It pushes BuyerReference into the inline box, then redraws
    /// the buyer, preceding and customer-extension parts of the card in that order.
    /// </summary>
    private void RefreshReferencesCard()
    {
        if (_currentInvoice == null) return;

        // The flag is raised only around this one assignment and cleared right after, so only the
        // programmatic write is covered and later typing is handled normally.
        _suppressBuyerRefTextChanged = true;
        // Each control is null-checked, so the refresh skips elements that aren't present.
        if (TxtBuyerReferenceInline != null)
            TxtBuyerReferenceInline.Text = _currentInvoice.BuyerReference ?? string.Empty;
        _suppressBuyerRefTextChanged = false;

        RefreshBuyerRefStatus();
        RefreshPrecedingRefStatus();
        RefreshCustomerExtensionCard();
    }

    /// <summary>
    /// Copies the three extension fields into their inline boxes, with null shown as empty, and
    /// then redraws the status badge.
    /// </summary>
    private void RefreshCustomerExtensionCard()
    {
        if (_currentInvoice == null) return;

        // Vor programmatischem Setzen Flag setzen (sonst feuert TextChanged → falscher Save):
        _suppressCustomerExtTextChanged = true;
        if (TxtCustomerRegistrationNameInline != null)
            TxtCustomerRegistrationNameInline.Text = _currentInvoice.CustomerRegistrationName ?? string.Empty;
        if (TxtCustomerElectronicAddressInline != null)
            TxtCustomerElectronicAddressInline.Text = _currentInvoice.CustomerElectronicAddress ?? string.Empty;
        if (TxtCustomerVatIdInline != null)
            TxtCustomerVatIdInline.Text = _currentInvoice.CustomerVatId ?? string.Empty;
        _suppressCustomerExtTextChanged = false;

        RefreshCustomerExtensionStatus();
    }

    /// <summary>
    /// The badge reads "vollständig" only when both the registration name and the electronic
    /// address are non-blank. The VAT id is not part of the check.
    /// </summary>
    private void RefreshCustomerExtensionStatus()
    {
        // The method also works with no invoice loaded: the null-conditional reads give false, so
        // the badge shows "unvollständig".
        if (BdCustomerExtStatus == null || TxtCustomerExtStatus == null) return;

        bool hasRegName = !string.IsNullOrWhiteSpace(_currentInvoice?.CustomerRegistrationName);
        bool hasElec = !string.IsNullOrWhiteSpace(_currentInvoice?.CustomerElectronicAddress);

        if (hasRegName && hasElec)
        {
            BdCustomerExtStatus.Background  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 245, 234));
            BdCustomerExtStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(151, 203, 164));
            TxtCustomerExtStatus.Text = "vollständig";
            TxtCustomerExtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 120, 67));
        }
        else
        {
            BdCustomerExtStatus.Background  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 240, 240));
            BdCustomerExtStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 168, 168));
            TxtCustomerExtStatus.Text = "unvollständig";
            TxtCustomerExtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 60, 60));
        }
    }

    /// <summary>
    /// A non-blank buyer reference gets "vorhanden" with the same palette the other badges use for
    /// their positive state. Blank or missing gets the neutral "nicht nötig".
    /// </summary>
    private void RefreshBuyerRefStatus()
    {
        if (BdBuyerRefStatus == null || TxtBuyerRefStatus == null) return;

        if (!string.IsNullOrWhiteSpace(_currentInvoice?.BuyerReference))
        {
            BdBuyerRefStatus.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 245, 234));
            BdBuyerRefStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(151, 203, 164));
            TxtBuyerRefStatus.Text = "vorhanden";
            TxtBuyerRefStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 120, 67));
        }
        else
        {
            BdBuyerRefStatus.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 243, 245));
            BdBuyerRefStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 221, 227));
            TxtBuyerRefStatus.Text = "nicht nötig";
            TxtBuyerRefStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 117, 125));
        }
    }

    /// <summary>
    /// Redraws the preceding-reference badge and the summary list from the invoice's references,
    /// treating a missing invoice or list as empty.
    /// </summary>
    private void RefreshPrecedingRefStatus()
    {
        if (BdPrecedingRefStatus == null || TxtPrecedingRefStatus == null) return;

        var refs = _currentInvoice?.PrecedingInvoices ?? new List<PrecedingInvoiceReference>();

        if (refs.Count > 0)
        {
            BdPrecedingRefStatus.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 245, 234));
            BdPrecedingRefStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(151, 203, 164));
            // Example: 1 gives "1 Referenz", 2 gives "2 Referenzen".
            TxtPrecedingRefStatus.Text = $"{refs.Count} Referenz{(refs.Count == 1 ? "" : "en")}";
            TxtPrecedingRefStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 120, 67));
        }
        else
        {
            BdPrecedingRefStatus.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 243, 245));
            BdPrecedingRefStatus.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(215, 221, 227));
            TxtPrecedingRefStatus.Text = "nicht nötig";
            TxtPrecedingRefStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(108, 117, 125));
        }

        // Each reference becomes one line of its non-blank fields, each with a label and joined by
        // " | ". A number "A-1" with an amount "500,00" gives "Nr: A-1  |  Betrag: 500,00". A
        // reference with all fields blank gives an empty line. ItemsSource gets a new list on
        // every call.
        if (LstPrecedingRefSummary != null)
        {
            var summary = refs.Select(r =>
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(r.InvoiceNumber)) parts.Add("Nr: " + r.InvoiceNumber);
                if (!string.IsNullOrWhiteSpace(r.InvoiceDate)) parts.Add("Datum: " + r.InvoiceDate);
                if (!string.IsNullOrWhiteSpace(r.Amount)) parts.Add("Betrag: " + r.Amount);
                if (!string.IsNullOrWhiteSpace(r.Note)) parts.Add("Hinweis: " + r.Note);
                return string.Join("  |  ", parts);
            }).ToList();

            LstPrecedingRefSummary.ItemsSource = summary;
        }
    }

    /// <summary>
    /// Shows a hint instead of the dialog when no invoice is loaded.
    /// </summary>
    private void BtnEditPrepaidReferences_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_currentInvoice == null)
        {
            System.Windows.MessageBox.Show("Bitte zuerst eine Rechnung laden.", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        ShowPrepaidReferenceDialog();
    }

    private void ShowPrepaidReferenceDialog()
    {
        if (_currentInvoice == null) return;

        // The dialog edits a cloned list so Cancel leaves the invoice's references unchanged; only
        // the save handler in PrepaidReferenceDialogContext can write them back.
        var workingCopy = (_currentInvoice.PrecedingInvoices ?? new List<PrecedingInvoiceReference>())
            .Select(ClonePrecedingInvoiceReference)
            .ToList();

        // PrepaidReferenceDialogContext holds the window and row panel that the button handlers
        // need; window must be assigned before ShowDialog so the handlers can close it.
        var ctx = new PrepaidReferenceDialogContext(this);
        var window = new System.Windows.Window
        {
            Title = "Referenzen zu Abschlagszahlungen",
            Width = 760,
            Height = 520,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = this
        };
        ctx.window = window;

        var root = new System.Windows.Controls.DockPanel
        {
            Margin = new System.Windows.Thickness(12)
        };

        var header = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        };
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Hier können optionale Referenzrechnungen für Abschlagszahlungen gepflegt werden.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontWeight = System.Windows.FontWeights.SemiBold
        });
        // Shows the invoice's PrepaidAmount as passed through NormalizeAmount, for reference while
        // the rows are filled in.
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Erkannte Abschlagszahlung: " + NormalizeAmount(_currentInvoice.PrepaidAmount),
            Margin = new System.Windows.Thickness(0, 6, 0, 0)
        });

        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        root.Children.Add(header);

        // rowsPanel must be assigned before RenderPrepaidRows, because rendering clears and fills
        // this panel.
        ctx.rowsPanel = new System.Windows.Controls.StackPanel();
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Content = ctx.rowsPanel
        };
        // The context keeps this same list, so add and remove change workingCopy, and only the
        // save handler hands it to the invoice.
        ctx.RenderPrepaidRows(workingCopy);
        System.Windows.Controls.DockPanel.SetDock(scroll, System.Windows.Controls.Dock.Top);
        root.Children.Add(scroll);

        var footer = new System.Windows.Controls.WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        };

        var btnAdd = new System.Windows.Controls.Button
        {
            Content = "Referenz hinzufügen",
            Width = 150,
            Height = 34,
            Margin = new System.Windows.Thickness(0, 0, 10, 0)
        };

        var btnSave = new System.Windows.Controls.Button
        {
            Content = "Übernehmen",
            Width = 120,
            Height = 34,
            Margin = new System.Windows.Thickness(0, 0, 10, 0)
        };

        var btnCancel = new System.Windows.Controls.Button
        {
            Content = "Abbrechen",
            Width = 120,
            Height = 34
        };

        // All three handlers live on the context, which holds the window and the rows they act on.
        btnAdd.Click += ctx.BtnAddPrepaidRow_Click;
        btnSave.Click += ctx.BtnSavePrepaidReferences_Click;
        btnCancel.Click += ctx.BtnCancelPrepaidReferences_Click;

        footer.Children.Add(btnAdd);
        footer.Children.Add(btnSave);
        footer.Children.Add(btnCancel);

        // The footer is docked bottom and placed before the scroll area, so it is laid out first
        // and the scroll area, as the last child, only fills the height that is left.
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Insert(root.Children.IndexOf(scroll), footer);

        window.Content = root;
        // ShowDialog blocks until a handler sets DialogResult or the window is closed. Closing
        // through the title bar leaves the invoice unchanged, just like Cancel.
        window.ShowDialog();
    }

    /// <summary>
    /// Builds the export model and an invoice from the UI, then passes them through these gates in
    /// order: no data at all, validation findings with a Yes/No prompt, the mapped-source warning,
    /// the PDF/Word mismatch check, and the format dialog. Cancelling at any prompt ends the export
    /// without writing anything.
    /// </summary>
    private void BtnExportXRechnung_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var exportModel = BuildExportModelFromUi();
            var uiInvoice = BuildInvoiceFromUi();

            // Data counts as missing only when all four fields are blank. Any one filled field
            // lets the export go on.
            if (string.IsNullOrWhiteSpace(exportModel.InvoiceNumber) &&
                string.IsNullOrWhiteSpace(exportModel.InvoiceDate) &&
                string.IsNullOrWhiteSpace(exportModel.TotalAmount) &&
                string.IsNullOrWhiteSpace(exportModel.Description))
            {
                System.Windows.MessageBox.Show("Es sind noch keine Rechnungsdaten vorhanden.\n\nBitte zuerst eine Word-Datei laden.",
                    "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var validationResults = InvoiceValidator.ValidateForExport(exportModel);
            if (validationResults.Count > 0)
            {
                // The first bullet is added in the message text and the join adds the rest:
                // ["A","B"] becomes "• A", newline, "• B".
                var message = string.Join(Environment.NewLine + "• ", validationResults);
                var proceed = System.Windows.MessageBox.Show(
                    "Vor dem Export wurden folgende Hinweise gefunden:" +
                    Environment.NewLine + Environment.NewLine +
                    "• " + message + Environment.NewLine + Environment.NewLine +
                    "Trotzdem exportieren?",
                    "Validierung",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (proceed != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // The export continues after this call; only the mismatch check below can stop it
            // here.
            ShowMappedSourceConflictWarning(uiInvoice, "Export");

            if (!CheckAndWarnPdfWordMismatch(isExport: true))
                return;

            // The dialog is told whether a Word source path is set and that file exists on disk.
            var formatDialog = new tab2bill.Windows.ExportFormatDialog(
                !string.IsNullOrWhiteSpace(_currentWordSourcePath) && File.Exists(_currentWordSourcePath))
            {
                Owner = this
            };

            if (formatDialog.ShowDialog() != true)
                return;

            var chosenFormat = formatDialog.SelectedFormat;
            // A null invoice number falls back to "Rechnung" before it is made safe for a file
            // name.
            var safeInvNum = MakeSafeFileName(exportModel.InvoiceNumber ?? "Rechnung");

            // Any format other than ZugferdPdf, including future enum values, goes to the XML
            // export.
            switch (chosenFormat)
            {
                case tab2bill.Windows.ExportFormat.ZugferdPdf:
                    ExportZugferdPdf(exportModel, safeInvNum);
                    break;
                case tab2bill.Windows.ExportFormat.XRechnungCii:
                default:
                    ExportXmlCii(exportModel, safeInvNum);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // Exceptions from building, validation, dialogs or either exporter end up here and are
            // shown as a message. Nothing is rethrown, and _lastExportedFilePath keeps its earlier
            // value.
            System.Windows.MessageBox.Show("Fehler beim Export:\n\n" + ex.Message,
                "Fehler", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void ExportZugferdPdf(tab2bill.Models.InvoiceExportModel exportModel, string safeInvNum)
    {
        // The Word file is checked again because the PDF is produced from the .docx, and the file
        // may have disappeared since the format dialog.
        if (string.IsNullOrWhiteSpace(_currentWordSourcePath) || !System.IO.File.Exists(_currentWordSourcePath))
        {
            System.Windows.MessageBox.Show(
                "Kein Word-Dokument geladen.\n\nBitte laden Sie zuerst die .docx-Rechnung, damit tab2bill daraus die ZUGFeRD-PDF/A-3 erzeugen kann.",
                "Word-Dokument fehlt",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "ZUGFeRD-PDF speichern",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            FileName = BuildSuggestedExportFileName(safeInvNum, ".pdf"),
            AddExtension = true,
            DefaultExt = ".pdf",
            OverwritePrompt = true
        };

        if (dlg.ShowDialog() != true)
            return;

        // The null-forgiving operator relies on the check at the top of this method.
        tab2bill.Exports.ZugferdPipelineExporter.Export(
            exportModel,
            _currentWordSourcePath!,
            dlg.FileName);

        // The path is recorded only after Export returns. If it throws, the exception skips this
        // line and the validation dialog.
        _lastExportedFilePath = dlg.FileName;

        ShowValidationDialog(
            dlg.FileName,
            "Die ZUGFeRD-eRechnung wurde gespeichert. Die PDF/A-3 enthält die XRechnung als eingebettetes CII-XML — konform zu ZUGFeRD 2.x / EN 16931.");
    }

    private void ExportXmlCii(tab2bill.Models.InvoiceExportModel exportModel, string safeInvNum)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "XRechnung-XML speichern",
            Filter = "XML-Dateien (*.xml)|*.xml",
            FileName = BuildSuggestedExportFileName(safeInvNum, ".xml"),
            AddExtension = true,
            DefaultExt = ".xml",
            OverwritePrompt = true
        };

        if (dlg.ShowDialog() != true)
            return;

        // Unlike the PDF path, this export needs only the model and the target file.
        tab2bill.Exports.InvoiceCiiExporter.ExportSimpleXml(exportModel, dlg.FileName);

        _lastExportedFilePath = dlg.FileName;

        ShowValidationDialog(
            dlg.FileName,
            "Die XRechnung-XML wurde gespeichert.");
    }

    /// <summary>
    /// Prefers the Word file's base name, with invalid file-name characters replaced by '_':
    /// "C:\x\Rechnung 12.docx" suggests "Rechnung 12.pdf". The name is used even if the file no
    /// longer exists. Without a Word path, ".pdf" (ignoring case) gets "eRechnung_" and any other
    /// extension gets "XRechnung_", e.g. "XRechnung_R-100.xml".
    /// </summary>
    private string BuildSuggestedExportFileName(string safeInvNum, string extension)
    {
        var baseName = !string.IsNullOrWhiteSpace(_currentWordSourcePath)
            ? System.IO.Path.GetFileNameWithoutExtension(_currentWordSourcePath)
            : null;

        if (!string.IsNullOrWhiteSpace(baseName))
        {
            foreach (var invalidChar in System.IO.Path.GetInvalidFileNameChars())
                baseName = baseName.Replace(invalidChar, '_');

            return baseName + extension;
        }

        var prefix = string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)
            ? "eRechnung_"
            : "XRechnung_";

        return prefix + safeInvNum + extension;
    }

    /// <summary>
    /// Opens the validation dialog with the last exported file if it still exists, and with null
    /// otherwise.
    /// </summary>
    private void BtnValidate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? filePathToOpen = null;

        if (!string.IsNullOrWhiteSpace(_lastExportedFilePath) &&
            System.IO.File.Exists(_lastExportedFilePath))
        {
            filePathToOpen = _lastExportedFilePath;
        }

        ShowValidationDialog(filePathToOpen, null);
    }

    private void ShowValidationDialog(string? filePath, string? exportSuccessMessage)
    {
        // Every call here passes true as the second argument. The success message is null when the
        // dialog is opened from the validate button.
        var dialog = new tab2bill.Windows.ValidationResultDialog(filePath, true, exportSuccessMessage)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// Trims and upper-cases the PDF line, then scores only candidates whose Id starts with
    /// "paragraph:". Scores of zero or less are dropped, and the highest score wins.
    /// OrderByDescending is stable, so on a tie the candidate that comes first in
    /// _currentCandidates is returned. Returns null for blank input or when nothing scores.
    /// </summary>
    private DocumentFieldCandidate? FindCandidateMatchingText(string? pdfLine)
    {
        if (string.IsNullOrWhiteSpace(pdfLine))
            return null;

        var norm = pdfLine.Trim().ToUpperInvariant();
        return _currentCandidates
            .Where(c => c.Id.StartsWith("paragraph:"))
            .Select(c => new { Candidate = c, Score = ScoreTextMatch(c.RawValue, norm) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Candidate)
            .FirstOrDefault();
    }

    /// <summary>
    /// State of the prepaid-reference dialog: the window, its row panel and the working copy the
    /// rows edit. Only the save handler writes the copy back to the invoice.
    /// </summary>
    private sealed class PrepaidReferenceDialogContext
    {
        private readonly MainWindow _owner;
        /// <summary>
        /// Replaced by each RenderPrepaidRows call and then shared by the add, remove and save
        /// handlers, so all of them act on the same list.
        /// </summary>
        private List<PrecedingInvoiceReference> _rows = new();

        /// <summary>
        /// Both are assigned by ShowPrepaidReferenceDialog before the dialog is shown, which is why
        /// null! suffices here.
        /// </summary>
        public System.Windows.Window window = null!;
        public StackPanel rowsPanel = null!;

        public PrepaidReferenceDialogContext(MainWindow owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Rebuilds the whole panel from the list on every call. Each row gets four equal star
        /// columns for the fields and an auto-sized fifth column for its remove button.
        /// </summary>
        public void RenderPrepaidRows(List<PrecedingInvoiceReference> rows)
        {
            _rows = rows;
            rowsPanel.Children.Clear();

            foreach (var row in rows)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                for (int i = 0; i < 4; i++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The setter lambdas capture the row object, so typing writes directly into the
                // working copy with no separate collect step on save.
                AddField(grid, 0, "Rechnungsnummer", row.InvoiceNumber, v => row.InvoiceNumber = v);
                AddField(grid, 1, "Rechnungsdatum", row.InvoiceDate, v => row.InvoiceDate = v);
                AddField(grid, 2, "Betrag", row.Amount, v => row.Amount = v);
                AddField(grid, 3, "Notiz", row.Note, v => row.Note = v);

                var btnRemove = new Button { Content = "Entfernen", Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Bottom };
                // Removal takes the row out of the shared list and re-renders everything, so the
                // remaining rows get new text boxes bound to the same objects.
                btnRemove.Click += (_, _) =>
                {
                    _rows.Remove(row);
                    RenderPrepaidRows(_rows);
                };
                Grid.SetColumn(btnRemove, 4);
                grid.Children.Add(btnRemove);

                rowsPanel.Children.Add(grid);
            }
        }

        private static void AddField(Grid grid, int column, string label, string? value, Action<string> setValue)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            panel.Children.Add(new TextBlock { Text = label });
            var box = new TextBox { Text = value ?? string.Empty };
            // Every change writes the trimmed text, so the model drops leading and trailing spaces
            // even though the box still shows them.
            box.TextChanged += (_, _) => setValue(box.Text.Trim());
            panel.Children.Add(box);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
        }

        public void BtnAddPrepaidRow_Click(object sender, RoutedEventArgs e)
        {
            // A new row starts with all fields empty; if it is saved untouched, the save filter
            // drops it.
            _rows.Add(new PrecedingInvoiceReference());
            RenderPrepaidRows(_rows);
        }

        public void BtnSavePrepaidReferences_Click(object sender, RoutedEventArgs e)
        {
            if (_owner._currentInvoice == null) return;

            // Rows whose four fields are all blank are dropped. The invoice receives the
            // working-copy objects themselves, then the field list is refreshed and setting
            // DialogResult closes the modal window.
            _owner._currentInvoice.PrecedingInvoices = _rows
                .Where(x => !string.IsNullOrWhiteSpace(x.InvoiceNumber) || !string.IsNullOrWhiteSpace(x.InvoiceDate)
                    || !string.IsNullOrWhiteSpace(x.Amount) || !string.IsNullOrWhiteSpace(x.Note))
                .ToList();
            _owner.RefreshInvoiceFieldList();
            window.DialogResult = true;
        }

        public void BtnCancelPrepaidReferences_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window and discards the working copy, so the invoice keeps its previous
            // references.
            window.DialogResult = false;
        }
    }
}
