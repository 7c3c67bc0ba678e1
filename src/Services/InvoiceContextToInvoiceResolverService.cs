/*
 * Turns an invoice extracted from a document, plus a resolved context (template, customer profile,
 * payment terms, master data, bank accounts and suggestions), into a filled invoice, and then into
 * a flat export model. ResolveInvoice clones the input so this class does not modify the caller's
 * object, then runs the Apply steps on the clone in a fixed order. Most steps fill only blank
 * fields, so a value set by an earlier step wins over a later one. Template field settings, looked
 * up per field key through the catalog and the setting resolver, decide whether a field comes from
 * master data, a fixed value or a rule.
 */
using System;
using System.Linq;
using tab2bill.Models;
using tab2bill.Models.MasterData;

namespace tab2bill.Services;

/// <summary>
/// Holds no state besides the three helpers; each call builds and returns its own invoice or export
/// object.
/// </summary>
public class InvoiceContextToInvoiceResolverService
{
    /// <summary>
    /// Decides per template and field whether a value comes from master data, a fixed value or a
    /// rule, and supplies the fixed values and rule types.
    /// </summary>
    private readonly TemplateFieldSettingResolverService _fieldSettingResolverService;
    /// <summary>
    /// Turns the context's payment terms plus the invoice's net and total amounts into display and
    /// XML texts.
    /// </summary>
    private readonly PaymentTermsResolverService _paymentTermsResolverService;
    /// <summary>
    /// Maps string field keys such as "Supplier" or "DueText" to field definitions; for a null
    /// result, every caller here skips that field's template handling.
    /// </summary>
    private readonly InvoiceFieldCatalogService _fieldCatalogService;

    /// <summary>
    /// Builds its own helper instances rather than receiving them, so callers cannot substitute
    /// other helpers.
    /// </summary>
    public InvoiceContextToInvoiceResolverService()
    {
        _fieldSettingResolverService = new TemplateFieldSettingResolverService();
        _paymentTermsResolverService = new PaymentTermsResolverService();
        _fieldCatalogService = new InvoiceFieldCatalogService();
    }

    public InvoiceModel ResolveInvoice(
        InvoiceModel? documentInvoice,
        ResolvedInvoiceContextModel context)
    {
        // A null document yields a blank invoice, so the later steps fill it purely from the
        // context.
        var invoice = CloneInvoice(documentInvoice ?? new InvoiceModel());
        // With no context nothing is applied, and the clone is returned with the applied ids it
        // copied from the document.
        if (context == null)
        {
            return invoice;
        }

        // Order matters because most steps fill only blank fields. Customer profile values beat
        // template fixed values, a suggested buyer reference beats a fixed one, and DueText from
        // payment terms beats a fixed DueText set in ApplyTemplateRules.
        ApplySupplier(invoice, context);
        ApplyCustomerDefaults(invoice, context);
        ApplyCustomerFieldFixedValues(invoice, context);
        ApplyPaymentTerms(invoice, context);
        ApplyBankAccounts(invoice, context);
        ApplyBuyerReference(invoice, context);
        ApplyPrecedingInvoices(invoice, context);
        ApplyTemplateRules(invoice, context);

        // An empty Guid id is treated like no template, so both a missing template and one whose
        // id is Guid.Empty give null here.
        invoice.AppliedTemplateId = context.Template?.Id == Guid.Empty ? null : context.Template?.Id;
        // These ids are overwritten with whatever the context holds, null included, replacing the
        // ids copied from the document.
        invoice.AppliedCustomerProfileId = context.CustomerProfile?.Id;
        invoice.AppliedPaymentTermsId = context.PaymentTerms?.Id;

        return invoice;
    }

