/*
 * Builds invoice lines from mapped tables and back-fills invoice totals from those lines.
 * BuildLines hands extraction to InvoiceLineExtractor. ApplyLineSummaryToInvoice then sums line
 * totals and per-line VAT, fills in only the amounts that do not already parse, and marks each
 * filled amount as detected.
 */
using System.Globalization;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class InvoiceLineCompositionService
    {
        public static List<InvoiceLine> BuildLines(
            IEnumerable<WordTableData> tables,
            IEnumerable<InvoiceTableMapping> tableMappings,
            string? documentTaxRate)
        {
            return InvoiceLineExtractor.Extract(tables, tableMappings, documentTaxRate);
        }

        public static void ApplyLineSummaryToInvoice(InvoiceModel invoice)
        {
            if (invoice == null || invoice.Lines == null || invoice.Lines.Count == 0)
                return;

            decimal sumLines = 0m;
            decimal sumVat = 0m;
            bool hasLines = false;
            bool hasVat = false;

            foreach (var line in invoice.Lines)
            {
                // A line whose total does not parse is skipped, tax included, and a line with a
                // total but no usable rate counts toward the net sum only.
                if (AmountTextHelper.TryParseDecimal(line.LineTotal, out var lineTotal))
                {
                    sumLines += lineTotal;
                    hasLines = true;

                    if (TryParsePercent(line.TaxRate, out var percent))
                    {
                        // VAT is rounded to cents per line, halves away from zero, before summing.
                        // For example, 100,00 at 19 % and 50,00 at 7 % give 19,00 + 3,50 = 22,50,
                        // with a net sum of 150,00.
                        sumVat += Math.Round(lineTotal * (percent / 100m), 2, MidpointRounding.AwayFromZero);
                        hasVat = true;
                    }
                }
            }

            var hasNet = AmountTextHelper.TryParseDecimal(invoice.NetAmount, out _);
            var hasVatAmount = AmountTextHelper.TryParseDecimal(invoice.VatAmount, out _);
            var hasTotal = AmountTextHelper.TryParseDecimal(invoice.TotalAmount, out _);

            // Amounts that already parse are never overwritten by computed sums.
            if (!hasNet && hasLines)
            {
                // Formats with two decimals, a comma separator and no thousands grouping; for
                // example, 1234.5 becomes "1234,50".
                invoice.NetAmount = sumLines.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                invoice.IsNetAmountDetected = true;
            }

            if (!hasVatAmount && hasVat)
            {
                invoice.VatAmount = sumVat.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                invoice.IsVatAmountDetected = true;
            }

            // When net and VAT both parse at this point, the total is their sum (172,50 in the
            // example). Otherwise, if lines exist but none carried a usable rate, the line sum
            // alone becomes the total.
            if (!hasTotal)
            {
                if (AmountTextHelper.TryParseDecimal(invoice.NetAmount, out var finalNet) &&
                    AmountTextHelper.TryParseDecimal(invoice.VatAmount, out var finalVat))
                {
                    invoice.TotalAmount = (finalNet + finalVat).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                    invoice.IsTotalAmountDetected = true;
                }
                else if (hasLines && !hasVat)
                {
                    invoice.TotalAmount = sumLines.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                    invoice.IsTotalAmountDetected = true;
                }
            }
        }

        private static bool TryParsePercent(string? value, out decimal result)
        {
            result = 0m;

            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Strips percent signs and spaces and turns a decimal comma into a point, so "19 %"
            // yields 19 and "7,5%" yields 7.5.
            var clean = value.Trim().Replace("%", "").Replace(" ", "").Replace(',', '.');

            return decimal.TryParse(
                clean,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result);
        }
    }
}
