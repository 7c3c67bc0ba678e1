using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace tab2bill.Services
{
    internal static class AmountTextHelper
    {
        /// <summary>
        /// Matches German-style amounts with exactly two decimals after a comma, e.g. "1.234,56",
        /// "1 234,56" or "-12,50"; the lookarounds stop a match from starting or ending inside a
        /// longer digit run.
        /// </summary>
        internal const string AmountPattern = @"(?<!\d)-?(?:\d{1,3}(?:[.\s]\d{3})+|\d+),\d{2}(?!\d)";

        /// <summary>
        /// A space between a group of one to three digits that does not follow a separator and a
        /// group of exactly three digits, as in "1 234,56".
        /// </summary>
        internal const string ThousandsGroupSpacePattern = @"(?<=(?<![\d,.])\d{1,3})\s+(?=\d{3}(?!\d))";

        /// <summary>
        /// Collapses whitespace, then removes spaces inside thousands groups and around separators,
        /// so "1 234 , 56" becomes "1234,56" before matching. A space before a number that is not a
        /// three-digit group, or after decimals, stays, so "3 45,50" or "45,50 546,00" keep their
        /// two numbers apart.
        /// </summary>
        public static string NormalizeAmountText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(text, @"\s+", " "),
                        ThousandsGroupSpacePattern,
                        ""),
                    @"(?<=\d)\s+(?=[\.,])",
                    ""),
                @"(?<=[\.,])\s+(?=\d)",
                "").Trim();
        }

        public static string? ExtractFirstAmount(string? text)
        {
            var normalized = NormalizeAmountText(text ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            var match = Regex.Match(normalized, AmountPattern);
            if (!match.Success)
                return null;

            return match.Value.Replace(" ", "");
        }

        public static string? ExtractLastAmount(string? text)
        {
            var normalized = NormalizeAmountText(text ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            var matches = Regex.Matches(normalized, AmountPattern);
            if (matches.Count == 0)
                return null;

            // Same normalisation as the first-amount lookup, but takes the last match, e.g. a
            // total at the end of a row.
            return matches[^1].Value.Replace(" ", "");
        }

        /// <summary>
        /// Parses only the first amount found in the text; dots are treated as thousands separators
        /// and the comma as the decimal mark, so "1.234,56" gives 1234.56.
        /// </summary>
        public static bool TryParseDecimal(string? text, out decimal value)
        {
            value = 0;

            var candidate = ExtractFirstAmount(text);
            if (string.IsNullOrWhiteSpace(candidate))
                return false;

            var normalized = candidate
                .Replace(" ", string.Empty)
                .Replace(".", string.Empty)
                .Replace(',', '.');

            return decimal.TryParse(
                normalized,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }

        public static string NormalizeAmountForStorage(string? text)
        {
            var candidate = ExtractFirstAmount(text);
            if (string.IsNullOrWhiteSpace(candidate))
                return string.Empty;

            // If parsing fails, the raw matched text is stored instead of an empty string.
            if (!TryParseDecimal(candidate, out var value))
                return candidate;

            // Stored form always uses two decimals and a comma, e.g. 1234.5 becomes "1234,50" with
            // no thousands separator.
            return value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        public static bool ContainsAmount(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return Regex.IsMatch(NormalizeAmountText(text), AmountPattern);
        }
    }
}
