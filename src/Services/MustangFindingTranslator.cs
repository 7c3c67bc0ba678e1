/*
 * Turns a validation finding into a short German label in two steps. GetGermanLabel first looks
 * the finding's rule ID up in a fixed table; only if that misses does it pass the description to
 * GuessFromDescription, which matches a few English keywords. Both steps return null when they
 * have no answer, so callers must handle null. The class keeps no state except the table, which is
 * built once and only read after that.
 */
using System.Collections.Generic;

namespace tab2bill.Services;

/// <summary>
/// Maps ZUGFeRD / EN16931 / KoSIT rule IDs to German, human-readable
/// descriptions so end users see something they can act on without
/// having to look up rule numbers. Unknown rule IDs fall through
/// to a keyword guess on the validator's description.
/// </summary>
public static class MustangFindingTranslator
{
    /// <summary>
    /// The table uses the default string comparer, so lookups are ordinal and case-sensitive:
    /// "BR-CO-15" hits, but "br-co-15" or a key with extra spaces misses and drops to the keyword
    /// guess. Several IDs map to the same text, for example BR-CO-3 and BR-DE-24, and BR-16 and
    /// BR-DE-25. Adding entries with the indexer initializer means a repeated key silently replaces
    /// the earlier value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> RuleIdLabels = new()
    {
        // ─── EN16931 core arithmetic ──────────────────────────────────
        ["BR-CO-3"]  = "Lieferdatum oder Leistungszeitraum fehlt",
        ["BR-CO-4"]  = "Steuerangaben auf Position unvollständig",
        ["BR-CO-9"]  = "Steuer-Schema-Kennung (VA / FC) fehlt",
        ["BR-CO-10"] = "Summe der Positions-Nettobeträge stimmt nicht",
        ["BR-CO-11"] = "Summe der Nachlässe stimmt nicht",
        ["BR-CO-12"] = "Summe der Zuschläge stimmt nicht",
        ["BR-CO-13"] = "Netto-Gesamtbetrag stimmt nicht",
        ["BR-CO-14"] = "Gesamt-MwSt-Betrag stimmt nicht",
        ["BR-CO-15"] = "Brutto-Gesamtbetrag stimmt nicht",
        ["BR-CO-16"] = "Zahlbetrag stimmt nicht",
        ["BR-CO-17"] = "MwSt-Betrag pro Aufschlüsselung stimmt nicht",
        ["BR-CO-18"] = "Mindestens eine MwSt-Aufschlüsselung erforderlich",
        ["BR-CO-19"] = "Rechnungs-Periode unvollständig",
        ["BR-CO-20"] = "Lieferzeitraum unvollständig",
        ["BR-CO-21"] = "Skontotext (BT-20) erforderlich",
        ["BR-CO-25"] = "Zahlungstermin oder Zahlungsbedingung fehlt",
        ["BR-CO-26"] = "Verkäufer-ID, USt-IdNr. oder Steuernummer erforderlich",

        // ─── EN16931 documentation rules ──────────────────────────────
        ["BR-01"] = "Specification-Identifier (BT-24) fehlt",
        ["BR-02"] = "Rechnungsnummer (BT-1) fehlt",
        ["BR-03"] = "Rechnungsdatum (BT-2) fehlt",
        ["BR-04"] = "Rechnungstyp (BT-3) fehlt",
        ["BR-05"] = "Währung (BT-5) fehlt",
        ["BR-06"] = "Verkäufer-Name (BT-27) fehlt",
        ["BR-07"] = "Käufer-Name (BT-44) fehlt",
        ["BR-08"] = "Verkäufer-Postanschrift fehlt",
        ["BR-09"] = "Verkäufer-Ländercode fehlt",
        ["BR-10"] = "Käufer-Postanschrift fehlt",
        ["BR-11"] = "Käufer-Ländercode fehlt",
        ["BR-12"] = "Summe der Positions-Nettobeträge (BT-106) fehlt",
        ["BR-13"] = "Netto-Gesamtbetrag (BT-109) fehlt",
        ["BR-14"] = "Brutto-Gesamtbetrag (BT-112) fehlt",
        ["BR-15"] = "Zahlbetrag (BT-115) fehlt",
        ["BR-16"] = "Mindestens eine Rechnungsposition erforderlich",

        // ─── Standard rated (S) ───────────────────────────────────────
        ["BR-S-01"] = "MwSt-Aufschlüsselung Regelbesteuerung fehlt",
        ["BR-S-02"] = "Position mit Steuercode S, aber Aufschlüsselung fehlt",
        ["BR-S-05"] = "MwSt-Satz fehlt auf Position (Code S)",
        ["BR-S-06"] = "MwSt-Satz fehlt auf Dokumentebene (Code S)",
        ["BR-S-07"] = "MwSt-Satz fehlt auf Position (Code S)",
        ["BR-S-08"] = "MwSt-Bemessungsgrundlage stimmt nicht",
        ["BR-S-09"] = "MwSt-Betrag stimmt nicht",
        ["BR-S-10"] = "Befreiungsgrund bei Regelbesteuerung nicht erlaubt",

        // ─── Zero rated (Z) ───────────────────────────────────────────
        ["BR-Z-01"] = "MwSt-Aufschlüsselung Nullsatz fehlt",
        ["BR-Z-08"] = "Bemessungsgrundlage Nullsatz stimmt nicht",
        ["BR-Z-09"] = "Steuerbetrag bei Nullsatz muss 0 sein",
        ["BR-Z-10"] = "Steuersatz bei Nullsatz muss 0 sein",

        // ─── Exempt (E) ───────────────────────────────────────────────
        ["BR-E-01"] = "MwSt-Aufschlüsselung steuerfreie Lieferung fehlt",
        ["BR-E-08"] = "Bemessungsgrundlage steuerfrei stimmt nicht",
        ["BR-E-09"] = "Steuerbetrag bei steuerfrei muss 0 sein",
        ["BR-E-10"] = "Steuersatz bei steuerfrei darf nicht angegeben werden",

        // ─── Reverse charge (AE) ───────────────────────────────────────
        ["BR-AE-01"] = "MwSt-Aufschlüsselung Reverse-Charge fehlt",
        ["BR-AE-02"] = "Position mit Code AE, aber Aufschlüsselung fehlt",
        ["BR-AE-08"] = "Bemessungsgrundlage Reverse-Charge stimmt nicht",
        ["BR-AE-09"] = "Steuerbetrag bei Reverse-Charge muss 0 sein",
        ["BR-AE-10"] = "Befreiungsgrund bei Reverse-Charge erforderlich",

        // ─── Intracommunity supply (IC) ────────────────────────────────
        ["BR-IC-01"] = "MwSt-Aufschlüsselung innergemeinschaftliche Lieferung fehlt",
        ["BR-IC-08"] = "Bemessungsgrundlage innergemeinschaftlich stimmt nicht",
        ["BR-IC-09"] = "Steuerbetrag bei innergemeinschaftlicher Lieferung muss 0 sein",
        ["BR-IC-10"] = "Befreiungsgrund bei innergemeinschaftlicher Lieferung erforderlich",
        ["BR-IC-11"] = "Lieferdatum oder Leistungszeitraum erforderlich",
        ["BR-IC-12"] = "Lieferadresse-Ländercode erforderlich",

        // ─── Not subject to VAT / outside scope (O) ────────────────────
        ["BR-O-01"] = "MwSt-Aufschlüsselung nicht-steuerbar fehlt",
        ["BR-O-08"] = "Bemessungsgrundlage nicht-steuerbar stimmt nicht",
        ["BR-O-09"] = "Steuerbetrag bei nicht-steuerbar muss 0 sein",
        ["BR-O-10"] = "Befreiungsgrund bei nicht-steuerbar erforderlich",
        ["BR-O-11"] = "Nicht-steuerbar nur isoliert nutzbar",

        // ─── Export outside EU (G) ─────────────────────────────────────
        ["BR-G-01"] = "MwSt-Aufschlüsselung Ausfuhrlieferung fehlt",
        ["BR-G-08"] = "Bemessungsgrundlage Ausfuhrlieferung stimmt nicht",
        ["BR-G-09"] = "Steuerbetrag bei Ausfuhrlieferung muss 0 sein",
        ["BR-G-10"] = "Befreiungsgrund bei Ausfuhrlieferung erforderlich",

        // ─── German Core rules (BR-DE) ─────────────────────────────────
        ["BR-DE-1"]  = "Käuferreferenz (BT-10) fehlt",
        ["BR-DE-2"]  = "Verkäufer-Kontaktangaben unvollständig",
        ["BR-DE-3"]  = "Verkäufer-Kontaktname fehlt",
        ["BR-DE-4"]  = "Verkäufer-Telefon fehlt",
        ["BR-DE-5"]  = "Verkäufer-E-Mail fehlt",
        ["BR-DE-6"]  = "Verkäufer-Stadt fehlt",
        ["BR-DE-7"]  = "Verkäufer-Postleitzahl fehlt",
        ["BR-DE-8"]  = "Käufer-Stadt fehlt",
        ["BR-DE-9"]  = "Käufer-Postleitzahl fehlt",
        ["BR-DE-10"] = "Lieferadresse-Stadt fehlt",
        ["BR-DE-11"] = "Lieferadresse-Postleitzahl fehlt",
        ["BR-DE-13"] = "Lastschrift-Mandatsreferenz fehlt",
        ["BR-DE-14"] = "Datumsformat falsch (YYYY-MM-DD erwartet)",
        ["BR-DE-15"] = "Lieferantennummer fehlt",
        ["BR-DE-16"] = "Mindestens eine Steuer-Identifikation erforderlich",
        ["BR-DE-17"] = "Rechnungstyp-Code nicht zugelassen",
        ["BR-DE-18"] = "Skonto-Block (#SKONTO#) im falschen Format",
        ["BR-DE-19"] = "IBAN fehlt oder ungültig",
        ["BR-DE-20"] = "Lastschrift-Konto unvollständig",
        ["BR-DE-21"] = "Rechnungsnummer fehlt oder ungültig",
        ["BR-DE-22"] = "Anschrift-Zeile zu lang",
        ["BR-DE-23"] = "Steuerregistrierung-Schema falsch (VA / FC)",
        ["BR-DE-24"] = "Lieferdatum oder Leistungszeitraum fehlt",
        ["BR-DE-25"] = "Mindestens eine Rechnungsposition erforderlich",
        ["BR-DE-26"] = "Verkäufer-Ländercode fehlt",
        ["BR-DE-27"] = "Telefonnummer-Format ungültig",
        ["BR-DE-28"] = "E-Mail-Format ungültig",
    };

