/*
 * Describes one display row for an invoice field in a WPF list. It holds the value at several
 * stages, requirement and status flags with labels, and the brushes and visibilities a row
 * template binds to. The setters are plain and nothing raises change notifications, so a bound row
 * does not refresh when a property is changed afterwards.
 */
using System.Windows;
using System.Windows.Media;

namespace tab2bill.Models;

public sealed class MappingFieldListItem
{
    public InvoiceFieldKey FieldKey { get; set; }

    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Value, FullValue and PreviewValue are independent strings, and nothing here keeps them in
    /// step.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string FullValue { get; set; } = string.Empty;
    public string PreviewValue { get; set; } = string.Empty;

    public bool IsDetected { get; set; }
    public bool IsOptional { get; set; }
    public bool IsConditional { get; set; }
    public bool IsSatisfiedByAlternative { get; set; }

    public string RequirementLabel { get; set; } = string.Empty;
    public string StatusLabel { get; set; } = string.Empty;

    public string CandidateId { get; set; } = string.Empty;
    public string SourceValue { get; set; } = string.Empty;
    public string ExtractedValue { get; set; } = string.Empty;
    public string XmlValue { get; set; } = string.Empty;
    public string AdjustmentLabel { get; set; } = string.Empty;

    /// <summary>
    /// A new row has a white background and transparent borders and status, so it looks plain until
    /// styled.
    /// </summary>
    public Brush RowBackground { get; set; } = Brushes.White;
    public Brush RowBorderBrush { get; set; } = Brushes.Transparent;
    public Brush StatusBrush { get; set; } = Brushes.Transparent;
    public Brush StatusBorderBrush { get; set; } = Brushes.Transparent;
    /// <summary>
    /// Both controls start Collapsed, so they take no layout space until shown.
    /// </summary>
    public Visibility PrepaidReferenceButtonVisibility { get; set; } = Visibility.Collapsed;
    public Visibility CountryPickerVisibility { get; set; } = Visibility.Collapsed;
}
