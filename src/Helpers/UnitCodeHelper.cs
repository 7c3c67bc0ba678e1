/*
 * Maps free-text unit entries to a code from a fixed set of UN/ECE unit codes. Options pairs each
 * offered code with its label, and Aliases maps common German and English spellings to one of
 * those codes. Resolve checks the trimmed input against the option codes first, then against the
 * aliases, and returns null when neither matches. Both tables are static and built once at type
 * initialization; Resolve only reads them.
 */
using System;
using System.Collections.Generic;

namespace tab2bill.Helpers;

/// <summary>
/// Unit-Code-Optionen für den Einheiten-Combobox-Dropdown im Manual-Editor.
///
/// Vermeidet, dass die UI die vollständige UN/ECE-Codeliste (anerkannte Maßeinheiten)
/// anbietet. Die Combobox bietet die häufigsten Einheiten an; gängige Schreibweisen
/// (deutsch und englisch) werden über Aliase auf den Code abgebildet.
///
/// Das Mapping code → Anzeigename ist bewusst pflegbar; die Codeliste ist UN/ECE
/// Recommendation 20. Unbekannte Eingaben liefern null.
/// </summary>
public static class UnitCodeHelper
{
    /// <summary>
    /// Each label repeats its code in parentheses, so the code stays visible next to the readable
    /// name.
    /// </summary>
    public sealed class UnitCodeOption
    {
        public string Code { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Resolve scans this list in order. No code appears twice, so the first match is the only
    /// match. Every alias target below is one of these codes, so Resolve only ever returns a listed
    /// code.
    /// </summary>
    public static readonly List<UnitCodeOption> Options = new()
    {
        new() { Code = "H87", DisplayName = "Stück (H87)" },
        new() { Code = "HUR", DisplayName = "Stunden (HUR)" },
        new() { Code = "MIN", DisplayName = "Minuten (MIN)" },
        new() { Code = "DAY", DisplayName = "Tage (DAY)" },
        new() { Code = "WEE", DisplayName = "Wochen (WEE)" },
        new() { Code = "MON", DisplayName = "Monate (MON)" },
        new() { Code = "ANN", DisplayName = "Jahre (ANN)" },
        new() { Code = "KGM", DisplayName = "Kilogramm (KGM)" },
        new() { Code = "GRM", DisplayName = "Gramm (GRM)" },
        new() { Code = "TNE", DisplayName = "Tonnen (TNE)" },
        new() { Code = "LTR", DisplayName = "Liter (LTR)" },
        new() { Code = "MLT", DisplayName = "Milliliter (MLT)" },
        new() { Code = "MTR", DisplayName = "Meter (MTR)" },
        new() { Code = "CMT", DisplayName = "Zentimeter (CMT)" },
        new() { Code = "MMT", DisplayName = "Millimeter (MMT)" },
        new() { Code = "MTK", DisplayName = "Quadratmeter (MTK)" },
        new() { Code = "MTQ", DisplayName = "Kubikmeter (MTQ)" },
        new() { Code = "KMT", DisplayName = "Kilometer (KMT)" },
        new() { Code = "KWH", DisplayName = "Kilowattstunden (KWH)" },
        new() { Code = "PCE", DisplayName = "Stueck/Piece (PCE)" },
        new() { Code = "SET", DisplayName = "Set (SET)" },
        new() { Code = "PR",  DisplayName = "Paar (PR)" },
        new() { Code = "C62", DisplayName = "Pauschal/dimensionslos (C62)" },
    };

    /// <summary>
    /// Keys are compared ordinally and ignoring case, so "KG" and "Kg" both reach KGM. A key
    /// repeated here would make the collection initializer throw when the type initializes. Keys
    /// such as "min" or "kwh" equal a code and are already caught by the Options scan with the same
    /// result.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        { "stk",   "H87" },
        { "stk.",  "H87" },
        { "stück", "H87" },
        { "stueck", "H87" },
        { "pcs",   "H87" },
        { "pieces", "H87" },
        { "piece", "H87" },
        { "x",     "H87" },
        { "std",   "HUR" },
        { "std.",  "HUR" },
        { "stunde", "HUR" },
        { "stunden", "HUR" },
        { "h",     "HUR" },
        { "hr",    "HUR" },
        { "hour",  "HUR" },
        { "hours", "HUR" },
        { "min",   "MIN" },
        { "minute", "MIN" },
        { "minuten", "MIN" },
        { "tag",   "DAY" },
        { "tage",  "DAY" },
        { "d",     "DAY" },
        { "day",   "DAY" },
        { "days",  "DAY" },
        { "woche", "WEE" },
        { "wochen", "WEE" },
        { "monat", "MON" },
        { "monate", "MON" },
        { "month", "MON" },
        { "months", "MON" },
        { "jahr",  "ANN" },
        { "jahre", "ANN" },
        { "year",  "ANN" },
        { "kg",    "KGM" },
        { "kilogramm", "KGM" },
        { "g",     "GRM" },
        { "gramm", "GRM" },
        { "t",     "TNE" },
        { "tonne", "TNE" },
        { "tonnen", "TNE" },
        { "l",     "LTR" },
        { "ltr",   "LTR" },
        { "liter", "LTR" },
        { "ml",    "MLT" },
        { "milliliter", "MLT" },
        { "m",     "MTR" },
        { "meter", "MTR" },
        { "cm",    "CMT" },
        { "mm",    "MMT" },
        { "km",    "KMT" },
        { "m²",    "MTK" },
        { "qm",    "MTK" },
        { "quadratmeter", "MTK" },
        { "m³",    "MTQ" },
        { "cbm",   "MTQ" },
        { "kubikmeter", "MTQ" },
        { "kwh",   "KWH" },
        { "set",   "SET" },
        { "paar",  "PR" },
        { "pauschal", "C62" },
        { "pausch.", "C62" },
        { "psch",  "C62" },
        { "psch.", "C62" },
    };

    public static string? Resolve(string? input)
    {
        // Null, empty or whitespace-only input returns null without consulting either table.
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Trimming lets input like " Std. " match the alias "std.".
        var trimmed = input.Trim();
        foreach (var opt in Options)
        {
            // Example: "hur" matches "HUR", and the method returns the stored uppercase "HUR"
            // rather than the input's spelling.
            if (string.Equals(opt.Code, trimmed, StringComparison.OrdinalIgnoreCase))
                return opt.Code;
        }
        // Reached only when no code matched. Example: "Stunden" is not a code, but the alias maps
        // it to "HUR".
        if (Aliases.TryGetValue(trimmed, out var mapped))
            return mapped;
        // Unknown input such as "Dutzend" yields null, and the caller decides how to handle it.
        return null;
    }
}
