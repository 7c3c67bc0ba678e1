/*
 * Checks that InvoiceValidator.ValidateForExport reports exactly the conditions on which
 * InvoiceCiiExporter.ExportSimpleXml throws. A complete invoice must give no messages and export
 * without an exception. Each broken invoice must give exactly one message and make the exporter
 * throw InvalidOperationException. The sum checks vary one total and one line amount to test the
 * cent tolerance. Every test builds a fresh model from CompleteInvoice, so one test's changes
 * never reach another.
 */
using tab2bill.Exports;
using tab2bill.Models;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

public class InvoiceValidatorTests
{
    private static InvoiceExportModel CompleteInvoice() => new()
    {
        ProfileName = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0",
        InvoiceNumber = "RE-2024-017",
        InvoiceTypeCode = "380",
        InvoiceDate = "2024-03-05",
        CurrencyCode = "EUR",
        BuyerReference = "04011000-12345-06",
        SupplierRegistrationName = "Muster GmbH",
        SupplierPhone = "030 123456",
        SupplierPostalCode = "10115",
        SupplierCity = "Berlin",
        SupplierCountry = "DE",
        SupplierElectronicAddress = "rechnung@muster.de",
        CustomerRegistrationName = "Kunde AG",
        CustomerPostalCode = "20095",
        CustomerCity = "Hamburg",
        CustomerCountry = "DE",
        CustomerElectronicAddress = "eingang@kunde.de",
        TaxCategoryCode = "S",
        DocumentTaxRate = "19",
        NetAmount = "850,00",
        VatAmount = "161,50",
        TotalAmount = "1011,50",
        Lines =
        {
            new InvoiceLine { Description = "Beratung", LineTotal = "800,00", UnitCode = "HUR" },
            new InvoiceLine { Description = "Reisekosten", LineTotal = "50,00", UnitCode = "C62" }
        }
    };

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call names a new file.
    /// </summary>
    private static string TempXmlPath() => Path.Combine(Path.GetTempPath(), $"tab2bill-test-{Guid.NewGuid():N}.xml");

    [Fact]
    public void ValidateForExport_CompleteInvoice_NoMessagesAndExporterAcceptsIt()
    {
        var invoice = CompleteInvoice();
        var path = TempXmlPath();

        Assert.Empty(InvoiceValidator.ValidateForExport(invoice));
        // The test passes here as long as no exception is thrown; the written file is not
        // inspected.
        InvoiceCiiExporter.ExportSimpleXml(invoice, path);
        File.Delete(path);
    }

    /// <summary>
    /// Each case breaks exactly one field, paired with a word the single message must contain.
    /// "31.02.2024" is both an impossible date and not in the yyyy-MM-dd form of the complete
    /// invoice. Switching only the category to E must produce a "fehlt" message. A whitespace unit
    /// code counts as missing.
    /// </summary>
    public static TheoryData<Action<InvoiceExportModel>, string> BlockingCases => new()
    {
        { x => x.BuyerReference = null, "fehlt" },
        { x => x.InvoiceDate = "31.02.2024", "ungültig" },
        { x => x.DocumentTaxRate = "neunzehn", "ungültig" },
        { x => x.TaxCategoryCode = "E", "fehlt" },
        { x => x.Lines[1].UnitCode = " ", "fehlt" }
    };

    [Theory]
    [MemberData(nameof(BlockingCases))]
    public void ValidateForExport_ReportsEachConditionTheExporterThrowsOn(Action<InvoiceExportModel> breakInvoice, string word)
    {
        var invoice = CompleteInvoice();
        breakInvoice(invoice);

        // Assert.Single fails unless there is exactly one message, and it returns that message for
        // the word check.
        Assert.Contains(word, Assert.Single(InvoiceValidator.ValidateForExport(invoice)));
        Assert.Throws<InvalidOperationException>(() => InvoiceCiiExporter.ExportSimpleXml(invoice, TempXmlPath()));
    }

    [Theory]
    [InlineData("1000,00", "50,00", 1)]  // net + VAT != total
    [InlineData("1011,50", "60,00", 1)]  // line totals != net
    [InlineData("1011,51", "50,00", 0)]  // one cent is tolerated
    public void ValidateForExport_SumChecks(string total, string secondLineTotal, int expectedMessages)
    {
        var invoice = CompleteInvoice();
        invoice.TotalAmount = total;
        invoice.Lines[1].LineTotal = secondLineTotal;

        var messages = InvoiceValidator.ValidateForExport(invoice);

        Assert.Equal(expectedMessages, messages.Count);
        // When no messages are expected, Assert.All passes on the empty list.
        Assert.All(messages, x => Assert.StartsWith("Summenprüfung", x));
    }
}
