/*
 * Tests saving master data and how it reaches invoices, both directly and through templates and
 * the two resolver services. Each test runs against a temporary configuration folder. The
 * constructor saves settings whose DataPath lies under that folder, so masterdata.json and the
 * templates are written there. Further tests cover a tax exemption preset, loading old
 * single-discount terms, and the display and XML texts of payment terms.
 */
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// Redirects the configuration folder (and with it settings file and data root) to a temporary
/// folder for each test.
/// </summary>
[Collection("AppData")]
public sealed class MasterDataTests : IDisposable
{
    private readonly TempAppData _data = new();

    /// <summary>
    /// Field initializers run before the constructor body, so XDG_CONFIG_HOME already points at the
    /// temporary root when the settings are saved.
    /// </summary>
    public MasterDataTests()
    {
        AppSettingsService.Save(new AppSettingsModel { DataPath = Path.Combine(_data.Root, "data") });
    }

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SavedMasterData_LoadsAndReachesTheExportModel()
    {
        var account = new BankAccountModel
        {
            AccountName = "Geschäftskonto", AccountHolder = "Anna Müller", BankName = "Sparkasse",
            IBAN = "DE02120300000000202051", BIC = "BYLADEM1001", IsDefault = true
        };
        var terms = new PaymentTermsModel
        {
            Name = "Eigene", NetDays = 30, DiscountBase = DiscountBaseKind.Net, AdditionalText = "Danke.",
            DiscountStages = { new DiscountStage { Days = 10, Percent = 2m } }
        };
        // This is the only save of master data in the test, and what the export assertions below
        // read back.
        new MasterDataService().Save(new MasterDataModel
        {
            Supplier = new SupplierModel { Name = "Müller IT", RegistrationName = "Anna Müller, IT-Beratung", City = "Berlin", TaxCategoryCode = "S" },
            BankAccounts = { account },
            PaymentTerms = { terms }
        });
        Assert.True(File.Exists(Path.Combine(_data.Root, "data", "masterdata.json")));

        // The template refers to the account and terms by Id, as stored templates do.
        var template = new TemplateDefinitionModel
        {
            Name = "Standard", DefaultPaymentTermsId = terms.Id, AllowedBankAccountIds = { account.Id }
        };
        new TemplateDefinitionService().SaveTemplate(template);

        // Only the template Id and "Kunde" are given; the other arguments are empty strings.
        var context = new InvoiceContextResolverService().Resolve(template.Id, "Kunde", "", "", "", "", "");
        var invoice = new InvoiceContextToInvoiceResolverService().ResolveInvoice(
            new InvoiceModel { NetAmount = "100,00", TotalAmount = "119,00" }, context);
        var export = new InvoiceContextToInvoiceResolverService().ResolveExportModel(invoice);

        Assert.Equal("Müller IT", export.SupplierName);
        Assert.Equal("Anna Müller, IT-Beratung", export.SupplierRegistrationName);
        Assert.Equal("Berlin", export.SupplierCity);
        Assert.Equal("S", export.TaxCategoryCode);
        var exported = Assert.Single(export.BankAccounts);
        Assert.Equal(("Anna Müller", "DE02120300000000202051", "BYLADEM1001"), (exported.AccountHolder, exported.IBAN, exported.BIC));
        // The additional text comes first, then a newline and one SKONTO segment for the single
        // stage. Percent 2m appears as 2.00 with a point. BASISBETRAG=100.00 equals the invoice's
        // net 100,00 rather than its total 119,00, matching DiscountBase.Net.
        Assert.Equal("Danke.\n#SKONTO#TAGE=10#PROZENT=2.00#BASISBETRAG=100.00#", export.PaymentTermsXmlText);
        // The display text joins the additional text, the stage ("2 % Skonto innerhalb 10 Tagen")
        // and the net days with ", ".
        Assert.Equal("Danke., 2 % Skonto innerhalb 10 Tagen, zahlbar innerhalb 30 Tagen", export.DueText);
    }