    /// <summary>
    /// Flattens a resolved invoice into the export model; table mappings, detection flags and
    /// applied ids are not carried over. Bank accounts, lines and preceding invoices are rebuilt as
    /// new objects, so the export shares no list entries with the invoice.
    /// </summary>
    public InvoiceExportModel ResolveExportModel(InvoiceModel? resolvedInvoice)
    {
        // Null gives an empty export model rather than an exception.
        if (resolvedInvoice == null)
        {
            return new InvoiceExportModel();
        }

        return new InvoiceExportModel
        {
            SpecificationIdentifier = resolvedInvoice.SpecificationIdentifier,
            ProfileName = resolvedInvoice.ProfileName,
            ExportFormatVersion = resolvedInvoice.ExportFormatVersion,
            InvoiceTypeCode = resolvedInvoice.InvoiceTypeCode,
            CurrencyCode = resolvedInvoice.CurrencyCode,
            TaxCategoryCode = resolvedInvoice.TaxCategoryCode,
            SupplierName = resolvedInvoice.SupplierName,
            SupplierStreet = resolvedInvoice.SupplierStreet,
            SupplierHouseNumber = resolvedInvoice.SupplierHouseNumber,
            SupplierPostalCode = resolvedInvoice.SupplierPostalCode,
            SupplierCity = resolvedInvoice.SupplierCity,
            SupplierCountry = resolvedInvoice.SupplierCountry,
            SupplierVatId = resolvedInvoice.SupplierVatId,
            SupplierTaxNumber = resolvedInvoice.SupplierTaxNumber,
            SupplierEmail = resolvedInvoice.SupplierEmail,
            SupplierPhone = resolvedInvoice.SupplierPhone,
            SupplierRegistrationName = resolvedInvoice.SupplierRegistrationName,
            SupplierElectronicAddress = resolvedInvoice.SupplierElectronicAddress,
            SupplierElectronicAddressSchemeId = resolvedInvoice.SupplierElectronicAddressSchemeId,
            CustomerName = resolvedInvoice.CustomerName,
            CustomerStreet = resolvedInvoice.CustomerStreet,
            CustomerHouseNumber = resolvedInvoice.CustomerHouseNumber,
            CustomerPostalCode = resolvedInvoice.CustomerPostalCode,
            CustomerCity = resolvedInvoice.CustomerCity,
            CustomerCountry = resolvedInvoice.CustomerCountry,
            CustomerRegistrationName = resolvedInvoice.CustomerRegistrationName,
            CustomerVatId = resolvedInvoice.CustomerVatId,
            CustomerElectronicAddress = resolvedInvoice.CustomerElectronicAddress,
            CustomerElectronicAddressSchemeId = resolvedInvoice.CustomerElectronicAddressSchemeId,
            TaxExemptionReason = resolvedInvoice.TaxExemptionReason,
            TaxExemptionReasonCode = resolvedInvoice.TaxExemptionReasonCode,
            InvoiceNumber = resolvedInvoice.InvoiceNumber,
            InvoiceDate = resolvedInvoice.InvoiceDate,
            PerformanceDate = resolvedInvoice.PerformanceDate,
            PerformancePeriodStart = resolvedInvoice.PerformancePeriodStart,
            PerformancePeriodEnd = resolvedInvoice.PerformancePeriodEnd,
            DueText = resolvedInvoice.DueText,
            NetAmount = resolvedInvoice.NetAmount,
            VatAmount = resolvedInvoice.VatAmount,
            TotalAmount = resolvedInvoice.TotalAmount,
            PrepaidAmount = resolvedInvoice.PrepaidAmount,
            Description = resolvedInvoice.Description,
            DocumentTaxRate = resolvedInvoice.DocumentTaxRate,
            BuyerReference = resolvedInvoice.BuyerReference,
            PaymentTermsDisplayText = resolvedInvoice.PaymentTermsDisplayText,
            PaymentTermsXmlText = resolvedInvoice.PaymentTermsXmlText,
            BankAccounts = resolvedInvoice.BankAccounts
                .Select(CloneBankAccount)
                .ToList(),
            Lines = resolvedInvoice.Lines
                .Select(CloneLine)
                .ToList(),
            PrecedingInvoices = resolvedInvoice.PrecedingInvoices
                .Select(ClonePrecedingInvoice)
                .ToList()
        };
    }

