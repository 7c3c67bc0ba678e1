using System;
using System.Collections.Generic;
using System.Linq;

namespace tab2bill.Helpers;

/// <summary>
/// Vordefinierte Steuerbefreiungs-Optionen für die Rechnungsbearbeitung.
///
/// Jede Option enthält:
///   - <see cref="Preset.DisplayName"/>  : sprechender Anzeigename für die Combobox
///   - <see cref="Preset.Reason"/>       : der steuerliche Grund (Text des Befreiungsgrunds)
///   - <see cref="Preset.Code"/>         : der VATEX-Code des Befreiungsgrunds
///   - <see cref="Preset.TaxCategoryCode"/>: die empfohlene Steuerkategorie
///                                         (Standard E = VAT exempt)
///
/// Die Codes folgen der EN16931-Codeliste und sind im XRechnung-Praxisbetrieb
/// in Deutschland weit verbreitet.
/// </summary>
public static class TaxExemptionPresets
{
    /// <summary>
    /// Immutable after construction (init-only); the same instances are shared by All and None, so
    /// reference comparison against None is meaningful.
    /// </summary>
    public sealed class Preset
    {
        public string DisplayName { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string TaxCategoryCode { get; init; } = string.Empty;
    }

    /// <summary>
    /// Reservierter Eintrag für normale Steuerpflicht ohne Befreiungsgrund.
    /// Reason und Code sind leer (""), TaxCategoryCode ist "S".
    /// </summary>
    public static readonly Preset None = new()
    {
        DisplayName = "(kein Befreiungsgrund – normale Steuerpflicht)",
        Reason = "",
        Code = "",
        TaxCategoryCode = "S"
    };

    /// <summary>
    /// Order is the combobox order; None stays first. Codes are not unique: "VATEX-EU-O" appears
    /// twice, so a lookup by code returns the first listed entry.
    /// </summary>
    public static readonly List<Preset> All = new()
    {
        None,
        new() { DisplayName = "Kleinunternehmer gemäß §19 UStG", Reason = "Steuerfrei nach §19 UStG (Kleinunternehmerregelung)", Code = "VATEX-EU-O", TaxCategoryCode = "E" },
        new() { DisplayName = "Reverse Charge (Steuerschuldner ist Leistungsempfänger)", Reason = "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge)", Code = "VATEX-EU-AE", TaxCategoryCode = "AE" },
        new() { DisplayName = "Innergemeinschaftliche Lieferung (EU, steuerfrei)", Reason = "Steuerfreie innergemeinschaftliche Lieferung gemäß §4 Nr. 1b UStG", Code = "VATEX-EU-IC", TaxCategoryCode = "K" },
        new() { DisplayName = "Ausfuhrlieferung in Drittland (steuerfrei)", Reason = "Steuerfreie Ausfuhrlieferung gemäß §4 Nr. 1a UStG", Code = "VATEX-EU-G", TaxCategoryCode = "G" },
        new() { DisplayName = "Außerhalb Geltungsbereich der MwSt", Reason = "Außerhalb des Geltungsbereichs der Mehrwertsteuer", Code = "VATEX-EU-O", TaxCategoryCode = "O" },
        new() { DisplayName = "Heilberufe (steuerfrei nach §4 Nr. 14 UStG)", Reason = "Steuerfrei nach §4 Nr. 14 UStG (Heilberufe)", Code = "VATEX-EU-132", TaxCategoryCode = "E" },
        new() { DisplayName = "Vermietung/Verpachtung (steuerfrei nach §4 Nr. 12 UStG)", Reason = "Steuerfrei nach §4 Nr. 12 UStG (Vermietung/Verpachtung)", Code = "VATEX-EU-135-1", TaxCategoryCode = "E" },
        new() { DisplayName = "Sonstige Steuerbefreiung (Text frei eintragen)", Reason = "", Code = "VATEX-EU-79-C", TaxCategoryCode = "E" },
    };

    /// <summary>
    /// Null, empty or whitespace input, and any unmatched text, yield None rather than null, so
    /// callers fall back to normal taxation.
    /// </summary>
    public static Preset? FindByReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return None;
        var trimmed = reason.Trim();
        // The free-text entry has an empty Reason, so it can never be matched here; a custom
        // reason text resolves to None.
        return All.FirstOrDefault(p => string.Equals(p.Reason, trimmed, StringComparison.OrdinalIgnoreCase)) ?? None;
    }

    /// <summary>
    /// Unlike FindByReason, this returns null for blank or unknown codes, letting callers tell "no
    /// code" apart from the None preset.
    /// </summary>
    public static Preset? FindByCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var trimmed = code.Trim();
        // First match wins: "VATEX-EU-O" returns the small-business entry with category "E", not
        // the out-of-scope entry with "O".
        return All.FirstOrDefault(p => string.Equals(p.Code, trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
