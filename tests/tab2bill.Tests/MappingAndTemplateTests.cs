using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// The main window's mapping jobs, through the services its paths call: a field mapped to a
/// candidate, and a template saved ("Vorlage speichern") and applied on selection to a newly read
/// document.
/// </summary>
[Collection("AppData")]
public class MappingAndTemplateTests : IDisposable
{
    private readonly TempAppData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void MappingToCandidateFillsField()
    {
        var candidates = DocumentCandidateBuilder.BuildCandidates(Document("RE-1001", "Beratung", "1.000,00"));
        var session = new InvoiceMappingSession();
        session.SetMapping(new InvoiceFieldMapping
        {
            FieldKey = InvoiceFieldKey.TotalAmount,
            CandidateId = "paragraph:1",
            ExtractionMode = ExtractionMode.LastAmount
        });

        var invoice = InvoiceMappingEngine.ApplyMappings(new InvoiceModel(), candidates, session);

        Assert.Equal("1190,00", invoice.TotalAmount);
        Assert.True(invoice.IsTotalAmountDetected);
    }

    // A quantity or another amount just before an amount stays a number of its own.
    [Theory]
    [InlineData(ExtractionMode.FirstAmount, "45,50")]
    [InlineData(ExtractionMode.LastAmount, "136,50")]
    public void AmountMappingKeepsNeighbouringNumbersApart(ExtractionMode mode, string expected)
    {
        var document = Document("RE-1001", "Beratung", "1.000,00");
        document.Blocks[1].Text = "3 45,50 136,50";
        var session = new InvoiceMappingSession();
        session.SetMapping(new InvoiceFieldMapping { FieldKey = InvoiceFieldKey.NetAmount, CandidateId = "paragraph:1", ExtractionMode = mode });

        var invoice = InvoiceMappingEngine.ApplyMappings(new InvoiceModel(), DocumentCandidateBuilder.BuildCandidates(document), session);

        Assert.Equal(expected, invoice.NetAmount);
    }

    [Fact]
    public void SavedTemplateAppliesToNewlyReadDocument()
    {
        // Stored as BtnSaveTemplate_Click stores the session's field mappings and the invoice's
        // table mappings.
        new TemplateDefinitionService().SaveTemplate(new TemplateDefinitionModel
        {
            Name = "Muster",
            FieldMappings =
            {
                new InvoiceFieldMapping { FieldKey = InvoiceFieldKey.InvoiceNumber, CandidateId = "paragraph:0" }
            },
            TableMappings =
            {
                new InvoiceTableMapping
                {
                    TableIndex = 0,
                    DefaultTaxRate = "19 %",
                    Columns =
                    {
                        new InvoiceTableColumnMapping { ColumnIndex = 0, Role = TableColumnRole.Description },
                        new InvoiceTableColumnMapping { ColumnIndex = 1, Role = TableColumnRole.LineTotal }
                    }
                }
            }
        });

        // Applied as ApplyTemplateToCurrentInvoice does after CmbTemplates_SelectionChanged.
        var template = new TemplateDefinitionService().Load().Templates.Single();
        var next = Document("RE-1002", "Wartung", "250,00");
        var invoice = InvoiceMappingEngine.ApplyMappings(
            new InvoiceModel(),
            DocumentCandidateBuilder.BuildCandidates(next),
            new InvoiceMappingSession { FieldMappings = template.FieldMappings });
        var line = Assert.Single(InvoiceLineCompositionService.BuildLines(next.Tables, template.TableMappings, null));

        Assert.Equal("RE-1002", invoice.InvoiceNumber);
        Assert.Equal(("Wartung", "250,00", "19%"), (line.Description, line.LineTotal, line.TaxRate));
    }

    /// <summary>
    /// A read document as WordReader gives it: the invoice number, an amounts paragraph and a
    /// position table with a header row.
    /// </summary>
    private static WordReadResult Document(string number, string item, string amount)
    {
        var table = new WordTableData
        {
            TableIndex = 0,
            HeaderRowIndex = 0,
            Rows = { Row(0, "Leistung", "Betrag"), Row(1, item, amount) }
        };

        return new WordReadResult
        {
            Blocks =
            {
                new WordDocumentBlock { BlockIndex = 0, BlockType = WordDocumentBlockType.Paragraph, Text = number },
                new WordDocumentBlock { BlockIndex = 1, BlockType = WordDocumentBlockType.Paragraph, Text = "Netto 1.000,00 EUR, Gesamtbetrag 1.190,00 EUR" },
                new WordDocumentBlock { BlockIndex = 2, BlockType = WordDocumentBlockType.Table, Table = table }
            },
            Tables = { table }
        };
    }

    private static WordTableRow Row(int rowIndex, params string[] cells) => new()
    {
        RowIndex = rowIndex,
        Cells = cells.Select((text, i) => new WordTableCell { RowIndex = rowIndex, ColumnIndex = i, Text = text }).ToList()
    };
}