    /// <summary>
    /// Resolve the German-language label for a finding. Prefers the
    /// explicit rule-ID mapping; falls back to a coarse keyword guess
    /// based on the validator's English description.
    /// Returns null when neither gives a confident answer.
    /// </summary>
    public static string? GetGermanLabel(MustangFinding finding)
    {
        // A null finding gives null instead of an exception, so callers can pass unchecked list
        // entries.
        if (finding == null) return null;

        // 1. Rule-ID direct hit
        if (!string.IsNullOrWhiteSpace(finding.RuleId)
            && RuleIdLabels.TryGetValue(finding.RuleId!, out var byId))
        {
            // A rule-ID hit always wins, even when the description would also match a keyword. A
            // finding with RuleId "BR-CO-15" and a description mentioning IBAN gets the
            // gross-total label, not the IBAN one.
            return byId;
        }

        // 2. Keyword fallback on the validator's English description
        return GuessFromDescription(finding.Description);
    }

    /// <summary>
    /// Coarse fallback: catch a few common ZUGFeRD validation
    /// messages by text match. Returns null when nothing matches,
    /// so those messages keep the English original.
    /// </summary>
    private static string? GuessFromDescription(string? description)
    {
        // Null or empty descriptions stop here. A description made only of spaces passes this
        // check, matches no keyword below, and still ends as null.
        if (string.IsNullOrEmpty(description)) return null;
        // ToLowerInvariant makes every keyword test case-insensitive and independent of the
        // current culture, so "IBAN", "Iban" and "iban" all match the same branch.
        var d = description!.ToLowerInvariant();

        // The checks run in order and the first match returns. "Arithmetical issue: VAT total
        // differs" gets the general arithmetic label, never the VAT label further down.
        if (d.Contains("arithmetical issue"))
            return "Rechenfehler — Summe stimmt nicht";
        // This check comes before the VAT test, so "VAT payable total" gets the payable-amount
        // label even though it also contains both "vat" and "total".
        if (d.Contains("payable total"))
            return "Zahlbetrag stimmt nicht";
        // This is a plain substring test, so "iban" matches anywhere in the text, including inside
        // a longer word. A message that names both IBAN and BIC gets this label, because the BIC
        // test is never reached.
        if (d.Contains("iban"))
            return "IBAN ungültig oder fehlt";
        // The same substring rule applies: any text containing the three letters "bic" matches,
        // whatever word they are part of.
        if (d.Contains("bic"))
            return "BIC ungültig oder fehlt";
        // Both words only need to appear somewhere, in any order. "Total amount ... VAT" and "VAT
        // category total" both match; "VAT rate" alone does not.
        if (d.Contains("vat") && d.Contains("total"))
            return "MwSt-Betrag stimmt nicht";

        // Reached when no keyword matched. GetGermanLabel passes this null straight on to its
        // caller.
        return null;
    }
}
