/*
 * Turns a payment-terms record into two texts for an invoice: a German display sentence and a
 * block of #SKONTO# lines for XML output. Resolve first gathers the valid discount stages. It then
 * builds the display parts in order: the additional text, then one phrase per stage, then either
 * the net-days phrase or the name as a fallback. Finally it writes one XML line per stage,
 * optionally carrying a base amount that comes from the terms or is parsed from the invoice
 * amounts. The service keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class PaymentTermsResolverService
    {
        public ResolvedPaymentTermsTextModel Resolve(PaymentTermsModel paymentTerms)
        {
            // Without invoice amounts, a BASISBETRAG segment appears only when the terms carry
            // their own DiscountBaseAmount.
            return Resolve(paymentTerms, null);
        }

        public ResolvedPaymentTermsTextModel Resolve(
            PaymentTermsModel paymentTerms,
            InvoiceAmounts? amounts)
        {
            // A null record yields empty texts and both flags false rather than throwing.
            if (paymentTerms == null)
            {
                return new ResolvedPaymentTermsTextModel
                {
                    DisplayText = string.Empty,
                    XmlText = string.Empty,
                    HasDiscount = false,
                    HasNetDays = false
                };
            }

            var displayParts = new List<string>();
            var xmlParts = new List<string>();

            var effectiveStages = ResolveEffectiveStages(paymentTerms);
            bool hasDiscount = effectiveStages.Count > 0;
            // NetDays of zero or less still counts as having net days; it is rendered as immediate
            // payment below.
            bool hasNetDays = paymentTerms.NetDays.HasValue;

            // The additional text comes first in both outputs, so in the XML it precedes the
            // #SKONTO# lines.
            if (!string.IsNullOrWhiteSpace(paymentTerms.AdditionalText))
            {
                displayParts.Add(paymentTerms.AdditionalText.Trim());
                xmlParts.Add(paymentTerms.AdditionalText.Trim());
            }

            foreach (var stage in effectiveStages)
            {
                displayParts.Add($"{FormatPercentDisplay(stage.Percent)} % Skonto innerhalb {stage.Days} Tagen");
            }

            if (hasNetDays)
            {
                if (paymentTerms.NetDays!.Value <= 0)
                    displayParts.Add("Sofort fällig");
                else
                    displayParts.Add($"zahlbar innerhalb {paymentTerms.NetDays.Value} Tagen");
            }
            else if (!hasDiscount && string.IsNullOrWhiteSpace(paymentTerms.AdditionalText))
            {
                // The name is used only when there are no discount stages, no net days and no
                // additional text, so a record with nothing else still shows its name.
                displayParts.Add(paymentTerms.Name?.Trim() ?? string.Empty);
            }

            // Computed once, so every stage line carries the same base amount.
            var basisBetrag = ResolveBasisBetrag(paymentTerms, amounts);

            foreach (var stage in effectiveStages)
            {
                // A 2 % stage over 10 days gives #SKONTO#TAGE=10#PROZENT=2.00#, or
                // #SKONTO#TAGE=10#PROZENT=2.00#BASISBETRAG=1234.50# when a base amount resolves.
                string line =
                    $"#SKONTO#TAGE={stage.Days}#PROZENT={FormatPercentXml(stage.Percent)}";

                if (!string.IsNullOrEmpty(basisBetrag))
                    line += "#BASISBETRAG=" + basisBetrag;

                line += "#";
                xmlParts.Add(line);
            }

            // Example: one 2 %/10-day stage with NetDays 30 gives the DisplayText '2 % Skonto
            // innerhalb 10 Tagen, zahlbar innerhalb 30 Tagen'. Trim(',') removes commas left at
            // either end of the joined text.
            return new ResolvedPaymentTermsTextModel
            {
                DisplayText = string.Join(", ", displayParts).Trim().Trim(','),
                XmlText = string.Join("\n", xmlParts).Trim(),
                HasDiscount = hasDiscount,
                HasNetDays = hasNetDays
            };
        }

        /// <summary>
        /// If DiscountStages has any entries, only those with positive Days and Percent are kept,
        /// and the single DiscountPercent/DiscountDays pair is not consulted, even when filtering
        /// leaves nothing. Otherwise the pair becomes one stage when both values are positive. In
        /// every other case the result is empty, which makes HasDiscount false.
        /// </summary>
        private static List<DiscountStage> ResolveEffectiveStages(PaymentTermsModel paymentTerms)
        {
            if (paymentTerms.DiscountStages.Count > 0)
            {
                return paymentTerms.DiscountStages
                    .Where(s => s.Days > 0 && s.Percent > 0)
                    .ToList();
            }

            if (paymentTerms.DiscountPercent.HasValue && paymentTerms.DiscountDays.HasValue &&
                paymentTerms.DiscountPercent.Value > 0 && paymentTerms.DiscountDays.Value > 0)
            {
                return new List<DiscountStage>
                {
                    new DiscountStage
                    {
                        Days = paymentTerms.DiscountDays.Value,
                        Percent = paymentTerms.DiscountPercent.Value
                    }
                };
            }

            return new List<DiscountStage>();
        }

        /// <summary>
        /// An explicit DiscountBaseAmount wins. Otherwise DiscountBase picks the net or the total
        /// invoice amount, which is then parsed. The result is null, meaning no BASISBETRAG
        /// segment, when no amounts are given or the chosen amount does not parse.
        /// </summary>
        private static string? ResolveBasisBetrag(
            PaymentTermsModel paymentTerms,
            InvoiceAmounts? amounts)
        {
            if (paymentTerms.DiscountBaseAmount.HasValue)
                return FormatAmount(paymentTerms.DiscountBaseAmount.Value);

            if (amounts == null)
                return null;

            var sourceAmount = paymentTerms.DiscountBase == DiscountBaseKind.Net
                ? amounts.NetAmount
                : amounts.TotalAmount;

            if (!TryParseDeAmount(sourceAmount, out decimal parsed))
                return null;

            return FormatAmount(parsed);
        }

        /// <summary>
        /// Reads German-formatted numbers by dropping dot thousands separators and turning the
        /// decimal comma into a dot: '1.234,50' becomes '1234.50' and parses to 1234.50. Blank
        /// input returns false with parsed set to 0.
        /// </summary>
        private static bool TryParseDeAmount(string? value, out decimal parsed)
        {
            parsed = 0m;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var normalized = value.Trim().Replace(".", string.Empty).Replace(",", ".");
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed);
        }

        /// <summary>
        /// Drops trailing zeros for display: 2.50 gives '2.5' and 3.00 gives '3', with a dot as
        /// decimal separator.
        /// </summary>
        private static string FormatPercentDisplay(decimal value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string FormatPercentXml(decimal value)
        {
            // The XML form has exactly two decimals, e.g. 2 becomes '2.00'.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string FormatAmount(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds amounts as German-formatted strings such as '1.234,50', which TryParseDeAmount
        /// converts.
        /// </summary>
        public sealed class InvoiceAmounts
        {
            public string? NetAmount { get; init; }
            public string? TotalAmount { get; init; }
        }
    }
}
