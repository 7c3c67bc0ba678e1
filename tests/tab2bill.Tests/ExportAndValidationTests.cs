using System.Xml.Linq;
using tab2bill.Exports;
using tab2bill.Models;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// The export-and-check chain beneath the export and validation dialogs.
/// </summary>
public sealed class ExportAndValidationTests : IDisposable
{
    /// <summary>
    /// The CII namespace that holds every element these tests query.
    /// </summary>
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder and Dispose removes
    /// it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tab2bill-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ExportedCiiXml_ReadsBackAndPassesOfflineAnalysis()
    {
        // Input uses German formats: a dotted date, comma decimals, a lowercase country and a
        // lowercase unit code. The asserts below check how the export normalizes them.
        var model = new InvoiceExportModel
        {
            ProfileName = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0",
            InvoiceTypeCode = "380",
            CurrencyCode = "EUR",
            TaxCategoryCode = "S",
            SupplierName = "Muster GmbH",
            SupplierRegistrationName = "Muster GmbH",
            SupplierStreet = "Hauptstr.",
            SupplierHouseNumber = "5",
            SupplierPostalCode = "10115",
            SupplierCity = "Berlin",
            SupplierCountry = "de",
            SupplierPhone = "+49 30 123456",
            SupplierVatId = "DE123456789",
            SupplierElectronicAddress = "rechnung@muster.de",
            CustomerName = "Kunde AG",
            CustomerRegistrationName = "Kunde AG",
            CustomerPostalCode = "80331",
            CustomerCity = "München",
            CustomerCountry = "DE",
            CustomerElectronicAddress = "ap@kunde.de",
            InvoiceNumber = "R-2024-001",
            InvoiceDate = "15.03.2024",
            NetAmount = "100,00",
            VatAmount = "19,00",
            TotalAmount = "119,00",
            DocumentTaxRate = "19",
            BuyerReference = "991-12345-67",
            Lines = { new InvoiceLine { Description = "Beratung", Quantity = "2", LineTotal = "100,00", UnitCode = "hur" } }
        };
        // The "out" folder does not exist yet, so the export has to create it.
        var path = Path.Combine(_dir, "out", "rechnung.xml");

        InvoiceCiiExporter.ExportSimpleXml(model, path);

        var doc = XDocument.Load(path);
        // Several of these elements occur for both parties, so each check reads the first one in
        // document order.
        string First(string name) => doc.Descendants(Ram + name).First().Value;
        Assert.Equal("991-12345-67", First("BuyerReference"));
        Assert.Equal("Hauptstr. 5", First("LineOne"));
        Assert.Equal("DE", First("CountryID"));
        Assert.Equal("Kunde AG", doc.Descendants(Ram + "BuyerTradeParty").Single().Element(Ram + "Name")!.Value);
        var line = doc.Descendants(Ram + "IncludedSupplyChainTradeLineItem").Single();
        // Line total 100,00 over quantity 2 gives a unit price of 50, written with four decimals.
        Assert.Equal("50.0000", line.Descendants(Ram + "ChargeAmount").First().Value);
        Assert.Equal("HUR", line.Descendants(Ram + "BilledQuantity").Single().Attribute("unitCode")!.Value);
        // Amounts are written with a dot and two decimals, e.g. "100,00" becomes "100.00".
        Assert.Equal("100.00", First("TaxBasisTotalAmount"));
        Assert.Equal("19.00", First("TaxTotalAmount"));
        Assert.Equal("119.00", First("DuePayableAmount"));

        // The offline analysis reads the header and parties back; no findings means every checked
        // mandatory field, the XRechnung guideline id included, was written.
        var report = InvoiceXmlAnalyzer.AnalyzeFile(path);
        Assert.Equal(InvoiceXmlAnalyzer.InvoiceFormat.CiiCrossIndustryInvoice, report.Format);
        Assert.Equal("R-2024-001", report.InvoiceNumber);
        // The dotted date "15.03.2024" reads back as "2024-03-15".
        Assert.Equal("2024-03-15", report.IssueDate);
        Assert.Equal("Muster GmbH", report.SupplierName);
        Assert.Equal("Kunde AG", report.CustomerName);
        Assert.Equal(1, report.LineCount);
        Assert.Empty(report.Findings);
    }

