/*
 * Partial piece of the main window that turns the loaded invoice in _currentInvoice into
 * export-ready models and keeps inline field edits in step with it. BuildInvoiceFromUi copies the
 * loaded invoice into a new InvoiceModel, normalizing amounts, dates and the tax rate and cloning
 * lines, table mappings and preceding-invoice references. It then passes that copy, with a context
 * resolved from the current template and customer address, to
 * InvoiceContextToInvoiceResolverService, and fills missing codes from XRechnungExportContract.
 * BuildExportModelFromUi maps that result to an export model. The text-changed handlers write
 * straight into _currentInvoice unless their suppress flag is set, and the dialog handlers save
 * master data or the buyer reference before calling ReapplyInvoiceFromCurrentMappings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Geometry;

using Point = System.Windows.Point;
using Path = System.IO.Path;
using WpfRect = System.Windows.Rect;

using tab2bill.Exports;
using tab2bill.Models;
using tab2bill.Services;
using tab2bill.Windows;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// While true, TxtBuyerReferenceInline_TextChanged returns at once, so text put into that
        /// box does not reach BuyerReference and does not refresh the status panels.
        /// </summary>
        private bool _suppressBuyerRefTextChanged;
        /// <summary>
        /// Shared guard for the three customer extension boxes: registration name, electronic
        /// address and VAT ID. While it is true, none of their handlers writes to the invoice.
        /// </summary>
        private bool _suppressCustomerExtTextChanged;
        private bool _suppressTemplateSelectionApply;
        private const int PdfPageGap = 28;

        private bool _isSelecting;
        private Point _selectionStartScaled;
        private bool _startupWorkflowHandled;
        private bool _skipWorkflowDialog;
        private string _lastExportedFilePath;

        /// <summary>
        /// Zoom values are scale factors where 1.0 is the base size. The bounds run from a quarter
        /// of that size (0.25) to three times it (3.00).
        /// </summary>
        private const double ZoomStep = 0.10;
        private const double MinZoom = 0.25;
        private const double MaxZoom = 3.00;

        /// <summary>
        /// Builds a rectangle from two corners given in either order, so a selection dragged up or
        /// to the left still has a non-negative size. For example, (50,80) and (10,20) give X 10, Y
        /// 20, width 40 and height 60.
        /// </summary>
        private WpfRect NormalizeRect(Point p1, Point p2)
        {
            var x = Math.Min(p1.X, p2.X);
            var y = Math.Min(p1.Y, p2.Y);
            var w = Math.Abs(p2.X - p1.X);
            var h = Math.Abs(p2.Y - p1.Y);
            return new WpfRect(x, y, w, h);
        }

        /// <summary>
        /// Used for the displayed amounts and for the export values in BuildInvoiceFromUi. Null or
        /// whitespace input gives an empty string.
        /// </summary>
        private string NormalizeAmount(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var v = value.Trim();
            // Drops whitespace between two digits, so "1 234,56" becomes "1234,56".
            v = Regex.Replace(v, @"(?<=\d)\s+(?=\d)", "");
            // Drops whitespace between a digit and a following separator, so "12 ,50" becomes
            // "12,50".
            v = Regex.Replace(v, @"(?<=\d)\s+(?=[\.,])", "");
            // Drops whitespace after a separator that is followed by a digit, so "12, 50" becomes
            // "12,50".
            v = Regex.Replace(v, @"(?<=[\.,])\s+(?=\d)", "");

            // A German-format amount with exactly two decimals after a comma, e.g. "1.234,56",
            // "99,00" or "-12,50". A plain integer without ",dd" does not match, so input such as
            // "100 EUR" is returned trimmed but otherwise unchanged.
            var match =
                Regex.Match(v, @"-?\d{1,3}(?:[.\s]?\d{3})*(?:,\d{2})|-?\d+(?:,\d{2})");

            // Without a match, the trimmed text is returned with the digit spacing already
            // collapsed.
            if (!match.Success)
                return v;

            // Regex.Match returns the leftmost match, so surrounding words are cut off and
            // thousand dots are kept. For example, "Summe 1.234,56 EUR" yields "1.234,56".
            return match.Value.Replace(" ", "");
        }

        /// <summary>
        /// Turns a percentage into a bare number with a comma as the decimal separator. For
        /// example, "19 %" gives "19" and "7.5%" gives "7,5". Null or whitespace input gives an
        /// empty string.
        /// </summary>
        private string NormalizeTaxRateForExport(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value.Trim()
                        .Replace("%", string.Empty)
                        .Replace(" ", string.Empty)
                        .Replace(".", ",");
        }

        /// <summary>
        /// Converts a rectangle from zoomed display coordinates back to unzoomed ones by dividing
        /// every component by _zoomFactor. At zoom 2.0, (200,100) with size 40×20 becomes (100,50)
        /// with size 20×10. ScaleRect is the reverse.
        /// </summary>
        private WpfRect ToBaseRect(WpfRect scaledRect)
        {
            return new WpfRect(
                scaledRect.X / _zoomFactor,
                scaledRect.Y / _zoomFactor,
                scaledRect.Width / _zoomFactor,
                scaledRect.Height / _zoomFactor);
        }

        /// <summary>
        /// Multiplies every component by _zoomFactor, so ScaleRect(ToBaseRect(r)) returns r for any
        /// non-zero zoom.
        /// </summary>
        private WpfRect ScaleRect(WpfRect baseRect)
        {
            return new WpfRect(
                baseRect.X * _zoomFactor,
                baseRect.Y * _zoomFactor,
                baseRect.Width * _zoomFactor,
                baseRect.Height * _zoomFactor);
        }

        /// <summary>
        /// Returns an empty export model rather than null when nothing is loaded. Otherwise it runs
        /// the full BuildInvoiceFromUi pipeline first, so the export sees the same normalized and
        /// resolved values as the invoice model.
        /// </summary>
        private InvoiceExportModel BuildExportModelFromUi()
        {
            if (_currentInvoice == null)
                return new InvoiceExportModel();

            var invoice = BuildInvoiceFromUi();

            var resolver = new InvoiceContextToInvoiceResolverService();
            return resolver.ResolveExportModel(invoice);
        }

        private InvoiceModel BuildInvoiceFromUi()
        {
            // With no loaded invoice, an empty InvoiceModel is returned instead of null. Otherwise
            // the copy below takes its lines from PrepareLinesForExport, not from the raw lines.
            // It normalizes the three amounts, the prepaid amount, the four dates and the document
            // tax rate, and takes specification, profile and format version from
            // XRechnungExportContract whatever the UI holds. It clones table mappings and
            // preceding invoices, and a null preceding list becomes an empty one.
            if (_currentInvoice == null)
                return new InvoiceModel();

            // zentral normalisieren
            var lines = InvoiceLineExportPreparationService.PrepareLinesForExport(
                _currentInvoice.Lines);

            // 1) UI -> stabiles Rechnungs-Aggregat
            var invoice = new InvoiceModel
            {
                SupplierName = _currentInvoice.SupplierName,
                SupplierStreet = _currentInvoice.SupplierStreet,
                SupplierHouseNumber = _currentInvoice.SupplierHouseNumber,
                SupplierPostalCode = _currentInvoice.SupplierPostalCode,
                SupplierCity = _currentInvoice.SupplierCity,
                SupplierCountry = _currentInvoice.SupplierCountry,
                SupplierVatId = _currentInvoice.SupplierVatId,
                SupplierTaxNumber = _currentInvoice.SupplierTaxNumber,
                SupplierEmail = _currentInvoice.SupplierEmail,
                SupplierRegistrationName = _currentInvoice.SupplierRegistrationName,
                SupplierElectronicAddress = _currentInvoice.SupplierElectronicAddress,
                SupplierElectronicAddressSchemeId = _currentInvoice.SupplierElectronicAddressSchemeId,

                CustomerName = _currentInvoice.CustomerName,
                CustomerStreet = _currentInvoice.CustomerStreet,
                CustomerHouseNumber = _currentInvoice.CustomerHouseNumber,
                CustomerPostalCode = _currentInvoice.CustomerPostalCode,
                CustomerCity = _currentInvoice.CustomerCity,
                CustomerCountry = _currentInvoice.CustomerCountry,
                CustomerRegistrationName = _currentInvoice.CustomerRegistrationName,
                CustomerVatId = _currentInvoice.CustomerVatId,
                CustomerElectronicAddress = _currentInvoice.CustomerElectronicAddress,
                CustomerElectronicAddressSchemeId = _currentInvoice.CustomerElectronicAddressSchemeId,

                TaxExemptionReason = _currentInvoice.TaxExemptionReason,
                TaxExemptionReasonCode = _currentInvoice.TaxExemptionReasonCode,

                InvoiceNumber = _currentInvoice.InvoiceNumber,
                InvoiceDate = NormalizeDateForExport(
    InvoiceFieldKey.InvoiceDate,
    _currentInvoice.InvoiceDate),
                PerformanceDate = NormalizeDateForExport(
    InvoiceFieldKey.PerformanceDate,
    _currentInvoice.PerformanceDate),
                PerformancePeriodStart = NormalizeDateForExport(
    InvoiceFieldKey.PerformancePeriodStart,
    _currentInvoice.PerformancePeriodStart),
                PerformancePeriodEnd = NormalizeDateForExport(
    InvoiceFieldKey.PerformancePeriodEnd,
    _currentInvoice.PerformancePeriodEnd),
                DueText = _currentInvoice.DueText,

                NetAmount = NormalizeAmount(_currentInvoice.NetAmount),
                VatAmount = NormalizeAmount(_currentInvoice.VatAmount),
                TotalAmount = NormalizeAmount(_currentInvoice.TotalAmount),
                PrepaidAmount = NormalizeAmount(_currentInvoice.PrepaidAmount),
                Description = _currentInvoice.Description,

                DocumentTaxRate = NormalizeTaxRateForExport(_currentInvoice.DocumentTaxRate),

                SpecificationIdentifier = XRechnungExportContract.SpecificationIdentifier,
                ProfileName = XRechnungExportContract.ProfileName,
                ExportFormatVersion = XRechnungExportContract.ExportFormatVersion,

                CurrencyCode = _currentInvoice.CurrencyCode,
                InvoiceTypeCode = _currentInvoice.InvoiceTypeCode,
                TaxCategoryCode = _currentInvoice.TaxCategoryCode,

                BuyerReference = _currentInvoice.BuyerReference,
                PaymentTermsDisplayText = _currentInvoice.PaymentTermsDisplayText,
                PaymentTermsXmlText = _currentInvoice.PaymentTermsXmlText,

                Lines = lines.Select(x => new InvoiceLine
                {
                    TableIndex = x.TableIndex,
                    RowIndex = x.RowIndex,
                    Description = x.Description,
                    Quantity = x.Quantity,
                    UnitPrice = x.UnitPrice,
                    LineTotal = x.LineTotal,
                    TaxRate = x.TaxRate,
                    AdditionalInfo = x.AdditionalInfo,
                    UnitCode = x.UnitCode
                }).ToList(),

                TableMappings = _currentInvoice.TableMappings
                    .Select(CloneTableMapping)
                    .ToList(),

                PrecedingInvoices = (_currentInvoice.PrecedingInvoices ?? new List<PrecedingInvoiceReference>())
                    .Select(ClonePrecedingInvoiceReference)
                    .ToList(),

                IsSupplierNameDetected = _currentInvoice.IsSupplierNameDetected,
                IsCustomerNameDetected = _currentInvoice.IsCustomerNameDetected,
                IsInvoiceNumberDetected = _currentInvoice.IsInvoiceNumberDetected,
                IsInvoiceDateDetected = _currentInvoice.IsInvoiceDateDetected,
                IsPerformanceDateDetected = _currentInvoice.IsPerformanceDateDetected,
                IsPerformancePeriodStartDetected = _currentInvoice.IsPerformancePeriodStartDetected,
                IsPerformancePeriodEndDetected = _currentInvoice.IsPerformancePeriodEndDetected,
                IsDueTextDetected = _currentInvoice.IsDueTextDetected,
                IsNetAmountDetected = _currentInvoice.IsNetAmountDetected,
                IsVatAmountDetected = _currentInvoice.IsVatAmountDetected,
                IsTotalAmountDetected = _currentInvoice.IsTotalAmountDetected,
                IsPrepaidAmountDetected = _currentInvoice.IsPrepaidAmountDetected,
                IsDescriptionDetected = _currentInvoice.IsDescriptionDetected
            };

            // 2) Stammdaten für Debitor / Vorlagenadresse auflösen
            var resolvedContext = BuildResolvedInvoiceContext();

            // 3) Sonderfälle im Aggregat nachziehen
            var resolver = new InvoiceContextToInvoiceResolverService();
            // The resolver gets the copied aggregate together with the master-data context. Its
            // return value, which need not be the same object as invoice, is the one that receives
            // the defaults and is returned.
            var resolvedInvoice = resolver.ResolveInvoice(invoice, resolvedContext);

            // ??= replaces only null. An empty-string currency, type or tax category code is left
            // as it is and is not defaulted.
            resolvedInvoice.CurrencyCode ??= XRechnungExportContract.DefaultCurrencyCode;
            resolvedInvoice.InvoiceTypeCode ??= XRechnungExportContract.DefaultInvoiceTypeCode;
            resolvedInvoice.TaxCategoryCode ??= XRechnungExportContract.DefaultTaxCategoryCode;

            return resolvedInvoice;
        }

        /// <summary>
        /// Whitespace or null input gives an empty string without calling the engine. Other input
        /// goes through the mapping engine's preview normalization for that field key, given a new
        /// empty InvoiceModel rather than _currentInvoice.
        /// </summary>
        private string NormalizeDateForExport(
    InvoiceFieldKey fieldKey,
    string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return InvoiceMappingEngine.NormalizeFieldValueForPreview(
                new InvoiceModel(),
                fieldKey,
                value);
        }

        /// <summary>
        /// Chooses how text is taken from a document candidate, based on the target field and where
        /// the candidate came from.
        /// </summary>
        private ExtractionMode ResolveExtractionMode(
    InvoiceFieldKey fieldKey,
    DocumentFieldCandidate candidate)
        {
            switch (fieldKey)
            {
                // The invoice date takes only the first date in the candidate, while the
                // performance date and both period bounds keep the full text.
                case InvoiceFieldKey.InvoiceDate:
                    return ExtractionMode.FirstDate;

                case InvoiceFieldKey.PerformanceDate:
                    return ExtractionMode.FullText;

                case InvoiceFieldKey.PerformancePeriodStart:
                    return ExtractionMode.FullText;

                case InvoiceFieldKey.PerformancePeriodEnd:
                    return ExtractionMode.FullText;

                // For the four amount fields, a table-row candidate uses LastAmount, a single
                // table cell uses ExactCell, and any other source uses FirstAmount.
                case InvoiceFieldKey.NetAmount:
                case InvoiceFieldKey.VatAmount:
                case InvoiceFieldKey.TotalAmount:
                case InvoiceFieldKey.PrepaidAmount:
                    return candidate.SourceType == DocumentSourceType.TableRow
                        ? ExtractionMode.LastAmount
                        : candidate.SourceType == DocumentSourceType.TableCell
                            ? ExtractionMode.ExactCell
                            : ExtractionMode.FirstAmount;

                default:
                    // Every other field reads a table cell exactly and any other source as full
                    // text.
                    return candidate.SourceType == DocumentSourceType.TableCell
                        ? ExtractionMode.ExactCell
                        : ExtractionMode.FullText;
            }
        }

        /// <summary>
        /// Null or blank input gives the fallback name "Rechnung". Otherwise each character that is
        /// invalid in a file name on this platform becomes '_', and the result is trimmed
        /// afterwards. Input made only of invalid characters, such as "?", therefore gives "_"
        /// rather than the fallback.
        /// </summary>
        private string MakeSafeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "Rechnung";

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                input = input.Replace(c, '_');
            }

            return input.Trim();
        }

        /// <summary>
        /// Builds a new list on each call, so a caller can change its copy without affecting
        /// others. Eight roles are listed, each with a German display name, in the order given
        /// here.
        /// </summary>
        private static List<TableColumnRoleOption> GetTableColumnRoleOptions()
        {
            return new List<TableColumnRoleOption>
            {
                new TableColumnRoleOption { Role = TableColumnRole.Ignore, DisplayName = "Ignorieren" },
                new TableColumnRoleOption { Role = TableColumnRole.Description, DisplayName = "Beschreibung" },
                new TableColumnRoleOption { Role = TableColumnRole.Quantity, DisplayName = "Menge" },
                new TableColumnRoleOption { Role = TableColumnRole.UnitCode, DisplayName = "Mengeneinheit" },
                new TableColumnRoleOption { Role = TableColumnRole.UnitPrice, DisplayName = "Einzelpreis" },
                new TableColumnRoleOption { Role = TableColumnRole.LineTotal, DisplayName = "Gesamt" },
                new TableColumnRoleOption { Role = TableColumnRole.TaxRate, DisplayName = "Steuer" },
                new TableColumnRoleOption { Role = TableColumnRole.AdditionalInfo, DisplayName = "Zusatzinformation" }
            };
        }

        /// <summary>
        /// Resolves master-data context from the current template definition id and the customer
        /// address parts. With no invoice loaded, all customer arguments are null because of the ?.
        /// accesses.
        /// </summary>
        private Models.MasterData.ResolvedInvoiceContextModel BuildResolvedInvoiceContext()
        {
            var resolver = new InvoiceContextResolverService();

            var templateDefinitionId = ResolveCurrentTemplateDefinitionId();

            return resolver.Resolve(
                templateId: templateDefinitionId,
                customerName: _currentInvoice?.CustomerName,
                customerStreet: _currentInvoice?.CustomerStreet,
                customerHouseNumber: _currentInvoice?.CustomerHouseNumber,
                customerPostalCode: _currentInvoice?.CustomerPostalCode,
                customerCity: _currentInvoice?.CustomerCity,
                customerCountry: _currentInvoice?.CustomerCountry);
        }

        private void BtnOpenMasterData_Click(object sender, RoutedEventArgs e)
        {
            OpenMasterDataEditor();
        }

        private void BtnEditBuyerReference_Click(object sender, RoutedEventArgs e)
        {
            EditBuyerReference();
        }

        private void BtnSaveBuyerReference_Click(object sender, RoutedEventArgs e)
        {
            SaveBuyerReferenceForCurrentCustomerAndTemplate();
        }

        // ── Inline BT-10 / BT-13 Editieren im Panel ──────────────────────────

        private void TxtBuyerReferenceInline_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Returns without effect while suppressed, when no invoice is loaded, or when the text
            // box reference is null. Otherwise it writes the text through and refreshes the
            // buyer-reference status before the overall status panel.
            if (_suppressBuyerRefTextChanged || _currentInvoice == null || TxtBuyerReferenceInline == null)
                return;
            _currentInvoice.BuyerReference = TxtBuyerReferenceInline.Text;
            RefreshBuyerRefStatus();
            RefreshInvoiceStatusPanel();
        }

        private void TxtCustomerRegistrationNameInline_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Same guard pattern as the buyer reference, using the shared customer-extension flag.
            if (_suppressCustomerExtTextChanged || _currentInvoice == null || TxtCustomerRegistrationNameInline == null)
                return;
            _currentInvoice.CustomerRegistrationName = TxtCustomerRegistrationNameInline.Text;
            RefreshCustomerExtensionStatus();
            RefreshInvoiceStatusPanel();
        }

        private void TxtCustomerElectronicAddressInline_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressCustomerExtTextChanged || _currentInvoice == null || TxtCustomerElectronicAddressInline == null)
                return;
            // The scheme ID is filled only when it is empty, so an existing scheme is kept.
            // Clearing the address later does not clear the scheme.
            _currentInvoice.CustomerElectronicAddress = TxtCustomerElectronicAddressInline.Text;
            // Scheme-ID automatisch EM setzen wenn Adresse befüllt wird
            if (string.IsNullOrWhiteSpace(_currentInvoice.CustomerElectronicAddressSchemeId))
                _currentInvoice.CustomerElectronicAddressSchemeId = "EM";
            RefreshCustomerExtensionStatus();
            RefreshInvoiceStatusPanel();
        }

        private void TxtCustomerVatIdInline_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressCustomerExtTextChanged || _currentInvoice == null || TxtCustomerVatIdInline == null)
                return;
            // The VAT ID is stored exactly as typed, and both status areas are then refreshed.
            _currentInvoice.CustomerVatId = TxtCustomerVatIdInline.Text;
            RefreshCustomerExtensionStatus();
            RefreshInvoiceStatusPanel();
        }

        private void BtnEditPrecedingRefsInline_Click(object sender, RoutedEventArgs e)
        {
            // The dialog needs a loaded invoice. Without one the user gets a notice and nothing
            // else happens.
            if (_currentInvoice == null)
            {
                MessageBox.Show("Bitte zuerst eine Rechnung laden.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Bestehenden PrepaidReferenceDialog (BT-25/BT-26) öffnen
            ShowPrepaidReferenceDialog();
            // The references card is refreshed after the dialog call on every path, whether or not
            // anything was changed.
            RefreshReferencesCard();
        }

        private void BtnSaveReferencesForCustomer_Click(object sender, RoutedEventArgs e)
        {
            SaveReferencesForCurrentCustomerAndTemplate();
        }

        private void BtnSaveCustomerExtensionForCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs both a loaded invoice and a customer name, because the profile is
            // created from the name and address fields.
            if (_currentInvoice == null)
            {
                MessageBox.Show("Bitte zuerst eine Rechnung laden.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(_currentInvoice.CustomerName))
            {
                MessageBox.Show(
                    "Es ist noch kein Kundenname erkannt. Bitte erst die Rechnung mit einer Vorlage öffnen, damit der Kunde identifiziert werden kann.",
                    "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var customerProfileService = new CustomerProfileService();

            // Kunden-Profil (ggf. neu anlegen oder aktualisieren)
            var profile = CustomerProfileFactory.Create(
                _currentInvoice.CustomerName,
                _currentInvoice.CustomerStreet,
                _currentInvoice.CustomerHouseNumber,
                _currentInvoice.CustomerPostalCode,
                _currentInvoice.CustomerCity,
                _currentInvoice.CustomerCountry,
                _currentInvoice.CustomerName,
                _currentInvoice.CustomerName);

            // The profile returned by SaveOrUpdate is used from here on, because its Id is the key
            // under which the extension fields are stored.
            profile = customerProfileService.SaveOrUpdate(profile);

            // Erweiterungsfelder direkt persistieren
            customerProfileService.UpdateExtensionFields(
                profile.Id,
                _currentInvoice.CustomerRegistrationName,
                _currentInvoice.CustomerVatId,
                _currentInvoice.CustomerElectronicAddress,
                _currentInvoice.CustomerElectronicAddressSchemeId);

            // The confirmation text is built from the current invoice values after saving, so it
            // shows exactly what was sent to UpdateExtensionFields.
            var addressDisplay = BuildCurrentCustomerAddressDisplay();

            // Each of the three saved values goes through ValueOrEmptyMarker, so an empty field
            // still gets a visible entry in the message.
            MessageBox.Show(
                $"Kundendaten wurden gespeichert für:\n\n" +
                $"{addressDisplay}\n\n" +
                $"─────────────────────────────────\n\n" +
                $"Eingetragener Firmenname:  {ValueOrEmptyMarker(_currentInvoice.CustomerRegistrationName)}\n" +
                $"Elektronische Adresse:     {ValueOrEmptyMarker(_currentInvoice.CustomerElectronicAddress)}\n" +
                $"USt-IdNr.:                 {ValueOrEmptyMarker(_currentInvoice.CustomerVatId)}\n\n" +
                $"Beim nächsten Öffnen einer Rechnung dieses Kunden werden die Werte automatisch vorbelegt.",
                "Für Kunden gespeichert",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a multi-line address for the confirmation message. With no invoice loaded it
        /// returns a placeholder text.
        /// </summary>
        private string BuildCurrentCustomerAddressDisplay()
        {
            if (_currentInvoice == null)
                return "(kein Kunde geladen)";

            // Each part is trimmed, and a null part becomes an empty string, so the Regex and
            // StartsWith checks below never see null.
            var name = _currentInvoice.CustomerName?.Trim() ?? "";
            var registered = _currentInvoice.CustomerRegistrationName?.Trim() ?? "";
            var street = _currentInvoice.CustomerStreet?.Trim() ?? "";
            var housenumber = _currentInvoice.CustomerHouseNumber?.Trim() ?? "";
            var postalcode = _currentInvoice.CustomerPostalCode?.Trim() ?? "";
            var city = _currentInvoice.CustomerCity?.Trim() ?? "";
            var country = _currentInvoice.CustomerCountry?.Trim() ?? "";

            // The house number is appended only when the street does not already contain it as a
            // number of its own. This avoids outputs like "Hauptstr. 5 5", while "1" is still added
            // to a street holding "17".
            var streetLine = !string.IsNullOrWhiteSpace(housenumber) && !Regex.IsMatch(street, $@"(?<!\d){Regex.Escape(housenumber)}(?!\d)")
                ? $"{street} {housenumber}".Trim()
                : street;

            // Duplikat-Stadt vermeiden: "70563" + "70563 Stuttgart" -> "70563 Stuttgart"
            string cityLine;
            // Cases are tried in order: a missing postal code uses the city alone, and a missing
            // city uses the postal code alone. Otherwise, postal code "70563" with city
            // "Stuttgart" gives "70563 Stuttgart".
            if (string.IsNullOrWhiteSpace(postalcode))
                cityLine = city;
            else if (string.IsNullOrWhiteSpace(city))
                cityLine = postalcode;
            else if (city.StartsWith(postalcode))
                cityLine = city;
            else
                cityLine = $"{postalcode} {city}".Trim();

            // The name comes first. The registration name is added only when it differs from the
            // name ignoring case, so "ACME GmbH" and "Acme GmbH" give a single line.
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(name)) lines.Add(name);
            if (!string.IsNullOrWhiteSpace(registered) &&
                !string.Equals(registered, name, StringComparison.OrdinalIgnoreCase))
                lines.Add(registered);
            // Blank parts are dropped, so a missing street or country leaves no empty row.
            var result = lines
                .Concat(new[] { streetLine, cityLine, country })
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // If every part is blank, a hint to check the template is returned instead of an empty
            // string.
            return result.Count > 0 ? string.Join("\n", result) : "(Rechnungsempfänger nicht erkannt – bitte Vorlage prüfen)";
        }

        /// <summary>
        /// Loads master data, edits it in a modal dialog and saves only when the dialog returns
        /// true. Closing or cancelling leaves the stored data unchanged.
        /// </summary>
        private void OpenMasterDataEditor()
        {
            var masterDataService = new MasterDataService();
            var masterData = masterDataService.Load();

            var dlg = new MasterDataEditorWindow(masterData)
            {
                Owner = this
            };

            var ok = dlg.ShowDialog();
            if (ok != true)
                return;

            masterDataService.Save(dlg.ResultModel);

            // A loaded invoice is re-resolved so that values taken from master data reflect the
            // saved changes.
            if (_currentInvoice != null)
            {
                ReapplyInvoiceFromCurrentMappings();
            }
        }

        /// <summary>
        /// Needs a loaded invoice. Otherwise it shows a notice and returns.
        /// </summary>
        private void EditBuyerReference()
        {
            if (_currentInvoice == null)
            {
                MessageBox.Show(
                    "Bitte zuerst eine Rechnung laden.",
                    "Hinweis",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The dialog starts with the current buyer reference, and a result other than true
            // leaves the invoice untouched.
            var dialog = new BuyerReferenceEditorWindow(_currentInvoice.BuyerReference)
            {
                Owner = this
            };

            var result = dialog.ShowDialog();
            if (result != true)
                return;

            // The accepted value is stored before the mappings are reapplied, so the reapply step
            // works with the new reference.
            _currentInvoice.BuyerReference = dialog.ResultValue;

            ReapplyInvoiceFromCurrentMappings();
        }
    }
}
