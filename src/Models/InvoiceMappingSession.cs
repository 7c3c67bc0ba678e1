/*
 * Keeps the field mappings being edited, at most one per field key as long as entries go through
 * SetMapping.
 */
namespace tab2bill.Models;

public sealed class InvoiceMappingSession
{
    public List<InvoiceFieldMapping> FieldMappings { get; set; } = new();

    public InvoiceFieldMapping? GetMapping(InvoiceFieldKey fieldKey)
    {
        return FieldMappings.Find(x => x.FieldKey == fieldKey);
    }

    /// <summary>
    /// Works as an upsert. A new key is appended by reference. For a known key, the values are
    /// copied onto the stored object, which stays in the list. If the list was filled directly with
    /// duplicate keys, Find updates only the first one.
    /// </summary>
    public void SetMapping(InvoiceFieldMapping mapping)
    {
        var existing = GetMapping(mapping.FieldKey);

        if (existing == null)
        {
            FieldMappings.Add(mapping);
            return;
        }

        existing.CandidateId = mapping.CandidateId;
        existing.ExtractionMode = mapping.ExtractionMode;
        existing.PreviewRect = mapping.PreviewRect;
        existing.SelectedPdfText = mapping.SelectedPdfText;
        existing.FixedValue = mapping.FixedValue;
    }
}