    [Fact]
    public void ExportedCiiXml_BreaksTaxDownPerLineRate_AndNamesPartiesByRegisteredNameWhenShortNameBlank()
    {
        // SupplierName and CustomerName are left unset, so party names must come from the
        // registration names.
        var model = new InvoiceExportModel
        {
            ProfileName = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0", InvoiceTypeCode = "380", CurrencyCode = "EUR", TaxCategoryCode = "S",
            SupplierRegistrationName = "Muster GmbH", SupplierPostalCode = "10115", SupplierCity = "Berlin", SupplierCountry = "DE",
            SupplierPhone = "030 1", SupplierElectronicAddress = "r@muster.de",
            CustomerRegistrationName = "Kunde AG", CustomerPostalCode = "80331", CustomerCity = "München", CustomerCountry = "DE",
            CustomerElectronicAddress = "ap@kunde.de", BuyerReference = "991-1",
            InvoiceNumber = "R-2", InvoiceDate = "15.03.2024", NetAmount = "300,00", VatAmount = "45,00", TotalAmount = "345,00", DocumentTaxRate = "19",
            Lines =
            {
                new InvoiceLine { Description = "Beratung", LineTotal = "200,00", TaxRate = "19%", UnitCode = "C62" },
                new InvoiceLine { Description = "Fachbuch", LineTotal = "100,00", TaxRate = "7%", UnitCode = "C62" }
            }
        };
        var path = Path.Combine(_dir, "zwei-saetze.xml");

        InvoiceCiiExporter.ExportSimpleXml(model, path);

        var doc = XDocument.Load(path);
        Assert.Equal("Muster GmbH", doc.Descendants(Ram + "SellerTradeParty").Single().Element(Ram + "Name")?.Value);
        Assert.Equal("Kunde AG", doc.Descendants(Ram + "BuyerTradeParty").Single().Element(Ram + "Name")?.Value);
        var breakdowns = doc.Descendants(Ram + "ApplicableHeaderTradeSettlement").Single().Elements(Ram + "ApplicableTradeTax");
        // One breakdown per line rate, in line order: 200 × 19 % = 38.00 and 100 × 7 % = 7.00.
        // Together they match the 45,00 VAT amount.
        Assert.Equal(new[] { "19.00|200.00|38.00", "7.00|100.00|7.00" }, breakdowns.Select(t =>
            $"{t.Element(Ram + "RateApplicablePercent")!.Value}|{t.Element(Ram + "BasisAmount")!.Value}|{t.Element(Ram + "CalculatedAmount")!.Value}"));
    }

    [Fact]
    public void PrepareLinesForExport_KeepsNegativeDiscountRow_FoldsZeroNoteRowIntoNextItem()
    {
        // Row 1 has no amount, so it is folded into row 2's AdditionalInfo with a "Zusatzzeilen: "
        // prefix. Its description and info are joined by " | ". The negative row keeps its own
        // line.
        var lines = InvoiceLineExportPreparationService.PrepareLinesForExport(new[]
        {
            new InvoiceLine { RowIndex = 1, Description = "Hinweis", AdditionalInfo = "Lieferung frei Haus" },
            new InvoiceLine { RowIndex = 2, Description = "Beratung", LineTotal = "100,00" },
            new InvoiceLine { RowIndex = 3, Description = "Rabatt", AdditionalInfo = "Treuerabatt", UnitPrice = "-10,00", LineTotal = "-10,00" }
        });

        Assert.Equal(new[] { "Beratung|Zusatzzeilen: Hinweis | Lieferung frei Haus", "Rabatt|Treuerabatt" },
            lines.Select(x => $"{x.Description}|{x.AdditionalInfo}"));
    }

    [Fact]
    public void AnalyzeFile_MalformedXml_GivesFinding()
    {
        var path = Path.Combine(_dir, "kaputt.xml");
        // Mismatched tags and undeclared prefixes make this not well-formed. The analyzer must
        // report a finding instead of throwing.
        File.WriteAllText(path, "<rsm:CrossIndustryInvoice><ram:ID>R-1</rsm:CrossIndustryInvoice>");

        var report = InvoiceXmlAnalyzer.AnalyzeFile(path);

        Assert.False(report.IsWellFormed);
        Assert.StartsWith("XML ist nicht wohlgeformt", Assert.Single(report.Findings));
    }

    [Fact]
    public void ParseValidationReport_ReadsErrorAndWarning()
    {
        // Mustang prints text before and after the report, so the parser has to pick the
        // validation element out of stdout.
        var stdout = "Mustang validate\n" +
            "<validation filename=\"r.pdf\"><pdf><summary status=\"valid\"/></pdf>" +
            "<xml><messages>" +
            "<error type=\"4\" location=\"/rsm:CrossIndustryInvoice/ram:GrandTotalAmount\">[BR-CO-15]-Invoice total amount with VAT is wrong</error>" +
            "<warning>[BR-DE-21] Specification identifier should be XRechnung</warning>" +
            "</messages><summary status=\"invalid\"/></xml><summary status=\"invalid\"/></validation>\n" +
            "done";

        var report = MustangInvoker.ParseValidationReport(stdout)!;

        Assert.True(report.PdfValid);
        Assert.False(report.XmlValid);
        Assert.False(report.OverallValid);
        // Only the error counts as a failed rule; the warning does not.
        Assert.Equal(1, report.RulesFailed);
        Assert.Collection(report.Findings,
            f =>
            {
                // The rule id comes from the bracketed prefix of the message text.
                Assert.Equal((MustangSeverity.Error, "BR-CO-15"), (f.Severity, f.RuleId));
                Assert.Equal("/rsm:CrossIndustryInvoice/ram:GrandTotalAmount", f.Location);
            },
            f => Assert.Equal((MustangSeverity.Warning, "BR-DE-21", (string?)null), (f.Severity, f.RuleId, f.Location)));
    }

    [Fact]
    public void GetGermanLabel_KnownRuleId_UnknownRuleIdFallsBackToKeywordOrNull()
    {
        // A known rule id wins over a keyword in the description; the "IBAN" text is ignored here.
        Assert.Equal("Brutto-Gesamtbetrag stimmt nicht",
            MustangFindingTranslator.GetGermanLabel(new MustangFinding { RuleId = "BR-CO-15", Description = "IBAN wrong" }));
        // For an unknown id, a keyword in the description picks the label.
        Assert.Equal("IBAN ungültig oder fehlt",
            MustangFindingTranslator.GetGermanLabel(new MustangFinding { RuleId = "BR-XX-99", Description = "The IBAN is invalid" }));
        Assert.Null(MustangFindingTranslator.GetGermanLabel(new MustangFinding { RuleId = "BR-XX-99", Description = "Something else" }));
    }
}