    private void ApplySupplier(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        // Two catalog keys are checked. "Supplier" governs the whole supplier block, and
        // "SupplierName" governs only the name; the name setting is consulted only when the block
        // is not sourced from master data.
        var fieldDefinition = _fieldCatalogService.GetFieldByKey("Supplier");
        var supplierNameFieldDefinition = _fieldCatalogService.GetFieldByKey("SupplierName");

        if (fieldDefinition != null &&
            _fieldSettingResolverService.ResolveSourceType(context.Template, fieldDefinition) == TemplateFieldSourceType.MasterData)
        {
            var supplier = context.MasterData?.Supplier;
            if (supplier != null)
            {
                // The first ten fields use ??, so a null master value keeps the document's value.
                // For example, a null Street leaves the extracted street in place, while a present
                // Name replaces the extracted name.
                invoice.SupplierName = supplier.Name ?? invoice.SupplierName;
                invoice.SupplierStreet = supplier.Street ?? invoice.SupplierStreet;
                invoice.SupplierHouseNumber = supplier.HouseNumber ?? invoice.SupplierHouseNumber;
                invoice.SupplierPostalCode = supplier.PostalCode ?? invoice.SupplierPostalCode;
                invoice.SupplierCity = supplier.City ?? invoice.SupplierCity;
                invoice.SupplierCountry = supplier.Country ?? invoice.SupplierCountry;
                invoice.SupplierVatId = supplier.VatId ?? invoice.SupplierVatId;
                invoice.SupplierTaxNumber = supplier.TaxNumber ?? invoice.SupplierTaxNumber;
                invoice.SupplierEmail = supplier.Email ?? invoice.SupplierEmail;
                invoice.SupplierPhone = supplier.Phone ?? invoice.SupplierPhone;
                // These five are assigned straight from master data without ??, so a null there
                // sets the field to null, and the fallback below has nothing to refill it with
                // from the same supplier.
                invoice.SupplierRegistrationName = supplier.RegistrationName;
                invoice.SupplierElectronicAddress = supplier.ElectronicAddress;
                invoice.SupplierElectronicAddressSchemeId = supplier.ElectronicAddressSchemeId;
                invoice.TaxExemptionReason = supplier.TaxExemptionReason;
                invoice.TaxExemptionReasonCode = supplier.TaxExemptionReasonCode;
                // The name now comes from master data rather than from detection in the document,
                // so the detection flag is cleared.
                invoice.IsSupplierNameDetected = false;
            }
        }
        else if (
            supplierNameFieldDefinition != null &&
            _fieldSettingResolverService.ResolveSourceType(context.Template, supplierNameFieldDefinition) == TemplateFieldSourceType.MasterData)
        {
            // Unlike the block branch, this clears the detection flag even when master data has no
            // supplier or name and the document's name is kept.
            invoice.SupplierName = context.MasterData?.Supplier?.Name ?? invoice.SupplierName;
            invoice.IsSupplierNameDetected = false;
        }

        // This fallback runs whatever the template source is. It fills only blank or whitespace
        // fields from master data and never overwrites a value that is present. Like the branches
        // above, it uses ?. because MasterData may be null.
        var masterSupplier = context.MasterData?.Supplier;
        if (masterSupplier != null)
        {
            // When the block branch above ran, these fields already mirror master data, so this
            // fallback matters mainly when the supplier source was something else. For example, a
            // document with no extracted registration name gets the master one.
            if (string.IsNullOrWhiteSpace(invoice.SupplierRegistrationName) &&
                !string.IsNullOrWhiteSpace(masterSupplier.RegistrationName))
            {
                invoice.SupplierRegistrationName = masterSupplier.RegistrationName;
            }

            if (string.IsNullOrWhiteSpace(invoice.SupplierElectronicAddress) &&
                !string.IsNullOrWhiteSpace(masterSupplier.ElectronicAddress))
            {
                invoice.SupplierElectronicAddress = masterSupplier.ElectronicAddress;
                // The scheme id is set together with the address, and the literal "EM" is used
                // when master data has none. A scheme id already on the invoice is replaced here,
                // because only the address was checked for blankness.
                invoice.SupplierElectronicAddressSchemeId =
                    string.IsNullOrWhiteSpace(masterSupplier.ElectronicAddressSchemeId)
                        ? "EM"
                        : masterSupplier.ElectronicAddressSchemeId;
            }

            if (string.IsNullOrWhiteSpace(invoice.TaxExemptionReason) &&
                !string.IsNullOrWhiteSpace(masterSupplier.TaxExemptionReason))
            {
                invoice.TaxExemptionReason = masterSupplier.TaxExemptionReason;
            }

            if (string.IsNullOrWhiteSpace(invoice.TaxExemptionReasonCode) &&
                !string.IsNullOrWhiteSpace(masterSupplier.TaxExemptionReasonCode))
            {
                invoice.TaxExemptionReasonCode = masterSupplier.TaxExemptionReasonCode;
            }

            // TaxCategoryCode is filled only here; the master-data block branch above never sets
            // it.
            if (string.IsNullOrWhiteSpace(invoice.TaxCategoryCode) &&
                !string.IsNullOrWhiteSpace(masterSupplier.TaxCategoryCode))
            {
                invoice.TaxCategoryCode = masterSupplier.TaxCategoryCode;
            }
        }
    }

