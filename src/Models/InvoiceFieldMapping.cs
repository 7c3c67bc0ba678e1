/*
 * Links one invoice field to a source candidate and an extraction mode, with the chosen PDF text
 * and an optional fixed value.
 */
using System.Text.Json.Serialization;
using System.Windows;

namespace tab2bill.Models;

public sealed class InvoiceFieldMapping
{
    public InvoiceFieldKey FieldKey { get; set; }
    public string CandidateId { get; set; } = string.Empty;
    public ExtractionMode ExtractionMode { get; set; }

    /// <summary>
    /// The preview rectangle is left out of JSON, so it is null after a save and reload.
    /// </summary>
    [JsonIgnore]
    public Rect? PreviewRect { get; set; }

    public string SelectedPdfText { get; set; } = string.Empty;
    public string? FixedValue { get; set; }
}
