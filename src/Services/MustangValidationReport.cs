using System.Collections.Generic;

namespace tab2bill.Services;

/// <summary>
/// One finding from the Mustang ZUGFeRD validation — a single
/// rule violation in the embedded XML or PDF/A-3 structure.
/// </summary>
public sealed class MustangFinding
{
    /// <summary>
    /// Severity is stored as reported; the translator never reads it, so every severity gets the
    /// same German label.
    /// </summary>
    public MustangSeverity Severity  { get; set; }

    /// <summary>Business rule ID such as "BR-CO-15" or "BR-DE-1", if any.</summary>
    public string? RuleId            { get; set; }

    /// <summary>
    /// May be null or empty; the keyword fallback then has nothing to match and no German label is
    /// produced.
    /// </summary>
    public string? Description       { get; set; }

    /// <summary>XPath / rule check expression that triggered, if reported.</summary>
    public string? Location          { get; set; }
}

/// <summary>
/// Aggregate validation report: validity flags, profile, version,
/// rule counts and the list of findings.
/// </summary>
public sealed class MustangValidationReport
{
    public bool                 PdfValid     { get; set; }
    public bool                 XmlValid     { get; set; }
    /// <summary>
    /// Kept as its own flag, not computed from PdfValid and XmlValid, so all three are set
    /// independently.
    /// </summary>
    public bool                 OverallValid { get; set; }
    public string?              Profile      { get; set; }
    public string?              Version      { get; set; }
    /// <summary>
    /// Get-only and created empty, so the list is never null; findings are added to it, not
    /// replaced.
    /// </summary>
    public List<MustangFinding> Findings     { get; } = new();
    public int                  RulesFired   { get; set; }
    public int                  RulesFailed  { get; set; }
}