    /// <summary>
    /// Fills each customer field from the profile only where the document's value is null, empty or
    /// whitespace, so extracted values win. Without a profile nothing changes.
    /// </summary>
    private void ApplyCustomerDefaults(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        if (context.CustomerProfile == null)
        {
            return;
        }

        invoice.CustomerName = PreferExisting(invoice.CustomerName, context.CustomerProfile.Name);
        invoice.CustomerStreet = PreferExisting(invoice.CustomerStreet, context.CustomerProfile.Street);
        invoice.CustomerHouseNumber = PreferExisting(invoice.CustomerHouseNumber, context.CustomerProfile.HouseNumber);
        invoice.CustomerPostalCode = PreferExisting(invoice.CustomerPostalCode, context.CustomerProfile.PostalCode);
        invoice.CustomerCity = PreferExisting(invoice.CustomerCity, context.CustomerProfile.City);
        invoice.CustomerCountry = PreferExisting(invoice.CustomerCountry, context.CustomerProfile.Country);
        invoice.CustomerRegistrationName = PreferExisting(invoice.CustomerRegistrationName, context.CustomerProfile.RegistrationName);
        invoice.CustomerVatId = PreferExisting(invoice.CustomerVatId, context.CustomerProfile.VatId);
        invoice.CustomerElectronicAddress = PreferExisting(invoice.CustomerElectronicAddress, context.CustomerProfile.ElectronicAddress);
        invoice.CustomerElectronicAddressSchemeId = PreferExisting(invoice.CustomerElectronicAddressSchemeId, context.CustomerProfile.ElectronicAddressSchemeId);
    }