    // Without master data the document's supplier stays, whether the whole block or only the name
    // is set to come from master data.
    [Theory]
    [InlineData(TemplateFieldSourceType.MasterData)]
    [InlineData(TemplateFieldSourceType.Mapping)]
    public void ResolveInvoice_WithoutMasterData_KeepsDocumentSupplier(TemplateFieldSourceType supplierSource)
    {
        var template = new TemplateDefinitionModel
        {
            FieldSettings = { new TemplateFieldSettingModel { FieldKey = "Supplier", SourceType = supplierSource } }
        };
        // The null-forgiving operator only silences the nullable warning; ResolveInvoice receives
        // a genuinely null MasterData and must still keep the supplier name.
        var context = new ResolvedInvoiceContextModel { Template = template, MasterData = null! };

        var invoice = new InvoiceContextToInvoiceResolverService().ResolveInvoice(new InvoiceModel { SupplierName = "Muster GmbH" }, context);

        Assert.Equal("Muster GmbH", invoice.SupplierName);
    }

    [Fact]
    public void RentalExemptionPreset_SavesLettingCodeAndExemptCategory()
    {
        // The lookup uses the exact reason text, and the "!" asserts that a preset is found.
        var preset = TaxExemptionPresets.FindByReason("Steuerfrei nach §4 Nr. 12 UStG (Vermietung/Verpachtung)")!;
        var service = new MasterDataService();
        service.Save(new MasterDataModel
        {
            Supplier = new SupplierModel { Name = "Vermieter", TaxExemptionReason = preset.Reason, TaxExemptionReasonCode = preset.Code }
        });

        var supplier = service.Load().Supplier;

        // The saved supplier sets only the reason and its code, never TaxCategoryCode, so the
        // expected "E" has to be derived during Save or Load.
        Assert.Equal(("VATEX-EU-135-1", "E"), (supplier.TaxExemptionReasonCode, supplier.TaxCategoryCode));
    }

    [Fact]
    public void Load_MovesOldSingleDiscountIntoStages_AndLeavesClearedTermsWithout()
    {
        // This uses the old DiscountPercent and DiscountDays fields instead of stages.
        var old = new PaymentTermsModel { Name = "Alt", NetDays = 30, DiscountPercent = 2m, DiscountDays = 10 };
        // What the terms editor hands back after all stages were removed: no stages, old fields cleared.
        var cleared = new PaymentTermsModel { Name = "Ohne Skonto", NetDays = 30 };
        var service = new MasterDataService();
        service.Save(new MasterDataModel { PaymentTerms = { old, cleared } });

        var loaded = service.Load();

        // The old pair must come back as exactly one stage of 10 days and 2 %.
        var stage = Assert.Single(loaded.PaymentTerms.Single(x => x.Id == old.Id).DiscountStages);
        Assert.Equal((10, 2m), (stage.Days, stage.Percent));
        Assert.Empty(loaded.PaymentTerms.Single(x => x.Id == cleared.Id).DiscountStages);
    }

    [Theory]
    [InlineData(0, 0, "zahlbar innerhalb 30 Tagen", "")]
    [InlineData(14, 3, "3 % Skonto innerhalb 14 Tagen, zahlbar innerhalb 30 Tagen", "#SKONTO#TAGE=14#PROZENT=3.00#")]
    public void PaymentTermsResolver_BuildsDisplayAndXmlTexts(int stageDays, int stagePercent, string display, string xml)
    {
        // With stageDays 0 no stage is added, so only "zahlbar innerhalb 30 Tagen" and an empty
        // XML text remain. With 14 and 3, the int percent converts to decimal and appears as "3"
        // in the display text but "3.00" in XML. No BASISBETRAG is written, since Resolve gets no
        // invoice amount.
        var terms = new PaymentTermsModel { Name = "Test", NetDays = 30 };
        if (stageDays > 0)
            terms.DiscountStages.Add(new DiscountStage { Days = stageDays, Percent = stagePercent });

        var resolved = new PaymentTermsResolverService().Resolve(terms);

        Assert.Equal((display, xml), (resolved.DisplayText, resolved.XmlText));
    }
}
