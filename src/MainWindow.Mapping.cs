/*
 * Runs the field-mapping screen. It keeps one field selected across several mapping lists,
 * rebuilds the invoice from the current mapping session, and refills every mapping and
 * invoice-view list with status-coloured rows. Removing a mapping leads to
 * ReapplyInvoiceFromCurrentMappings. That method builds a new invoice from the detected source and
 * `_mappingSession`, puts back customer defaults that mapping alone does not produce, and attaches
 * cloned table mappings and lines. It then stores the result in `_currentInvoice`.
 * RefreshInvoiceFieldList, the line preview and the overlay all read that shared state, so
 * `_currentInvoice` must be assigned before they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;

namespace tab2bill
{
    public partial class MainWindow
    {
        /// <summary>
        /// Scores how well a candidate text matches an already-normalised document text: 100 for
        /// equality, 60 when the candidate contains it, 40 when it contains the candidate,
        /// otherwise 0. Only the candidate is trimmed and upper-cased here, so `normPdf` must
        /// already be in that form and non-null. Example: candidate " abc gmbh " against "ABC"
        /// gives "ABC GMBH", which contains "ABC", so 60. Candidate "abc" against "ABC GMBH" gives
        /// 40.
        /// </summary>
        private static int ScoreTextMatch(string candidateRaw, string normPdf)
        {
            // A blank or null candidate scores 0 before any normalising, so the Contains checks
            // never see an empty candidate.
            if (string.IsNullOrWhiteSpace(candidateRaw))
                return 0;

            string normCandidate = candidateRaw.Trim().ToUpperInvariant();

            // Equality is tested first; otherwise an exact match would also pass the Contains test
            // below and score only 60.
            if (normCandidate == normPdf)
                return 100;

            if (normCandidate.Contains(normPdf))
                return 60;

            if (normPdf.Contains(normCandidate))
                return 40;

            return 0;
        }

        /// <summary>
        /// Returns the selected item from the first mapping list that has one, searching in the
        /// order GetAllMappingFieldLists yields. This is unambiguous only because
        /// ClearOtherFieldSelections keeps at most one list selected. Returns null when no list has
        /// a selection.
        /// </summary>
        private MappingFieldListItem? GetSelectedFieldItem()
        {
            foreach (var lst in GetAllMappingFieldLists())
            {
                if (lst.SelectedItem is MappingFieldListItem item)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Unselects every mapping list except the one that just got a selection. Lists are
        /// compared by reference, so only the exact source control keeps its selection.
        /// </summary>
        private void ClearOtherFieldSelections(ListBox source)
        {
            foreach (var lst in GetAllMappingFieldLists())
            {
                if (!ReferenceEquals(lst, source))
                    lst.UnselectAll();
            }
        }

        /// <summary>
        /// Moves the selection to the first row with the given key, walking the lists in the fixed
        /// order. A key that appears in several lists, such as InvoiceNumber in both `_fieldItems`
        /// and the base list, is selected in the first list that has it. If no list contains the
        /// key, every list ends up unselected.
        /// </summary>
        private void SelectFieldByKey(InvoiceFieldKey fieldKey)
        {
            foreach (var lst in GetAllMappingFieldLists())
            {
                // Each list is cleared before it is searched. Lists after the one where the match
                // is found are not visited, so they keep whatever state they had.
                lst.UnselectAll();

                // Lists whose ItemsSource is not a MappingFieldListItem sequence, including those
                // not yet filled, are cleared but skipped in the search.
                if (lst.ItemsSource is IEnumerable<MappingFieldListItem> items)
                {
                    var found = items.FirstOrDefault(x => x.FieldKey == fieldKey);
                    if (found != null)
                    {
                        lst.SelectedItem = found;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Yields the five mapping-tab lists in a fixed order, skipping any control that is null.
        /// The invoice-view lists are not included, so selection handling covers only the mapping
        /// tab. The order decides which list wins in GetSelectedFieldItem and SelectFieldByKey.
        /// </summary>
        private IEnumerable<ListBox> GetAllMappingFieldLists()
        {
            if (LstMappingBaseFields != null)
                yield return LstMappingBaseFields;

            if (LstMappingPartyFields != null)
                yield return LstMappingPartyFields;

            if (LstMappingAmountFields != null)
                yield return LstMappingAmountFields;

            if (LstMappingContentFields != null)
                yield return LstMappingContentFields;

            if (LstMappingTechnicalFields != null)
                yield return LstMappingTechnicalFields;
        }

        /// <summary>
        /// Converts CRLF and lone CR to LF, trims each line, drops blank lines and joins the rest
        /// with Environment.NewLine. Example: " A \r\n\r\nB\r" becomes "A", a newline, then "B".
        /// Null or whitespace input returns an empty string.
        /// </summary>
        private string NormalizeMultilineText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // CRLF is replaced before lone CR so that a Windows line break becomes one LF, not
            // two.
            var lines = value
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split('\n')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Builds a short preview of a field value using the same line cleanup as
        /// NormalizeMultilineText, then cuts it to a per-field number of lines. When lines are
        /// dropped, a final "..." line marks the cut.
        /// </summary>
        private string BuildFieldPreview(string fullValue, InvoiceFieldKey fieldKey)
        {
            if (string.IsNullOrWhiteSpace(fullValue))
                return string.Empty;

            var lines = fullValue
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Split('\n')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (lines.Count == 0)
                return fullValue.Trim();

            // Party names may show 4 lines and the description 5. Prepaid amount and the
            // performance period bounds show 2, and every other field shows 3.
            int visibleLineCount = fieldKey switch
            {
                InvoiceFieldKey.SupplierName => 4,
                InvoiceFieldKey.CustomerName => 4,
                InvoiceFieldKey.Description => 5,
                InvoiceFieldKey.PrepaidAmount => 2,
                InvoiceFieldKey.PerformancePeriodStart => 2,
                InvoiceFieldKey.PerformancePeriodEnd => 2,
                _ => 3
            };

            // Example: a Description with 7 non-blank lines exceeds 5, so the result is the first
            // 5 lines plus a sixth line "...". A 4-line Description is returned whole with no
            // marker.
            if (lines.Count <= visibleLineCount)
                return string.Join(Environment.NewLine, lines);

            return string.Join(
                       Environment.NewLine,
                       lines.Take(visibleLineCount))
                   + Environment.NewLine
                   + "...";
        }

        /// <summary>
        /// When a list gains a selection, the others are cleared so only one field is active. The
        /// null check matters because the lists being cleared report a change with no selected
        /// item. If this handler is attached to those lists too, the check keeps them from clearing
        /// the list the user just picked. The overlay is redrawn on every change, including
        /// deselection.
        /// </summary>
        private void LstInvoiceFields_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem != null)
                ClearOtherFieldSelections(listBox);

            RedrawOverlay();
        }

        /// <summary>
        /// Removes the user mapping for the selected field and rebuilds the invoice. Nothing
        /// happens when no field is selected or when the session has no mapping for that key.
        /// </summary>
        private void BtnClearSelectedMapping_Click(object sender, RoutedEventArgs e)
        {
            var item = GetSelectedFieldItem();
            if (item == null)
                return;

            var mapping = _mappingSession.GetMapping(item.FieldKey);
            if (mapping == null)
                return;

            // The mapping is removed from the session before the reapply, because
            // ReapplyInvoiceFromCurrentMappings reads `_mappingSession` to build the new invoice.
            _mappingSession.FieldMappings.Remove(mapping);
            ReapplyInvoiceFromCurrentMappings();
        }

        /// <summary>
        /// Rebuilds `_currentInvoice` from the detected invoice plus all current mappings, then
        /// refreshes the views. It returns without change when no detected invoice exists yet.
        /// </summary>
        private void ReapplyInvoiceFromCurrentMappings()
        {
            // The detected-fields-only invoice is preferred as the base when it exists. Otherwise
            // the full detected invoice is used.
            var sourceInvoice = _detectedFieldsOnlyInvoice ?? _detectedInvoice;
            if (sourceInvoice == null)
                return;

            // Puffer der vom Master/Default-Merge gesetzten Kundenbezugsvorgabe
            // UND der vom Resolver übernommenen Vorgängerrechnungen sichern.
            // Beide werden im Dokumenttext aktuell nicht gefunden (Detection
            // läuft gegen _detectedInvoice) und würden daher beim
            // Neuanwenden der Aufteilungen verloren gehen.
            string? customerDefaultBuyerReference = _currentInvoice?.BuyerReference;
            // These values are read from `_currentInvoice` before ApplyMappings runs, because
            // `_currentInvoice` is replaced at the end of this method.
            List<PrecedingInvoiceReference>? resolvedPrecedingInvoices =
                _currentInvoice?.PrecedingInvoices;

            // Kundenspezifische Stammdaten-/Default-Werte (vom Master-Merge
            // bzw. Resolver gesetzt), die im Dokumenttext aktuell nicht
            // gefunden werden und daher beim Neuanwenden verloren gingen.
            string? customerDefaultRegistrationName = _currentInvoice?.CustomerRegistrationName;
            // Like the other snapshots, each value is restored below only when the rebuilt invoice
            // leaves that field blank, so a mapped value always wins.
            string? customerDefaultVatId = _currentInvoice?.CustomerVatId;
            string? customerDefaultElectronicAddress = _currentInvoice?.CustomerElectronicAddress;
            string? customerDefaultElectronicAddressSchemeId = _currentInvoice?.CustomerElectronicAddressSchemeId;

            // ApplyMappings combines the source invoice, `_currentCandidates` and the session into
            // a new invoice object. The fields below are patched on that result.
            var invoice = InvoiceMappingEngine.ApplyMappings(
                sourceInvoice,
                _currentCandidates,
                _mappingSession);

            if (string.IsNullOrWhiteSpace(invoice.BuyerReference) &&
                !string.IsNullOrWhiteSpace(customerDefaultBuyerReference))
            {
                invoice.BuyerReference = customerDefaultBuyerReference;
            }

            if (string.IsNullOrWhiteSpace(invoice.CustomerRegistrationName) &&
                !string.IsNullOrWhiteSpace(customerDefaultRegistrationName))
            {
                invoice.CustomerRegistrationName = customerDefaultRegistrationName;
            }
            if (string.IsNullOrWhiteSpace(invoice.CustomerVatId) &&
                !string.IsNullOrWhiteSpace(customerDefaultVatId))
            {
                invoice.CustomerVatId = customerDefaultVatId;
            }
            // The scheme ID is restored together with the address and only when the address itself
            // is restored. A blank stored scheme falls back to "EM". If the rebuilt invoice
            // already has an address, its own scheme ID is kept untouched.
            if (string.IsNullOrWhiteSpace(invoice.CustomerElectronicAddress) &&
                !string.IsNullOrWhiteSpace(customerDefaultElectronicAddress))
            {
                invoice.CustomerElectronicAddress = customerDefaultElectronicAddress;
                invoice.CustomerElectronicAddressSchemeId =
                    string.IsNullOrWhiteSpace(customerDefaultElectronicAddressSchemeId)
                        ? "EM"
                        : customerDefaultElectronicAddressSchemeId;
            }

            // Stored preceding invoices are used only when the rebuilt invoice has none, whether
            // the list is null or empty.
            if ((invoice.PrecedingInvoices == null || invoice.PrecedingInvoices.Count == 0) &&
                resolvedPrecedingInvoices != null &&
                resolvedPrecedingInvoices.Count > 0)
            {
                // Each reference is copied into a new object so the new invoice does not share
                // items with the previous one.
                invoice.PrecedingInvoices = resolvedPrecedingInvoices
                    .Select(x => new PrecedingInvoiceReference
                    {
                        InvoiceNumber = x.InvoiceNumber,
                        InvoiceDate = x.InvoiceDate,
                        Amount = x.Amount,
                        Note = x.Note
                    })
                    .ToList();
            }

            // Active table mappings take priority when there is at least one. Otherwise the source
            // invoice's mappings are used. Either way every entry is cloned.
            invoice.TableMappings = (_activeTableMappings.Count > 0
                    ? _activeTableMappings
                    : sourceInvoice.TableMappings)
                .Select(CloneTableMapping)
                .ToList();

            // Lines are composed from the read tables only when none are cached and a read result
            // exists. The result is stored in `_activeLines`, so later reapplies reuse it instead
            // of rebuilding. The document tax rate of the invoice just built is passed in.
            if (_activeLines.Count == 0 && _currentWordReadResult != null)
            {
                _activeLines = InvoiceLineCompositionService.BuildLines(
                    _currentWordReadResult.Tables,
                    invoice.TableMappings,
                    invoice.DocumentTaxRate);
            }

            // The invoice gets clones of the cached lines, so changes to its lines do not alter
            // `_activeLines`. The line summary is applied only after the lines are attached.
            invoice.Lines = _activeLines.Select(CloneInvoiceLine).ToList();
            InvoiceLineCompositionService.ApplyLineSummaryToInvoice(invoice);

            // Must be assigned before the refresh calls below, since they read `_currentInvoice`.
            _currentInvoice = invoice;
            RefreshInvoiceFieldList();
            RefreshInvoiceLinePreview();
            RedrawOverlay();
        }

        /// <summary>
        /// Copies only these nine properties into a new InvoiceLine. Any property added to
        /// InvoiceLine must also be copied here, or it falls back to its default on every reapply.
        /// </summary>
        private static InvoiceLine CloneInvoiceLine(InvoiceLine source)
        {
            return new InvoiceLine
            {
                TableIndex = source.TableIndex,
                RowIndex = source.RowIndex,
                Description = source.Description,
                Quantity = source.Quantity,
                UnitPrice = source.UnitPrice,
                LineTotal = source.LineTotal,
                TaxRate = source.TaxRate,
                AdditionalInfo = source.AdditionalInfo,
                UnitCode = source.UnitCode
            };
        }

        /// <summary>
        /// Rebuilds every field list from `_currentInvoice`, or from an empty InvoiceModel when
        /// none exists, plus the export model taken from the UI. Assigning new ItemsSource lists
        /// drops the selection, so the selected key is read first and restored at the end.
        /// </summary>
        private void RefreshInvoiceFieldList()
        {
            var activeFieldKey = GetSelectedFieldItem()?.FieldKey;
            var invoice = _currentInvoice ?? new InvoiceModel();
            var exportModel = BuildExportModelFromUi();
            var context = BuildResolvedInvoiceContext();

            // Rechnungsfelder-Tab
            _fieldItems = new List<MappingFieldListItem>
            {
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.SupplierName, "Lieferant", exportModel.SupplierName, invoice.IsSupplierNameDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerName, "Kunde", exportModel.CustomerName, invoice.IsCustomerNameDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.InvoiceNumber, "Rechnungsnummer", exportModel.InvoiceNumber, invoice.IsInvoiceNumberDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.InvoiceDate, "Rechnungsdatum", exportModel.InvoiceDate, invoice.IsInvoiceDateDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformanceDate, "Leistungsdatum", exportModel.PerformanceDate, invoice.IsPerformanceDateDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformancePeriodStart, "Leistungszeitraum von", exportModel.PerformancePeriodStart, invoice.IsPerformancePeriodStartDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformancePeriodEnd, "Leistungszeitraum bis", exportModel.PerformancePeriodEnd, invoice.IsPerformancePeriodEndDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.DueText, "Zahlungsziel / Fälligkeit", exportModel.DueText, invoice.IsDueTextDetected, false),

                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.NetAmount, "Nettobetrag", exportModel.NetAmount, invoice.IsNetAmountDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.VatAmount, "Umsatzsteuer", exportModel.VatAmount, invoice.IsVatAmountDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.TotalAmount, "Gesamtbetrag", exportModel.TotalAmount, invoice.IsTotalAmountDetected, false),
                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PrepaidAmount, "Abschlagszahlung", exportModel.PrepaidAmount, invoice.IsPrepaidAmountDetected, false),

                BuildFieldItem(invoice, exportModel, InvoiceFieldKey.Description, "Leistungsbeschreibung", exportModel.Description, invoice.IsDescriptionDetected, false)
            };

            // Mapping-Tab: Basisdaten
            if (LstMappingBaseFields != null)
            {
                var baseFieldItems = new List<MappingFieldListItem>
                {
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.InvoiceNumber, "Rechnungsnummer", exportModel.InvoiceNumber, invoice.IsInvoiceNumberDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.InvoiceDate, "Rechnungsdatum", exportModel.InvoiceDate, invoice.IsInvoiceDateDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformanceDate, "Leistungsdatum", exportModel.PerformanceDate, invoice.IsPerformanceDateDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformancePeriodStart, "Leistungszeitraum von", exportModel.PerformancePeriodStart, invoice.IsPerformancePeriodStartDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PerformancePeriodEnd, "Leistungszeitraum bis", exportModel.PerformancePeriodEnd, invoice.IsPerformancePeriodEndDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.DueText, "Zahlungsziel / Fälligkeit", exportModel.DueText, invoice.IsDueTextDetected, false)
                };

                // Standard-Zahlungsbedingung aus der Vorlage; fehlt sie, wird ein Hinweis angezeigt.
                var paymentTermsName = ResolvePaymentTermsName(context);
                // The hint text is passed as the row value, so BuildTemplateInfoItem treats it as
                // a present value and shows it with the "Vorlage" status and styling, not as
                // "fehlt".
                var paymentTermsDisplay = !string.IsNullOrWhiteSpace(paymentTermsName)
                    ? paymentTermsName
                    : "→ In 'Vorlagen-Definition bearbeiten' unter 'Allgemein' eine Zahlungsbedingung auswählen";
                baseFieldItems.Add(BuildTemplateInfoItem("Standard-Zahlungsbedingung", paymentTermsDisplay));

                LstMappingBaseFields.ItemsSource = baseFieldItems;
            }

            // Mapping-Tab: Lieferant & Kunde
            if (LstMappingPartyFields != null)
            {
                // Supplier address rows are read-only template values. Customer address rows are
                // mappable fields whose detected flag is simply whether the invoice holds a
                // non-blank value.
                LstMappingPartyFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.SupplierName, "Lieferant - Name", exportModel.SupplierName, invoice.IsSupplierNameDetected, false),
                    BuildTemplateInfoItem("Lieferant - Straße", exportModel.SupplierStreet),
                    BuildTemplateInfoItem("Lieferant - Hausnummer", exportModel.SupplierHouseNumber),
                    BuildTemplateInfoItem("Lieferant - PLZ", exportModel.SupplierPostalCode),
                    BuildTemplateInfoItem("Lieferant - Ort", exportModel.SupplierCity),
                    BuildTemplateInfoItem("Lieferant - Land", exportModel.SupplierCountry),

                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerName, "Kunde - Name", exportModel.CustomerName, invoice.IsCustomerNameDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerStreet, "Kunde - Straße", exportModel.CustomerStreet, !string.IsNullOrWhiteSpace(invoice.CustomerStreet), false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerHouseNumber, "Kunde - Hausnummer", exportModel.CustomerHouseNumber, !string.IsNullOrWhiteSpace(invoice.CustomerHouseNumber), false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerPostalCode, "Kunde - PLZ", exportModel.CustomerPostalCode, !string.IsNullOrWhiteSpace(invoice.CustomerPostalCode), false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerCity, "Kunde - Ort", exportModel.CustomerCity, !string.IsNullOrWhiteSpace(invoice.CustomerCity), false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.CustomerCountry, "Kunde - Land", exportModel.CustomerCountry, !string.IsNullOrWhiteSpace(invoice.CustomerCountry), true)
                };
            }
            // Mapping-Tab: Beträge
            if (LstMappingAmountFields != null)
            {
                LstMappingAmountFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.NetAmount, "Nettobetrag", exportModel.NetAmount, invoice.IsNetAmountDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.VatAmount, "Umsatzsteuer", exportModel.VatAmount, invoice.IsVatAmountDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.TotalAmount, "Gesamtbetrag", exportModel.TotalAmount, invoice.IsTotalAmountDetected, false),
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.PrepaidAmount, "Abschlagszahlung", exportModel.PrepaidAmount, invoice.IsPrepaidAmountDetected, false),
                    BuildTemplateInfoItem("Dokument-Steuersatz", exportModel.DocumentTaxRate)
                };
            }

            // Mapping-Tab: Inhalte
            if (LstMappingContentFields != null)
            {
                LstMappingContentFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildFieldItem(invoice, exportModel, InvoiceFieldKey.Description, "Leistungsbeschreibung", exportModel.Description, invoice.IsDescriptionDetected, false),
                    BuildTemplateInfoItem("Zahlungsbedingungen (Anzeige)", exportModel.PaymentTermsDisplayText),
                    BuildTemplateInfoItem("Zahlungsbedingungen (XML)", exportModel.PaymentTermsXmlText),
                    BuildTemplateInfoItem("Erlaubte Bankverbindungen", BuildBankAccountsSummary(exportModel.BankAccounts))
                };
            }

            // Mapping-Tab: Technische Stammdaten
            if (LstMappingTechnicalFields != null)
            {
                // Every call builds fresh item objects, so the mapping-tab and invoice-view
                // technical lists never share row instances.
                LstMappingTechnicalFields.ItemsSource = BuildTechnicalExportFieldItems(exportModel);
            }

            // Rechnungsansicht-Tab: Grunddaten
            if (LstInvoiceBaseFields != null)
            {
                // Only the performance date and period rows pass a field key and export model, so
                // only these can show "nicht nötig". The other rows show "fehlt" whenever blank.
                LstInvoiceBaseFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildInvoiceReadOnlyFieldItem("Rechnungsnummer", exportModel.InvoiceNumber),
                    BuildInvoiceReadOnlyFieldItem("Rechnungsdatum", exportModel.InvoiceDate),
                    BuildInvoiceReadOnlyFieldItem("Leistungsdatum", exportModel.PerformanceDate, InvoiceFieldKey.PerformanceDate, exportModel),
                    BuildInvoiceReadOnlyFieldItem("Leistungszeitraum von", exportModel.PerformancePeriodStart, InvoiceFieldKey.PerformancePeriodStart, exportModel),
                    BuildInvoiceReadOnlyFieldItem("Leistungszeitraum bis", exportModel.PerformancePeriodEnd, InvoiceFieldKey.PerformancePeriodEnd, exportModel),
                    BuildInvoiceReadOnlyFieldItem("Zahlungsziel / Fälligkeit", exportModel.DueText)
                };
            }

            // Rechnungsansicht-Tab: Lieferant & Kunde
            if (LstInvoicePartyFields != null)
            {
                var partyFieldItems = new List<MappingFieldListItem>();

                partyFieldItems.AddRange(BuildStructuredPartyItems(
                    "Lieferant",
                    exportModel.SupplierName,
                    exportModel.SupplierStreet,
                    exportModel.SupplierHouseNumber,
                    exportModel.SupplierPostalCode,
                    exportModel.SupplierCity,
                    exportModel.SupplierCountry,
                    exportModel.SupplierVatId,
                    exportModel.SupplierTaxNumber,
                    exportModel.SupplierEmail));

                // The customer passes null for VAT ID, tax number and email, so those three parts
                // are empty for the customer.
                partyFieldItems.AddRange(BuildStructuredPartyItems(
                    "Kunde",
                    exportModel.CustomerName,
                    exportModel.CustomerStreet,
                    exportModel.CustomerHouseNumber,
                    exportModel.CustomerPostalCode,
                    exportModel.CustomerCity,
                    exportModel.CustomerCountry,
                    null,
                    null,
                    null));

                LstInvoicePartyFields.ItemsSource = partyFieldItems;
            }

            // Rechnungsansicht-Tab: Beträge
            if (LstInvoiceAmountFields != null)
            {
                LstInvoiceAmountFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildInvoiceReadOnlyFieldItem("Nettobetrag", exportModel.NetAmount),
                    BuildInvoiceReadOnlyFieldItem("Umsatzsteuer", exportModel.VatAmount),
                    BuildInvoiceReadOnlyFieldItem("Gesamtbetrag", exportModel.TotalAmount),
                    BuildInvoiceReadOnlyFieldItem("Abschlagszahlung", exportModel.PrepaidAmount),
                    BuildInvoiceReadOnlyFieldItem("Dokument-Steuersatz", exportModel.DocumentTaxRate)
                };
            }

            // Rechnungsansicht-Tab: Inhalte
            if (LstInvoiceContentFields != null)
            {
                LstInvoiceContentFields.ItemsSource = new List<MappingFieldListItem>
                {
                    BuildInvoiceReadOnlyFieldItem("Leistungsbeschreibung", exportModel.Description),
                    BuildInvoiceReadOnlyFieldItem("Zahlungsbedingungen (Anzeige)", exportModel.PaymentTermsDisplayText),
                    BuildInvoiceReadOnlyFieldItem("Zahlungsbedingungen (XML)", exportModel.PaymentTermsXmlText),
                    BuildInvoiceReadOnlyFieldItem("Bankverbindungen", BuildBankAccountsSummary(exportModel.BankAccounts))
                };
            }

            // Referenzen-Panel aktualisieren.
            RefreshReferencesCard();

            if (LstInvoiceTechnicalFields != null)
            {
                LstInvoiceTechnicalFields.ItemsSource = BuildTechnicalExportFieldItems(exportModel);
            }

            // The earlier selection is restored by key, since the new rows are different objects
            // from the ones that were selected.
            if (activeFieldKey.HasValue)
                SelectFieldByKey(activeFieldKey.Value);

            // With nothing selected, for example on first load or when the key has vanished, the
            // first `_fieldItems` key is selected. That key is SupplierName, which lies in the
            // party list.
            if (GetSelectedFieldItem() == null && _fieldItems.Count > 0)
                SelectFieldByKey(_fieldItems[0].FieldKey);

            RefreshInvoiceStatusPanel();
        }

        /// <summary>
        /// Builds a display-only row for a template value, with no field key set. A non-blank value
        /// is shown trimmed with status "Vorlage". A blank or null value shows "Kein Vorlagenwert
        /// vorhanden" with "fehlt" and the same colour pair as the missing case in
        /// BuildInvoiceReadOnlyFieldItem.
        /// </summary>
        private MappingFieldListItem BuildTemplateInfoItem(string label, string? value)
        {
            bool hasDocumentMatch = !string.IsNullOrWhiteSpace(value);

            var rowBackground = hasDocumentMatch
                ? new SolidColorBrush(Color.FromRgb(237, 244, 255))
                : new SolidColorBrush(Color.FromRgb(253, 236, 236));

            var rowBorderBrush = hasDocumentMatch
                ? new SolidColorBrush(Color.FromRgb(169, 199, 245))
                : new SolidColorBrush(Color.FromRgb(224, 152, 152));

            // The status badge reuses the row brush instances, so badge and row always share
            // colours.
            var statusBackground = rowBackground;
            var statusBorderBrush = rowBorderBrush;

            return new MappingFieldListItem
            {
                DisplayName = label,
                PreviewValue = hasDocumentMatch
                    ? value!.Trim()
                    : "Kein Vorlagenwert vorhanden",
                StatusLabel = hasDocumentMatch ? "Vorlage" : "fehlt",
                RowBackground = rowBackground,
                RowBorderBrush = rowBorderBrush,
                StatusBrush = statusBackground,
                StatusBorderBrush = statusBorderBrush,
                PrepaidReferenceButtonVisibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// Returns an empty string when there is no context, no payment terms or no name, so
        /// callers need only a blank check.
        /// </summary>
        private string ResolvePaymentTermsName(ResolvedInvoiceContextModel? context)
        {
            if (context?.PaymentTerms == null)
                return string.Empty;

            return context.PaymentTerms.Name ?? string.Empty;
        }

        /// <summary>
        /// Builds the nine technical export rows in a fixed order. Each blank value shows as
        /// missing, depending on BuildTechnicalFieldItem.
        /// </summary>
        private List<MappingFieldListItem> BuildTechnicalExportFieldItems(InvoiceExportModel exportModel)
        {
            return new List<MappingFieldListItem>
            {
                BuildTechnicalFieldItem("CustomizationID", exportModel.SpecificationIdentifier),
                BuildTechnicalFieldItem("ProfileID", exportModel.ProfileName),
                BuildTechnicalFieldItem("XML-Format", exportModel.ExportFormatVersion),
                BuildTechnicalFieldItem("Rechnungstypcode", exportModel.InvoiceTypeCode),
                BuildTechnicalFieldItem("Währung", exportModel.CurrencyCode),
                BuildTechnicalFieldItem("Steuerkategorie", exportModel.TaxCategoryCode),
                BuildTechnicalFieldItem("Dokument-Steuersatz", exportModel.DocumentTaxRate),
                BuildTechnicalFieldItem("Zahlungsbedingungen (XML)", exportModel.PaymentTermsXmlText),
                BuildTechnicalFieldItem("Bankverbindungen", BuildBankAccountsSummary(exportModel.BankAccounts))
            };
        }

        /// <summary>
        /// Builds a read-only row in one of three states. A non-blank value shows trimmed as
        /// "vorhanden". A blank field that an alternative satisfies shows "nicht nötig" with a
        /// dash. Any other blank shows "fehlt". A present value always wins over the alternative
        /// check.
        /// </summary>
        private MappingFieldListItem BuildInvoiceReadOnlyFieldItem(
            string label,
            string? value,
            InvoiceFieldKey? fieldKey = null,
            InvoiceExportModel? exportModel = null)
        {
            bool hasValue = !string.IsNullOrWhiteSpace(value);

            // Conditional-Felder (Leistungszeitraum von/bis, Angebotsvorgabe,
            // ggf. künftige) sind dann erfüllt, wenn die jeweils andere
            // Konkretisierungs-Alternative vorhanden ist (z.B. Datumsfeld ODER
            // Zahlungsbedingung) – dann statt "fehlt" als "nicht nötig" markieren.
            bool satisfiedByAlternative = fieldKey.HasValue &&
                exportModel != null &&
                IsFieldSatisfiedByAlternative(exportModel, fieldKey.Value);

            System.Windows.Media.Brush rowBackground;
            System.Windows.Media.Brush rowBorderBrush;
            string statusLabel;
            string previewValue;

            if (hasValue)
            {
                rowBackground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 243, 245));

                rowBorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(215, 221, 227));

                statusLabel = "vorhanden";
                previewValue = value!.Trim();
            }
            else if (satisfiedByAlternative)
            {
                // The "nicht nötig" state uses the same brush colours as a present value, so it is
                // not flagged the way a missing field is.
                rowBackground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 243, 245));

                rowBorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(215, 221, 227));

                statusLabel = "nicht nötig";
                previewValue = "–";
            }
            else
            {
                rowBackground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(253, 236, 236));

                rowBorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(224, 152, 152));

                statusLabel = "fehlt";
                previewValue = "Kein Wert vorhanden";
            }

            return new MappingFieldListItem
            {
                DisplayName = label,
                PreviewValue = previewValue,
                StatusLabel = statusLabel,
                RowBackground = rowBackground,
                RowBorderBrush = rowBorderBrush,
                StatusBrush = rowBackground,
                StatusBorderBrush = rowBorderBrush,
                PrepaidReferenceButtonVisibility = Visibility.Collapsed
            };
        }
    }
}