    /// <summary>
    /// Fills five customer address fields from template fixed values, but only where they are still
    /// blank after ApplyCustomerDefaults. A profile value or an extracted value therefore beats the
    /// template's fixed value.
    /// </summary>
    private void ApplyCustomerFieldFixedValues(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        ApplyFixedIfConfigured(invoice, context, "CustomerCountry", value =>
        {
            if (string.IsNullOrWhiteSpace(invoice.CustomerCountry))
            {
                invoice.CustomerCountry = value;
            }
        });

        ApplyFixedIfConfigured(invoice, context, "CustomerStreet", value =>
        {
            if (string.IsNullOrWhiteSpace(invoice.CustomerStreet))
            {
                invoice.CustomerStreet = value;
            }
        });

        ApplyFixedIfConfigured(invoice, context, "CustomerHouseNumber", value =>
        {
            if (string.IsNullOrWhiteSpace(invoice.CustomerHouseNumber))
            {
                invoice.CustomerHouseNumber = value;
            }
        });

        ApplyFixedIfConfigured(invoice, context, "CustomerPostalCode", value =>
        {
            if (string.IsNullOrWhiteSpace(invoice.CustomerPostalCode))
            {
                invoice.CustomerPostalCode = value;
            }
        });

        ApplyFixedIfConfigured(invoice, context, "CustomerCity", value =>
        {
            if (string.IsNullOrWhiteSpace(invoice.CustomerCity))
            {
                invoice.CustomerCity = value;
            }
        });
    }

    /// <summary>
    /// Gates the callback three ways: the key must exist in the catalog, its source type for the
    /// template must be FixedValue, and the resolved fixed value must be non-blank. Only then does
    /// apply run, and the callback itself decides whether to overwrite; every caller in this class
    /// writes only into blank fields.
    /// </summary>
    private void ApplyFixedIfConfigured(
        InvoiceModel invoice,
        ResolvedInvoiceContextModel context,
        string fieldKey,
        Action<string> apply)
    {
        var field = _fieldCatalogService.GetFieldByKey(fieldKey);
        if (field == null) return;
        if (_fieldSettingResolverService.ResolveSourceType(context.Template, field) != TemplateFieldSourceType.FixedValue) return;

        var fixedValue = _fieldSettingResolverService.ResolveFixedValue(context.Template, fieldKey);
        // A blank fixed value counts as not configured, so a template fixed value can never clear
        // a field.
        if (!string.IsNullOrWhiteSpace(fixedValue))
        {
            apply(fixedValue);
        }
    }

    /// <summary>
    /// Runs only when the context has payment terms. The display and XML texts are always
    /// overwritten, while DueText takes the display text only when the invoice has none yet.
    /// </summary>
    private void ApplyPaymentTerms(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        if (context.PaymentTerms == null)
        {
            return;
        }

        // Amounts are read as they stand on the invoice at this point; none of the earlier steps
        // changes them, so these are the values copied from the document.
        var amounts = new PaymentTermsResolverService.InvoiceAmounts
        {
            NetAmount = invoice.NetAmount,
            TotalAmount = invoice.TotalAmount
        };

        var resolvedPaymentTerms = _paymentTermsResolverService.Resolve(context.PaymentTerms, amounts);
        invoice.PaymentTermsDisplayText = resolvedPaymentTerms.DisplayText;
        invoice.PaymentTermsXmlText = resolvedPaymentTerms.XmlText;

        // Filling DueText here, before ApplyTemplateRules, means a template fixed DueText is used
        // only when no terms applied or their display text was blank.
        if (string.IsNullOrWhiteSpace(invoice.DueText))
        {
            invoice.DueText = resolvedPaymentTerms.DisplayText;
        }
    }

    /// <summary>
    /// Each allowed account is copied into a new export object, so the invoice shares no account
    /// instances with the context.
    /// </summary>
    private void ApplyBankAccounts(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        // The allowed accounts always replace any accounts on the document, and an empty list
        // clears them.
        invoice.BankAccounts = context.AllowedBankAccounts
            .Select(x => new InvoiceBankAccountExportModel
            {
                AccountName = x.AccountName,
                AccountHolder = x.AccountHolder,
                BankName = x.BankName,
                IBAN = x.IBAN,
                BIC = x.BIC,
                IsDefault = x.IsDefault
            })
            .ToList();
    }

