using tab2bill.Models;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// Each test writes a real .docx through TestDocx and deletes it once WordReader has read it; the
/// later steps work on the read result alone.
/// </summary>
public class InvoiceParserTests
{
    [Fact]
    public void WordReader_ReadsBlocksAndMergesSplitTables_CandidatesCoverParagraphsRowsAndCells()
    {
        // Both tables share this header, which lets the reader merge them into one table and drop
        // the repeated header row.
        string[] header = { "Beschreibung", "Menge", "Gesamt" };
        var path = TestDocx.Create(
            new[] { "Rechnung", "Positionen" },
            new[] { header, new[] { "Beratung", "2", "100,00" } },
            new[] { header, new[] { "Reisekosten", "1", "50,00" } });

        var result = WordReader.Read(path);
        var candidates = DocumentCandidateBuilder.BuildCandidates(result);
        File.Delete(path);

        Assert.Equal(
            new[] { WordDocumentBlockType.Paragraph, WordDocumentBlockType.Paragraph, WordDocumentBlockType.Table, WordDocumentBlockType.Table },
            result.Blocks.Select(x => x.BlockType));
        // The blocks still list two tables, but Tables holds a single merged one that records both
        // source indexes.
        var merged = Assert.Single(result.Tables);
        Assert.Equal(new[] { 0, 1 }, merged.SourceTableIndexes);
        // Only one "Beschreibung" row survives the merge; the second table's header is gone.
        Assert.Equal(new[] { "Beschreibung", "Beratung", "Reisekosten" }, merged.Rows.Select(r => r.Cells[0].Text));
        Assert.Contains("Beratung | 2 | 100,00", result.RawText);

        Assert.Equal("Positionen", candidates.Single(x => x.Id == "paragraph:1").RawValue);
        // Candidate ids count the source table and its own rows: Reisekosten is row 1 of table 1
        // here, though it is row 2 of the merged table.
        Assert.Equal("Reisekosten | 1 | 50,00", candidates.Single(x => x.Id == "table:1:row:1").RawValue);
        Assert.Equal("50,00", candidates.Single(x => x.Id == "table:1:row:1:cell:2").RawValue);
    }

    [Fact]
    public void Parse_DetectsHeaderFieldsTaxRateAndTableMappings_LinesBuildFromThem()
    {
        // The totals table has two columns against four in the positions table, so the two stay
        // separate tables (mappings 0 and 1).
        var path = TestDocx.Create(
            new[]
            {
                "Muster GmbH", "Hauptstraße 1", "10115 Berlin",
                "Kunde AG", "Nebenweg 5", "20095 Hamburg",
                "Rechnungsnummer: RE-2024-017",
                "Leistungsdatum entspricht Rechnungsdatum",
                "Rechnungsdatum: 05.03.2024",
                "Leistungszeitraum: 01.02.2024 - 29.02.2024",
                "Betreff: Beratung Februar",
                "Zahlbar bis 19.03.2024 ohne Abzug."
            },
            new[]
            {
                new[] { "Beschreibung", "Menge", "Einzelpreis", "Gesamt" },
                new[] { "Beratung", "10", "80,00", "800,00" },
                new[] { "Reisekosten", "1", "50,00", "50,00" }
            },
            new[]
            {
                new[] { "Gesamt netto", "850,00" },
                new[] { "zzgl. 19 % USt", "161,50" },
                new[] { "Gesamtbetrag", "1.011,50" },
                new[] { "abzüglich Anzahlung", "200,00" }
            });

        var readResult = WordReader.Read(path);
        File.Delete(path);
        var invoice = InvoiceParser.Parse(readResult);

        // Dates come out as yyyy-MM-dd and "1.011,50" loses its thousands separator. The
        // performance date equals the invoice date because of the "entspricht" sentence, and the
        // description comes from the "Betreff:" line.
        Assert.Equal(
            new[]
            {
                "Muster GmbH", "Kunde AG", "RE-2024-017", "2024-03-05", "2024-03-05", "2024-02-01", "2024-02-29",
                "Zahlbar bis 19.03.2024 ohne Abzug.", "850,00", "161,50", "1011,50", "200,00", "Beratung Februar"
            },
            new[]
            {
                invoice.SupplierName, invoice.CustomerName, invoice.InvoiceNumber, invoice.InvoiceDate, invoice.PerformanceDate,
                invoice.PerformancePeriodStart, invoice.PerformancePeriodEnd, invoice.DueText, invoice.NetAmount,
                invoice.VatAmount, invoice.TotalAmount, invoice.PrepaidAmount, invoice.Description
            });
        Assert.All(
            new[]
            {
                invoice.IsSupplierNameDetected, invoice.IsCustomerNameDetected, invoice.IsInvoiceNumberDetected,
                invoice.IsInvoiceDateDetected, invoice.IsPerformanceDateDetected, invoice.IsPerformancePeriodStartDetected,
                invoice.IsPerformancePeriodEndDetected, invoice.IsDueTextDetected, invoice.IsNetAmountDetected,
                invoice.IsVatAmountDetected, invoice.IsTotalAmountDetected, invoice.IsPrepaidAmountDetected,
                invoice.IsDescriptionDetected
            },
            Assert.True);
        // The "19 %" in the totals row is read as the document rate, with the space dropped.
        Assert.Equal("19%", invoice.DocumentTaxRate);
        Assert.Equal(new[] { 0, 1 }, invoice.TableMappings.Select(x => x.TableIndex));

        // Only the two position rows become lines; each takes the document tax rate.
        var lines = InvoiceLineCompositionService.BuildLines(readResult.Tables, invoice.TableMappings, invoice.DocumentTaxRate);
        Assert.Equal(new[] { "Beratung|800,00|19%", "Reisekosten|50,00|19%" },
            lines.Select(x => $"{x.Description}|{x.LineTotal}|{x.TaxRate}"));
    }

    [Fact]
    public void SuggestedMappings_ReadPriceHeadersAsUnitPrice_KeepPreciseUnitPricesAndItemsWithKeywordInsideAWord()
    {
        var path = TestDocx.Create(
            new[] { "Rechnung" },
            new[]
            {
                new[] { "Beschreibung", "Menge", "Stückpreis", "Gesamt" },
                new[] { "Schrauben", "3", "0,335", "" },
                new[] { "Industriereinigung", "2", "", "90,00" }
            },
            new[]
            {
                new[] { "Leistung", "Stunden", "Stundenpreis" },
                new[] { "Montage", "2", "45,00" }
            });

        var readResult = WordReader.Read(path);
        File.Delete(path);
        var invoice = InvoiceParser.Parse(readResult);
        var lines = InvoiceLineCompositionService.BuildLines(readResult.Tables, invoice.TableMappings, "19 %");

        // Both "Stückpreis" and "Stundenpreis" map column 2 to the unit price.
        Assert.Equal(new[] { TableColumnRole.UnitPrice, TableColumnRole.UnitPrice },
            invoice.TableMappings.Select(m => m.Columns.Single(c => c.ColumnIndex == 2).Role));
        // Worked numbers: 3 × 0,335 = 1,005, rounded up to 1,01, while the unit price keeps its
        // three decimals. Industriereinigung has no unit price and keeps its given 90,00. Montage
        // gives 2 × 45,00 = 90,00.
        Assert.Equal(new[] { "Schrauben|0,335|1,01", "Industriereinigung||90,00", "Montage|45,00|90,00" },
            lines.Select(x => $"{x.Description}|{x.UnitPrice}|{x.LineTotal}"));
    }
}
