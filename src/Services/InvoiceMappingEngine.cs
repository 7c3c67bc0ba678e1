/*
 * Builds a filled invoice from a base invoice plus user-chosen field mappings over extracted
 * document text, and offers the same extract and normalize steps for previews. ApplyMappings
 * clones the base model, then walks the session's mappings in a fixed order: invoice date first,
 * then performance date, period start, period end, then all other keys. Each mapping either writes
 * its fixed value as is, or reads a candidate's text, cuts out a part by ExtractionMode, and
 * normalizes it by field kind before writing. The order matters because a performance date given
 * only as a reference phrase is taken from the InvoiceDate already written to the same result
 * model. After all fields are set, text mapped to the performance date and period fields is
 * removed from the description.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using tab2bill.Models;

namespace tab2bill.Services;

/// <summary>
/// Stateless apart from the compiled regexes below, so every method can be called from any thread
/// without shared mutable state.
/// </summary>
public static class InvoiceMappingEngine
{
    /// <summary>
    /// Matches only the shape day.month.year with one or two digit day and month, e.g. "1.3.2024"
    /// or "01.03.2024"; TryNormalizeDateToken then rejects impossible dates such as "31.02.2024".
    /// </summary>
    private static readonly Regex GermanDateRegex = new(@"\b\d{1,2}\.\d{1,2}\.\d{4}\b", RegexOptions.Compiled);
    private static readonly Regex IsoDateRegex = new(@"\b\d{4}-\d{2}-\d{2}\b", RegexOptions.Compiled);
    /// <summary>
    /// Any standalone eight-digit run matches here, e.g. "20240301"; a match survives only if it
    /// also parses as yyyyMMdd.
    /// </summary>
    private static readonly Regex CompactDateRegex = new(@"\b\d{8}\b", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 lazily takes the street name and group 2 a trailing house number of one to four
    /// digits with an optional letter and optional slash part, anchored at the end: "Am Markt 3/5"
    /// gives ("Am Markt", "3/5"), while "Postfach" has no trailing number and does not match.
    /// </summary>
    private static readonly Regex StreetWithNumberRegex = new(@"^(.+?)\s+(\d{1,4}[a-zA-Z]?(?:/\d{1,4}[a-zA-Z]?)?)$", RegexOptions.Compiled);
    /// <summary>
    /// Requires exactly five leading digits, then whitespace, then the city: "10115 Berlin" gives
    /// ("10115", "Berlin"); a four-digit code does not match.
    /// </summary>
    private static readonly Regex PostalCodeCityRegex = new(@"^(\d{5})\s+(.+)$", RegexOptions.Compiled);

    /// <summary>
    /// Returns a new model and leaves baseModel untouched; baseModel must be non-null because it is
    /// cloned before any null check.
    /// </summary>
    public static InvoiceModel ApplyMappings(
        InvoiceModel baseModel,
        IEnumerable<DocumentFieldCandidate> candidates,
        InvoiceMappingSession session)
    {
        // Cloning happens before the guard, so a null session or candidate list still returns an
        // independent copy of the base model.
        var result = CloneInvoice(baseModel);

        if (session is null || candidates is null)
        {
            return result;
        }

        // Materialized once because every mapping does its own lookup in the list, and the
        // description cleanup reads it again.
        var candidateList = candidates.ToList();

        // Sort keys are InvoiceDate 10, PerformanceDate 20, PerformancePeriodStart 30,
        // PerformancePeriodEnd 40 and 100 for all others; OrderBy is stable, so the remaining keys
        // keep their session order. If two mappings share a key, the later one overwrites the
        // earlier one unless it normalizes to empty.
        foreach (var mapping in session.FieldMappings
                     .OrderBy(x => GetProcessingOrder(x.FieldKey)))
        {
            // A fixed value skips extraction and normalization, so a fixed "01.03.2024" for
            // InvoiceDate is stored exactly as typed, not as "2024-03-01".
            if (!string.IsNullOrWhiteSpace(mapping.FixedValue))
            {
                ApplyValueToModel(result, mapping.FieldKey, mapping.FixedValue);
                continue;
            }

            // Matched by Id; a mapping whose candidate is not in the list is skipped, and the
            // value from the base model stays.
            var candidate = candidateList.FirstOrDefault(x => x.Id == mapping.CandidateId);
            if (candidate is null)
            {
                continue;
            }

            var rawInput = GetPreferredRawInputForMapping(mapping, candidate);
            var extracted = ExtractValueFromText(rawInput, mapping.ExtractionMode);
            var normalized = NormalizeFieldValue(result, mapping.FieldKey, extracted);

            // An empty result never clears a field: a performance date text with neither a date
            // nor a reference phrase leaves the cloned value in place.
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                ApplyValueToModel(result, mapping.FieldKey, normalized);
            }
        }

        // Runs after the loop so the description and all performance date and period values are
        // final before fragments are removed.
        CleanupDescriptionFromMappedFields(result, candidateList, session);
        return result;
    }

    /// <summary>
    /// Same as ExtractValueFromText on the candidate's RawValue; a null candidate gives an empty
    /// string.
    /// </summary>
    private static string ExtractValue(DocumentFieldCandidate candidate, ExtractionMode mode)
    {
        return ExtractValueFromText(candidate?.RawValue, mode);
    }

    /// <summary>
    /// Lets a preview show exactly what ApplyMappings would extract from a text before
    /// normalization.
    /// </summary>
    public static string ExtractValueForPreviewFromText(string rawText, ExtractionMode mode)
    {
        return ExtractValueFromText(rawText, mode);
    }

    /// <summary>
    /// The text is trimmed first, and blank input gives an empty string in every mode. FullText and
    /// ExactCell both return the trimmed text. The split modes fall back to the whole text when the
    /// pattern fails, so StreetOnly on "Postfach" returns "Postfach". The amount and date modes
    /// already return stored formats, which NormalizeFieldValue later processes again by field key.
    /// </summary>
    private static string ExtractValueFromText(string rawValue, ExtractionMode mode)
    {
        var raw = rawValue?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        return mode switch
        {
            ExtractionMode.FullText => raw,
            ExtractionMode.LastAmount => ExtractLastAmount(raw),
            ExtractionMode.FirstAmount => ExtractFirstAmount(raw),
            ExtractionMode.FirstDate => ExtractFirstDate(raw),
            ExtractionMode.ExactCell => raw,
            ExtractionMode.StreetOnly => TrySplitStreet(raw)?.Street ?? raw,
            ExtractionMode.HouseNumberOnly => TrySplitStreet(raw)?.HouseNumber ?? raw,
            ExtractionMode.PostalCodeOnly => TrySplitPostalCodeCity(raw)?.PostalCode ?? raw,
            ExtractionMode.CityOnly => TrySplitPostalCodeCity(raw)?.City ?? raw,
            _ => raw
        };
    }

    /// <summary>
    /// Returns null for blank text or text without a trailing house number; both parts come back
    /// trimmed.
    /// </summary>
    public static (string Street, string HouseNumber)? TrySplitStreet(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = StreetWithNumberRegex.Match(text.Trim());
        if (!match.Success)
        {
            return null;
        }

        return (
            match.Groups[1].Value.Trim(),
            match.Groups[2].Value.Trim());
    }

    /// <summary>
    /// Returns null for blank text or text not starting with five digits and whitespace.
    /// </summary>
    public static (string PostalCode, string City)? TrySplitPostalCodeCity(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = PostalCodeCityRegex.Match(text.Trim());
        if (!match.Success)
        {
            return null;
        }

        return (
            match.Groups[1].Value.Trim(),
            match.Groups[2].Value.Trim());
    }

    /// <summary>
    /// Picks the text that extraction works on: the user's selected PDF text for the three
    /// performance date keys when it is non-blank, otherwise the candidate's RawValue, or empty
    /// when neither exists.
    /// </summary>
    private static string GetPreferredRawInputForMapping(
        InvoiceFieldMapping mapping,
        DocumentFieldCandidate candidate)
    {
        if (mapping is null)
        {
            return candidate?.RawValue ?? string.Empty;
        }

        // For every other key the selected PDF text is ignored here, even when it is set.
        if (ShouldUseSelectedPdfTextForProcessing(mapping.FieldKey) &&
            !string.IsNullOrWhiteSpace(mapping.SelectedPdfText))
        {
            return mapping.SelectedPdfText;
        }

        return candidate?.RawValue ?? string.Empty;
    }

    private static bool ShouldUseSelectedPdfTextForProcessing(InvoiceFieldKey fieldKey)
    {
        return fieldKey == InvoiceFieldKey.PerformanceDate
            || fieldKey == InvoiceFieldKey.PerformancePeriodStart
            || fieldKey == InvoiceFieldKey.PerformancePeriodEnd;
    }

    /// <summary>
    /// A null invoice is replaced by an empty model, so a reference phrase for the performance date
    /// finds no InvoiceDate and normalizes to empty in the preview.
    /// </summary>
    public static string NormalizeFieldValueForPreview(
        InvoiceModel currentInvoice,
        InvoiceFieldKey fieldKey,
        string extractedValue)
    {
        return NormalizeFieldValue(currentInvoice ?? new InvoiceModel(), fieldKey, extractedValue);
    }

    /// <summary>
    /// Produces a German explanation of how sourceValue became finalValue. The checks run in order
    /// and the first match wins. Comparisons use text trimmed and set to "\n" line endings,
    /// ignoring case. Example: InvoiceDate from "01.03.2024" to "2024-03-01" differs, is a date
    /// field, and gets the date-format message.
    /// </summary>
    public static string DescribeFieldAdjustment(
    InvoiceModel currentInvoice,
    InvoiceFieldKey fieldKey,
    string sourceValue,
    string finalValue)
    {
        var source = NormalizeMultilineText(sourceValue);
        var normalized = NormalizeMultilineText(finalValue);

        // Tested on the raw finalValue, so a blank final value always gives this message, whatever
        // the field.
        if (string.IsNullOrWhiteSpace(finalValue))
        {
            return "Noch kein XML-Wert verfügbar.";
        }

        // Matches the case NormalizePerformanceDate resolves through
        // ResolvePerformanceDateReference: the source names the invoice date and the final value
        // equals the invoice's InvoiceDate.
        if (fieldKey == InvoiceFieldKey.PerformanceDate &&
            ContainsInvoiceDateReference(sourceValue) &&
            string.Equals(currentInvoice?.InvoiceDate, finalValue, StringComparison.OrdinalIgnoreCase))
        {
            return "Hinweistext erkannt → Leistungsdatum wurde aus dem bereits ermittelten Rechnungsdatum übernommen.";
        }

        // Checked before the general date rule so period fields get their own message when their
        // text was changed.
        if ((fieldKey == InvoiceFieldKey.PerformancePeriodStart || fieldKey == InvoiceFieldKey.PerformancePeriodEnd) &&
            !string.IsNullOrWhiteSpace(sourceValue) &&
            !string.Equals(source, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return "Zeitraumstext erkannt → Datum wurde für das XML aufbereitet.";
        }

        if (IsDateField(fieldKey) && !string.Equals(source, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return "Datum wurde in ein XML-taugliches Datumsformat umgewandelt.";
        }

        if (IsAmountField(fieldKey) && !string.Equals(source, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return "Betrag wurde für die weitere XML-Verarbeitung normalisiert.";
        }

        if (string.Equals(source, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return "Wert wird unverändert aus der Vorlage übernommen.";
        }

        return "Wert wurde für das XML aufbereitet.";
    }

    /// <summary>
    /// Lower numbers are processed first; only the four date keys have their own rank.
    /// </summary>
    private static int GetProcessingOrder(InvoiceFieldKey fieldKey)
    {
        return fieldKey switch
        {
            InvoiceFieldKey.InvoiceDate => 10,
            InvoiceFieldKey.PerformanceDate => 20,
            InvoiceFieldKey.PerformancePeriodStart => 30,
            InvoiceFieldKey.PerformancePeriodEnd => 40,
            _ => 100
        };
    }

    /// <summary>
    /// Blank input gives an empty string. Date keys become yyyy-MM-dd or empty, amount keys go
    /// through AmountTextHelper, and all other keys are only trimmed with line endings set to "\n".
    /// Period start takes the first date found and period end the last, but German dates are listed
    /// before ISO ones: for "2024-03-31 bis 01.03.2024" the start is 2024-03-01 and the end is
    /// 2024-03-31.
    /// </summary>
    private static string NormalizeFieldValue(
        InvoiceModel model,
        InvoiceFieldKey fieldKey,
        string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return fieldKey switch
        {
            InvoiceFieldKey.InvoiceDate
                => NormalizeDateForStorage(value),

            InvoiceFieldKey.PerformanceDate
                => NormalizePerformanceDate(model, value),

            InvoiceFieldKey.PerformancePeriodStart
                => ExtractBoundaryDateForStorage(value, takeLast: false),

            InvoiceFieldKey.PerformancePeriodEnd
                => ExtractBoundaryDateForStorage(value, takeLast: true),

            InvoiceFieldKey.NetAmount or
            InvoiceFieldKey.VatAmount or
            InvoiceFieldKey.TotalAmount or
            InvoiceFieldKey.PrepaidAmount
                => NormalizeAmountForStorage(value),

            _ => NormalizeMultilineText(value)
        };
    }

    /// <summary>
    /// Writes the value and sets the matching detected flag. The customer address keys have no flag
    /// and only set the value, and keys not listed in the switch are ignored.
    /// </summary>
    private static void ApplyValueToModel(InvoiceModel model, InvoiceFieldKey fieldKey, string value)
    {
        switch (fieldKey)
        {
            case InvoiceFieldKey.SupplierName:
                model.SupplierName = value;
                model.IsSupplierNameDetected = true;
                break;

            case InvoiceFieldKey.CustomerName:
                model.CustomerName = value;
                model.IsCustomerNameDetected = true;
                break;

            case InvoiceFieldKey.InvoiceNumber:
                model.InvoiceNumber = value;
                model.IsInvoiceNumberDetected = true;
                break;

            case InvoiceFieldKey.InvoiceDate:
                model.InvoiceDate = value;
                model.IsInvoiceDateDetected = true;
                break;

            case InvoiceFieldKey.PerformanceDate:
                model.PerformanceDate = value;
                model.IsPerformanceDateDetected = true;
                break;

            case InvoiceFieldKey.PerformancePeriodStart:
                model.PerformancePeriodStart = value;
                model.IsPerformancePeriodStartDetected = true;
                break;

            case InvoiceFieldKey.PerformancePeriodEnd:
                model.PerformancePeriodEnd = value;
                model.IsPerformancePeriodEndDetected = true;
                break;

            case InvoiceFieldKey.DueText:
                model.DueText = value;
                model.IsDueTextDetected = true;
                break;

            case InvoiceFieldKey.NetAmount:
                model.NetAmount = value;
                model.IsNetAmountDetected = true;
                break;

            case InvoiceFieldKey.VatAmount:
                model.VatAmount = value;
                model.IsVatAmountDetected = true;
                break;

            case InvoiceFieldKey.PrepaidAmount:
                model.PrepaidAmount = value;
                model.IsPrepaidAmountDetected = true;
                break;

            case InvoiceFieldKey.TotalAmount:
                model.TotalAmount = value;
                model.IsTotalAmountDetected = true;
                break;

            case InvoiceFieldKey.Description:
                model.Description = value;
                model.IsDescriptionDetected = true;
                break;

            case InvoiceFieldKey.CustomerStreet:
                model.CustomerStreet = value;
                break;

            case InvoiceFieldKey.CustomerHouseNumber:
                model.CustomerHouseNumber = value;
                break;

            case InvoiceFieldKey.CustomerPostalCode:
                model.CustomerPostalCode = value;
                break;

            case InvoiceFieldKey.CustomerCity:
                model.CustomerCity = value;
                break;

            case InvoiceFieldKey.CustomerCountry:
                model.CustomerCountry = value;
                break;
        }
    }

    /// <summary>
    /// Runs only when the model has a description and the session maps the Description key; a
    /// description from a fixed value or from the base model is cleaned too. Each mapped
    /// performance date or period fragment is removed once, and the residual line breaks are then
    /// tidied even if nothing was removed.
    /// </summary>
    private static void CleanupDescriptionFromMappedFields(
        InvoiceModel model,
        IReadOnlyList<DocumentFieldCandidate> candidates,
        InvoiceMappingSession session)
    {
        if (string.IsNullOrWhiteSpace(model.Description))
        {
            return;
        }

        var descriptionMapping = session.GetMapping(InvoiceFieldKey.Description);
        if (descriptionMapping is null)
        {
            return;
        }

        var updatedDescription = model.Description;

        foreach (var fieldKey in GetDescriptionExclusionFieldKeys())
        {
            var mapping = session.GetMapping(fieldKey);
            if (mapping is null)
            {
                continue;
            }

            // The description mapping is passed so the fragment can also be checked against the
            // description candidate's own text.
            var fragments = GetMappedTextFragments(candidates, descriptionMapping, mapping);
            foreach (var fragment in fragments)
            {
                if (string.IsNullOrWhiteSpace(fragment))
                {
                    continue;
                }

                // Each fragment removes only its first occurrence, and each removal works on the
                // text left by the previous one.
                updatedDescription = RemoveFragment(updatedDescription, fragment);
            }
        }

        model.Description = CleanupResidualLineBreaks(updatedDescription);
    }

    /// <summary>
    /// These are the only fields whose mapped text is taken out of the description.
    /// </summary>
    private static IEnumerable<InvoiceFieldKey> GetDescriptionExclusionFieldKeys()
    {
        yield return InvoiceFieldKey.PerformanceDate;
        yield return InvoiceFieldKey.PerformancePeriodStart;
        yield return InvoiceFieldKey.PerformancePeriodEnd;
    }

    /// <summary>
    /// The fragment text is the field's selected PDF text when set, otherwise its candidate's
    /// RawValue. Results are trimmed with "\n" line endings and deduplicated ignoring case. They
    /// are sorted longest first so a long fragment is removed before a shorter one that it
    /// contains.
    /// </summary>
    private static IEnumerable<string> GetMappedTextFragments(
        IReadOnlyList<DocumentFieldCandidate> candidates,
        InvoiceFieldMapping descriptionMapping,
        InvoiceFieldMapping fieldMapping)
    {
        var fragments = new List<string>();

        // Either lookup may give null: the field then falls back to its selected text or empty,
        // and the containment check is skipped.
        var candidate = candidates.FirstOrDefault(x => x.Id == fieldMapping.CandidateId);
        var descriptionCandidate = candidates.FirstOrDefault(x => x.Id == descriptionMapping.CandidateId);

        var preferredSelectedText = string.IsNullOrWhiteSpace(fieldMapping.SelectedPdfText)
            ? candidate?.RawValue ?? string.Empty
            : fieldMapping.SelectedPdfText;

        if (!string.IsNullOrWhiteSpace(preferredSelectedText))
        {
            fragments.Add(preferredSelectedText);
        }

        if (descriptionCandidate is not null && !string.IsNullOrWhiteSpace(preferredSelectedText))
        {
            var combinedDescription = NormalizeMultilineText(descriptionCandidate.RawValue);
            var fragment = NormalizeMultilineText(preferredSelectedText);

            if (!string.IsNullOrWhiteSpace(combinedDescription) &&
                !string.IsNullOrWhiteSpace(fragment) &&
                combinedDescription.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                fragments.Add(fragment);
            }
        }

        return fragments
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(NormalizeMultilineText)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.Length)
            .ToList();
    }

    /// <summary>
    /// Tries three ways in turn: an exact case-insensitive substring, then a check on
    /// whitespace-collapsed text, then a token-by-token match that maps back to positions in the
    /// original text. Apart from blank input, the result always has "\n" line endings, even when
    /// nothing was removed.
    /// </summary>
    private static string RemoveFragment(string source, string fragment)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(fragment))
        {
            return source;
        }

        var sourceNormalized = NormalizeLineEndings(source);
        var fragmentNormalized = NormalizeLineEndings(fragment).Trim();

        if (string.IsNullOrWhiteSpace(fragmentNormalized))
        {
            return sourceNormalized;
        }

        // The exact match removes only the first occurrence, and the characters around it remain,
        // including a newline the fragment did not contain.
        var exactIndex = sourceNormalized.IndexOf(fragmentNormalized, StringComparison.OrdinalIgnoreCase);
        if (exactIndex >= 0)
        {
            return sourceNormalized.Remove(exactIndex, fragmentNormalized.Length);
        }

        var sourceCollapsed = CollapseWhitespace(sourceNormalized);
        var fragmentCollapsed = CollapseWhitespace(fragmentNormalized);

        if (string.IsNullOrWhiteSpace(fragmentCollapsed))
        {
            return sourceNormalized;
        }

        // A quick rejection only. A collapsed substring can still fail the token match: fragment
        // "03.2024" lies inside "01.03.2024" but equals no whole token, so the source comes back
        // unchanged.
        if (sourceCollapsed.IndexOf(fragmentCollapsed, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return sourceNormalized;
        }

        return RemoveByWhitespaceNormalizedMatch(sourceNormalized, fragmentNormalized);
    }

    /// <summary>
    /// Slides a window of the fragment's token count over the source tokens and compares each token
    /// ignoring case. The first full match is removed from the start of its first token to the end
    /// of its last token. Example: source "Leistungszeitraum:\n01.03.2024 -  31.03.2024\nBeratung"
    /// and fragment "Leistungszeitraum: 01.03.2024 - 31.03.2024" remove everything up to
    /// "31.03.2024", leaving "\nBeratung".
    /// </summary>
    private static string RemoveByWhitespaceNormalizedMatch(string source, string fragment)
    {
        var fragmentTokens = TokenizeForComparison(fragment).ToList();

        if (fragmentTokens.Count == 0)
        {
            return source;
        }

        var sourceTokens = TokenizeWithPositions(source);
        var tokenCount = fragmentTokens.Count;

        // When the fragment has more tokens than the source, the bound is negative and the loop
        // never runs.
        for (var start = 0; start <= sourceTokens.Count - tokenCount; start++)
        {
            var fullMatch = true;

            for (var i = 0; i < tokenCount; i++)
            {
                if (!string.Equals(
                        sourceTokens[start + i].Token,
                        fragmentTokens[i],
                        StringComparison.OrdinalIgnoreCase))
                {
                    fullMatch = false;
                    break;
                }
            }

            if (!fullMatch)
            {
                continue;
            }

            var startIndex = sourceTokens[start].StartIndex;
            var endIndex = sourceTokens[start + tokenCount - 1].EndIndex;

            // The end index is exclusive, so the length is the difference between the two indexes,
            // and whitespace inside the matched span goes with it.
            return source.Remove(startIndex, endIndex - startIndex);
        }

        return source;
    }

    /// <summary>
    /// Every run of non-whitespace characters with its start and exclusive end index in the given
    /// text.
    /// </summary>
    private static List<(string Token, int StartIndex, int EndIndex)> TokenizeWithPositions(string text)
    {
        var result = new List<(string Token, int StartIndex, int EndIndex)>();

        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }

        foreach (Match match in Regex.Matches(text, @"\S+"))
        {
            result.Add((match.Value, match.Index, match.Index + match.Length));
        }

        return result;
    }

    private static List<string> TokenizeForComparison(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<string>();
        }

        return Regex.Matches(text, @"\S+")
            .Select(x => x.Value)
            .ToList();
    }

    /// <summary>
    /// Every whitespace run, line breaks included, becomes one space, so "a\n  b" and "a b" compare
    /// equal.
    /// </summary>
    private static string CollapseWhitespace(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return Regex.Replace(NormalizeLineEndings(text), @"\s+", " ").Trim();
    }

    /// <summary>
    /// A literal date wins over a reference phrase: "Leistungsdatum = Rechnungsdatum, 05.03.2024"
    /// gives 2024-03-05 and ignores the invoice date.
    /// </summary>
    private static string NormalizePerformanceDate(InvoiceModel model, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var directNormalized = NormalizeDateForStorage(value);
        if (!string.IsNullOrWhiteSpace(directNormalized))
        {
            return directNormalized;
        }

        var resolved = ResolvePerformanceDateReference(model, value);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return resolved;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the model's InvoiceDate as stored, which is normalized only if it was mapped from a
    /// candidate in this run or already normalized in the base model.
    /// </summary>
    private static string ResolvePerformanceDateReference(InvoiceModel model, string sourceText)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return string.Empty;
        }

        if (!ContainsInvoiceDateReference(sourceText))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(model.InvoiceDate))
        {
            return model.InvoiceDate;
        }

        return string.Empty;
    }

    /// <summary>
    /// Needs both the word for invoice date and one of the performance hints, ignoring case and
    /// line breaks: "Leistungsdatum entspricht Rechnungsdatum" is true, while "Rechnungsdatum"
    /// alone is false.
    /// </summary>
    private static bool ContainsInvoiceDateReference(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var cleaned = CollapseWhitespace(value).ToLowerInvariant();

        var hasInvoiceDateWord = cleaned.Contains("rechnungsdatum");
        var hasPerformanceHint =
            cleaned.Contains("leistungsdatum") ||
            cleaned.Contains("leistungszeitraum") ||
            cleaned.Contains("leistungstag") ||
            cleaned.Contains("leistungszeit") ||
            cleaned.Contains("leistungszeitpunkt");

        return hasInvoiceDateWord && hasPerformanceHint;
    }

    /// <summary>
    /// "First" and "last" follow the order of ExtractNormalizedDates, which groups dates by format
    /// before position in the text.
    /// </summary>
    private static string ExtractBoundaryDateForStorage(string value, bool takeLast)
    {
        var all = ExtractNormalizedDates(value).ToList();
        if (all.Count == 0)
        {
            return string.Empty;
        }

        return takeLast ? all.Last() : all.First();
    }

    /// <summary>
    /// AmountTextHelper picks the amount and formats it for storage.
    /// </summary>
    private static string ExtractLastAmount(string text)
    {
        return NormalizeAmountForStorage(AmountTextHelper.ExtractLastAmount(text));
    }

    private static string ExtractFirstAmount(string text)
    {
        return NormalizeAmountForStorage(AmountTextHelper.ExtractFirstAmount(text));
    }

    private static string ExtractFirstDate(string text)
    {
        return ExtractBoundaryDateForStorage(text, takeLast: false);
    }

    /// <summary>
    /// Yields lazily, first all German-style dates, then ISO, then compact ones, each group in text
    /// order. Matches that fail to parse are skipped.
    /// </summary>
    private static IEnumerable<string> ExtractNormalizedDates(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (Match match in GermanDateRegex.Matches(text))
        {
            if (TryNormalizeDateToken(match.Value, out var normalized))
            {
                yield return normalized;
            }
        }

        foreach (Match match in IsoDateRegex.Matches(text))
        {
            if (TryNormalizeDateToken(match.Value, out var normalized))
            {
                yield return normalized;
            }
        }

        foreach (Match match in CompactDateRegex.Matches(text))
        {
            if (TryNormalizeDateToken(match.Value, out var normalized))
            {
                yield return normalized;
            }
        }
    }

    /// <summary>
    /// Returns the first yielded date only, so "2024-03-05, geliefert 01.03.2024" gives 2024-03-01
    /// because German-style dates come first.
    /// </summary>
    private static string NormalizeDateForStorage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        foreach (var normalized in ExtractNormalizedDates(text))
        {
            return normalized;
        }

        return string.Empty;
    }

    /// <summary>
    /// Invariant culture with exact formats, so "1.3.2024" parses through d.M.yyyy and "31.02.2024"
    /// fails. On success the output is always yyyy-MM-dd; on failure it is empty.
    /// </summary>
    private static bool TryNormalizeDateToken(string token, out string normalized)
    {
        normalized = string.Empty;

        var formats = new[]
        {
            "dd.MM.yyyy",
            "d.M.yyyy",
            "yyyy-MM-dd",
            "yyyyMMdd"
        };

        if (!DateTime.TryParseExact(
                token.Trim(),
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return false;
        }

        normalized = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Used only to choose the amount message in DescribeFieldAdjustment.
    /// </summary>
    private static bool IsAmountField(InvoiceFieldKey fieldKey)
    {
        return fieldKey == InvoiceFieldKey.NetAmount
            || fieldKey == InvoiceFieldKey.VatAmount
            || fieldKey == InvoiceFieldKey.TotalAmount
            || fieldKey == InvoiceFieldKey.PrepaidAmount;
    }

    /// <summary>
    /// Used only to choose the date message in DescribeFieldAdjustment.
    /// </summary>
    private static bool IsDateField(InvoiceFieldKey fieldKey)
    {
        return fieldKey == InvoiceFieldKey.InvoiceDate
            || fieldKey == InvoiceFieldKey.PerformanceDate
            || fieldKey == InvoiceFieldKey.PerformancePeriodStart
            || fieldKey == InvoiceFieldKey.PerformancePeriodEnd;
    }

    /// <summary>
    /// Removes spaces and tabs on either side of each line break, then shrinks three or more line
    /// breaks to one blank line, then trims: "A \n\n\n\n B" becomes "A\n\nB".
    /// </summary>
    private static string CleanupResidualLineBreaks(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = NormalizeLineEndings(text);

        normalized = Regex.Replace(normalized, @"[ \t]+\n", "\n");
        normalized = Regex.Replace(normalized, @"\n[ \t]+", "\n");
        normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");

        return normalized.Trim();
    }

    /// <summary>
    /// CRLF is replaced before lone CR so a CRLF pair becomes one "\n" and not two; null gives an
    /// empty string.
    /// </summary>
    private static string NormalizeLineEndings(string text)
    {
        return text?
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            ?? string.Empty;
    }

    private static string NormalizeMultilineText(string text)
    {
        return NormalizeLineEndings(text).Trim();
    }

    /// <summary>
    /// Copies the listed scalar fields and detected flags, and makes new objects for each line,
    /// table mapping, column and preceding invoice, so later changes to the result do not reach the
    /// source's lists. Lines and TableMappings must be non-null, while a null PrecedingInvoices
    /// becomes an empty list.
    /// </summary>
    private static InvoiceModel CloneInvoice(InvoiceModel source)
    {
        return new InvoiceModel
        {
            SupplierName = source.SupplierName,
            CustomerName = source.CustomerName,
            InvoiceNumber = source.InvoiceNumber,
            InvoiceDate = source.InvoiceDate,
            PerformanceDate = source.PerformanceDate,
            PerformancePeriodStart = source.PerformancePeriodStart,
            PerformancePeriodEnd = source.PerformancePeriodEnd,
            DueText = source.DueText,
            NetAmount = source.NetAmount,
            VatAmount = source.VatAmount,
            PrepaidAmount = source.PrepaidAmount,
            TotalAmount = source.TotalAmount,
            Description = source.Description,
            DocumentTaxRate = source.DocumentTaxRate,
            Lines = source.Lines.Select(x => new InvoiceLine
            {
                TableIndex = x.TableIndex,
                RowIndex = x.RowIndex,
                Description = x.Description,
                Quantity = x.Quantity,
                UnitPrice = x.UnitPrice,
                LineTotal = x.LineTotal,
                TaxRate = x.TaxRate,
                AdditionalInfo = x.AdditionalInfo,
                UnitCode = x.UnitCode
            }).ToList(),
            TableMappings = source.TableMappings.Select(x => new InvoiceTableMapping
            {
                TableIndex = x.TableIndex,
                TableTitle = x.TableTitle,
                IsPositionTable = x.IsPositionTable,
                DefaultQuantityIsOne = x.DefaultQuantityIsOne,
                UseDocumentTaxRate = x.UseDocumentTaxRate,
                DefaultTaxRate = x.DefaultTaxRate,
                DefaultUnitCode = x.DefaultUnitCode,
                Columns = x.Columns.Select(c => new InvoiceTableColumnMapping
                {
                    ColumnIndex = c.ColumnIndex,
                    HeaderText = c.HeaderText,
                    SampleValue = c.SampleValue,
                    Role = c.Role
                }).ToList()
            }).ToList(),
            PrecedingInvoices = (source.PrecedingInvoices ?? new List<PrecedingInvoiceReference>())
                .Select(x => new PrecedingInvoiceReference
                {
                    InvoiceNumber = x.InvoiceNumber,
                    InvoiceDate = x.InvoiceDate,
                    Amount = x.Amount,
                    Note = x.Note
                })
                .ToList(),
            IsSupplierNameDetected = source.IsSupplierNameDetected,
            IsCustomerNameDetected = source.IsCustomerNameDetected,
            IsInvoiceNumberDetected = source.IsInvoiceNumberDetected,
            IsInvoiceDateDetected = source.IsInvoiceDateDetected,
            IsPerformanceDateDetected = source.IsPerformanceDateDetected,
            IsPerformancePeriodStartDetected = source.IsPerformancePeriodStartDetected,
            IsPerformancePeriodEndDetected = source.IsPerformancePeriodEndDetected,
            IsDueTextDetected = source.IsDueTextDetected,
            IsNetAmountDetected = source.IsNetAmountDetected,
            IsVatAmountDetected = source.IsVatAmountDetected,
            IsPrepaidAmountDetected = source.IsPrepaidAmountDetected,
            IsTotalAmountDetected = source.IsTotalAmountDetected,
            IsDescriptionDetected = source.IsDescriptionDetected
        };
    }

    /// <summary>
    /// All amount formatting is done by AmountTextHelper.
    /// </summary>
    private static string NormalizeAmountForStorage(string text)
    {
        return AmountTextHelper.NormalizeAmountForStorage(text);
    }
}