    /// <summary>
    /// The document's own buyer reference wins; otherwise a non-blank suggestion from the context
    /// is used. A blank suggestion leaves the field as it was, so the template fixed value in
    /// ApplyTemplateRules can still fill it.
    /// </summary>
    private void ApplyBuyerReference(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        if (!string.IsNullOrWhiteSpace(invoice.BuyerReference))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(context.SuggestedBuyerReference))
        {
            invoice.BuyerReference = context.SuggestedBuyerReference;
        }
    }

    /// <summary>
    /// Suggestions are used only when the invoice has no preceding invoices at all, so one
    /// extracted entry is enough to block every suggested one. Suggestions are copied into new
    /// references rather than shared.
    /// </summary>
    private void ApplyPrecedingInvoices(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        if (invoice.PrecedingInvoices != null && invoice.PrecedingInvoices.Count > 0)
        {
            return;
        }

        if (context.SuggestedPrecedingInvoices != null && context.SuggestedPrecedingInvoices.Count > 0)
        {
            invoice.PrecedingInvoices = context.SuggestedPrecedingInvoices
                .Select(x => new PrecedingInvoiceReference
                {
                    InvoiceNumber = x.InvoiceNumber,
                    InvoiceDate = x.InvoiceDate,
                    Amount = x.Amount,
                    Note = x.Note
                })
                .ToList();
        }
    }

    /// <summary>
    /// Handles the template's PerformanceDate rule and fixed value, then the fixed values for
    /// DueText and BuyerReference. If the catalog has no PerformanceDate key, the method returns
    /// early, so the DueText and BuyerReference fixed values are skipped too.
    /// </summary>
    private void ApplyTemplateRules(InvoiceModel invoice, ResolvedInvoiceContextModel context)
    {
        var performanceDateField = _fieldCatalogService.GetFieldByKey("PerformanceDate");
        if (performanceDateField == null)
        {
            return;
        }

        var performanceDateSource = _fieldSettingResolverService.ResolveSourceType(context.Template, performanceDateField);
        var performanceDateRule = _fieldSettingResolverService.ResolveRuleType(context.Template, performanceDateField.FieldKey);

        // The rule block is entered when the source is Rule, or when any rule other than None is
        // configured whatever the source type. Only PerformanceDateEqualsInvoiceDate has an
        // effect: a blank performance date takes the invoice date text verbatim, with no date
        // parsing, and a blank invoice date leaves it blank.
        if (performanceDateSource == TemplateFieldSourceType.Rule ||
            performanceDateRule != TemplateRuleType.None)
        {
            if (performanceDateRule == TemplateRuleType.PerformanceDateEqualsInvoiceDate &&
                string.IsNullOrWhiteSpace(invoice.PerformanceDate) &&
                !string.IsNullOrWhiteSpace(invoice.InvoiceDate))
            {
                invoice.PerformanceDate = invoice.InvoiceDate;
            }
        }

        // Runs after the rule, so when both apply, the copied invoice date wins and the fixed
        // value fills only a still-blank performance date.
        if (performanceDateSource == TemplateFieldSourceType.FixedValue)
        {
            var fixedValue = _fieldSettingResolverService.ResolveFixedValue(context.Template, performanceDateField.FieldKey);
            if (string.IsNullOrWhiteSpace(invoice.PerformanceDate) && !string.IsNullOrWhiteSpace(fixedValue))
            {
                invoice.PerformanceDate = fixedValue;
            }
        }

        ApplyFixedValueIfNeeded(
            invoice,
            context,
            "DueText",
            x => x.DueText = x.DueText);

        // A fixed DueText fills only a still-blank due text, so a document value or payment-terms
        // text set earlier wins.
        var dueTextDefinition = _fieldCatalogService.GetFieldByKey("DueText");
        if (dueTextDefinition != null &&
            _fieldSettingResolverService.ResolveSourceType(context.Template, dueTextDefinition) == TemplateFieldSourceType.FixedValue &&
            string.IsNullOrWhiteSpace(invoice.DueText))
        {
            var fixedValue = _fieldSettingResolverService.ResolveFixedValue(context.Template, dueTextDefinition.FieldKey);
            if (!string.IsNullOrWhiteSpace(fixedValue))
            {
                invoice.DueText = fixedValue;
            }
        }

        // Follows the same pattern for BuyerReference: a document value or a suggestion from
        // ApplyBuyerReference wins over the template's fixed value.
        var buyerReferenceDefinition = _fieldCatalogService.GetFieldByKey("BuyerReference");
        if (buyerReferenceDefinition != null &&
            _fieldSettingResolverService.ResolveSourceType(context.Template, buyerReferenceDefinition) == TemplateFieldSourceType.FixedValue &&
            string.IsNullOrWhiteSpace(invoice.BuyerReference))
        {
            var fixedValue = _fieldSettingResolverService.ResolveFixedValue(context.Template, buyerReferenceDefinition.FieldKey);
            if (!string.IsNullOrWhiteSpace(fixedValue))
            {
                invoice.BuyerReference = fixedValue;
            }
        }
    }

    /// <summary>
    /// Copies the InvoiceModel fields field by field and builds new list entries for bank accounts,
    /// lines, table mappings with their columns, and preceding invoices. Edits to the clone's lists
    /// and entries therefore don't reach the source.
    /// </summary>
    private static InvoiceModel CloneInvoice(InvoiceModel source)
    {
        return new InvoiceModel
        {
            SupplierName = source.SupplierName,
            CustomerName = source.CustomerName,
            InvoiceNumber = source.InvoiceNumber,
            InvoiceDate = source.InvoiceDate,
            PerformanceDate = source.PerformanceDate,
            PerformancePeriodStart = source.PerformancePeriodStart,
            PerformancePeriodEnd = source.PerformancePeriodEnd,
            DueText = source.DueText,
            NetAmount = source.NetAmount,
            VatAmount = source.VatAmount,
            TotalAmount = source.TotalAmount,
            PrepaidAmount = source.PrepaidAmount,
            Description = source.Description,
            DocumentTaxRate = source.DocumentTaxRate,
            CurrencyCode = source.CurrencyCode,
            InvoiceTypeCode = source.InvoiceTypeCode,
            SpecificationIdentifier = source.SpecificationIdentifier,
            TaxCategoryCode = source.TaxCategoryCode,
            ProfileName = source.ProfileName,
            ExportFormatVersion = source.ExportFormatVersion,
            SupplierStreet = source.SupplierStreet,
            SupplierHouseNumber = source.SupplierHouseNumber,
            SupplierPostalCode = source.SupplierPostalCode,
            SupplierCity = source.SupplierCity,
            SupplierCountry = source.SupplierCountry,
            SupplierVatId = source.SupplierVatId,
            SupplierTaxNumber = source.SupplierTaxNumber,
            SupplierEmail = source.SupplierEmail,
            SupplierPhone = source.SupplierPhone,
            SupplierRegistrationName = source.SupplierRegistrationName,
            SupplierElectronicAddress = source.SupplierElectronicAddress,
            SupplierElectronicAddressSchemeId = source.SupplierElectronicAddressSchemeId,
            CustomerStreet = source.CustomerStreet,
            CustomerHouseNumber = source.CustomerHouseNumber,
            CustomerPostalCode = source.CustomerPostalCode,
            CustomerCity = source.CustomerCity,
            CustomerCountry = source.CustomerCountry,
            CustomerRegistrationName = source.CustomerRegistrationName,
            CustomerVatId = source.CustomerVatId,
            CustomerElectronicAddress = source.CustomerElectronicAddress,
            CustomerElectronicAddressSchemeId = source.CustomerElectronicAddressSchemeId,
            TaxExemptionReason = source.TaxExemptionReason,
            TaxExemptionReasonCode = source.TaxExemptionReasonCode,
            BuyerReference = source.BuyerReference,
            PaymentTermsDisplayText = source.PaymentTermsDisplayText,
            PaymentTermsXmlText = source.PaymentTermsXmlText,
            AppliedTemplateId = source.AppliedTemplateId,
            AppliedCustomerProfileId = source.AppliedCustomerProfileId,
            AppliedPaymentTermsId = source.AppliedPaymentTermsId,
            BankAccounts = source.BankAccounts
                .Select(CloneBankAccount)
                .ToList(),
            Lines = source.Lines
                .Select(CloneLine)
                .ToList(),
            TableMappings = source.TableMappings
                .Select(x => new InvoiceTableMapping
                {
                    TableIndex = x.TableIndex,
                    TableTitle = x.TableTitle,
                    IsPositionTable = x.IsPositionTable,
                    DefaultQuantityIsOne = x.DefaultQuantityIsOne,
                    UseDocumentTaxRate = x.UseDocumentTaxRate,
                    DefaultTaxRate = x.DefaultTaxRate,
                    DefaultUnitCode = x.DefaultUnitCode,
                    Columns = x.Columns.Select(c => new InvoiceTableColumnMapping
                    {
                        ColumnIndex = c.ColumnIndex,
                        HeaderText = c.HeaderText,
                        SampleValue = c.SampleValue,
                        Role = c.Role
                    }).ToList()
                })
                .ToList(),
            PrecedingInvoices = source.PrecedingInvoices
                .Select(ClonePrecedingInvoice)
                .ToList(),
            IsSupplierNameDetected = source.IsSupplierNameDetected,
            IsCustomerNameDetected = source.IsCustomerNameDetected,
            IsInvoiceNumberDetected = source.IsInvoiceNumberDetected,
            IsInvoiceDateDetected = source.IsInvoiceDateDetected,
            IsPerformanceDateDetected = source.IsPerformanceDateDetected,
            IsPerformancePeriodStartDetected = source.IsPerformancePeriodStartDetected,
            IsPerformancePeriodEndDetected = source.IsPerformancePeriodEndDetected,
            IsDueTextDetected = source.IsDueTextDetected,
            IsNetAmountDetected = source.IsNetAmountDetected,
            IsVatAmountDetected = source.IsVatAmountDetected,
            IsTotalAmountDetected = source.IsTotalAmountDetected,
            IsPrepaidAmountDetected = source.IsPrepaidAmountDetected,
            IsDescriptionDetected = source.IsDescriptionDetected
        };
    }

    /// <summary>
    /// Field-by-field copy used by both CloneInvoice and ResolveExportModel, so the invoice, its
    /// clone and the export never share line objects.
    /// </summary>
    private static InvoiceLine CloneLine(InvoiceLine source)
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
    /// Field-by-field copy used when cloning the invoice and building the export model.
    /// </summary>
    private static PrecedingInvoiceReference ClonePrecedingInvoice(PrecedingInvoiceReference source)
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
    /// Copies a single account; ApplyBankAccounts builds the same shape from the context's
    /// accounts.
    /// </summary>
    private static InvoiceBankAccountExportModel CloneBankAccount(InvoiceBankAccountExportModel source)
    {
        return new InvoiceBankAccountExportModel
        {
            AccountName = source.AccountName,
            AccountHolder = source.AccountHolder,
            BankName = source.BankName,
            IBAN = source.IBAN,
            BIC = source.BIC,
            IsDefault = source.IsDefault
        };
    }

    /// <summary>
    /// Returns the current value unless it is null, empty or whitespace, and the fallback
    /// otherwise, which may itself be null. For example, ("  ", "Main St") gives "Main St", while
    /// ("Side Rd", "Main St") gives "Side Rd".
    /// </summary>
    private static string? PreferExisting(string? currentValue, string? fallbackValue)
    {
        return string.IsNullOrWhiteSpace(currentValue) ? fallbackValue : currentValue;
    }

    private static void ApplyFixedValueIfNeeded(
        InvoiceModel invoice,
        ResolvedInvoiceContextModel context,
        string fieldKey,
        Action<InvoiceModel> apply)
    {
    }
}
