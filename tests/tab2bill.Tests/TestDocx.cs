using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace tab2bill.Tests;

/// <summary>
/// Writes a minimal .docx to a new file in the temp folder: the paragraphs first, then one table
/// per rows array.
/// </summary>
public static class TestDocx
{
    public static string Create(IEnumerable<string> paragraphs, params string[][][] tables)
    {
        var path = Path.Combine(Path.GetTempPath(), $"tab2bill-test-{Guid.NewGuid():N}.docx");
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);

        var body = new Body(paragraphs.Select(Paragraph));
        foreach (var rows in tables)
            body.Append(new Table(rows.Select(row => new TableRow(row.Select(cell => new TableCell(Paragraph(cell)))))));

        document.AddMainDocumentPart().Document = new Document(body);
        return path;
    }

    private static Paragraph Paragraph(string text) => new(new Run(new Text(text)));
}
