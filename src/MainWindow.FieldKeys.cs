/*
 * Helpers keyed by invoice field: one reduces a field value to a comparable form, so two values
 * that differ only in spacing, line breaks or, for text fields, case and plus signs are treated as
 * equal. Date and amount fields get only whitespace normalization. The file also maps keys to
 * German display labels, with a fallback for unlisted keys, and holds a postal-code line pattern
 * and the set of customer-side keys.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using tab2bill.Helpers;
using tab2bill.Models;

namespace tab2bill
{
    public partial class MainWindow
    {
        /// <summary>
        /// Example for Description: "Foo +\r\nBar" collapses to "Foo + Bar", the plus handling
        /// turns it into "Foo Bar", and lowercasing gives "foo bar".
        /// </summary>
        private static string NormalizeFieldValueForConflictCompare(InvoiceFieldKey fieldKey, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();

            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

            // Dates and amounts return here, so their case and any '+' survive; "+19,00" stays
            // distinct from "19,00".
            if (fieldKey is InvoiceFieldKey.InvoiceDate or InvoiceFieldKey.PerformanceDate or InvoiceFieldKey.PerformancePeriodStart or InvoiceFieldKey.PerformancePeriodEnd or InvoiceFieldKey.NetAmount or InvoiceFieldKey.VatAmount or InvoiceFieldKey.TotalAmount or InvoiceFieldKey.PrepaidAmount)
            {
                return normalized;
            }

            // '+' counts as a word separator, so "Müller+Sohn" and "Müller Sohn" compare equal;
            // the collapse below removes double spaces that input such as "a +b" would leave.
            normalized = normalized.Replace(" + ", " ");
            normalized = normalized.Replace("+", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Keys without their own label, such as the customer address parts, fall back to the enum
        /// member name.
        /// </summary>
        private static string GetFieldDisplayName(InvoiceFieldKey fieldKey)
        {
            return fieldKey switch
            {
                InvoiceFieldKey.SupplierName => "Lieferant",
                InvoiceFieldKey.CustomerName => "Kunde",
                InvoiceFieldKey.InvoiceNumber => "Rechnungsnummer",
                InvoiceFieldKey.InvoiceDate => "Rechnungsdatum",
                InvoiceFieldKey.PerformanceDate => "Leistungsdatum",
                InvoiceFieldKey.PerformancePeriodStart => "Leistungszeitraum von",
                InvoiceFieldKey.PerformancePeriodEnd => "Leistungszeitraum bis",
                InvoiceFieldKey.DueText => "Zahlungsziel / Fälligkeit",
                InvoiceFieldKey.NetAmount => "Nettobetrag",
                InvoiceFieldKey.VatAmount => "Umsatzsteuer",
                InvoiceFieldKey.TotalAmount => "Gesamtbetrag",
                InvoiceFieldKey.PrepaidAmount => "Abschlagszahlung",
                InvoiceFieldKey.Description => "Leistungsbeschreibung",
                _ => fieldKey.ToString()
            };
        }

        /// <summary>
        /// Matches only when a line starts with exactly five digits, then whitespace, then a
        /// non-space character, e.g. "12345 Berlin"; "1234 X" or a bare "12345" fail.
        /// </summary>
        private static readonly Regex GermanPostalCodeLineRegex =
            new Regex(@"^\d{5}\s+\S", RegexOptions.Compiled);

        /// <summary>
        /// CustomerName is grouped with the street, house number, postal code and city keys.
        /// </summary>
        private static readonly HashSet<InvoiceFieldKey> CustomerAddressFields = new()
        {
            InvoiceFieldKey.CustomerName,
            InvoiceFieldKey.CustomerStreet,
            InvoiceFieldKey.CustomerHouseNumber,
            InvoiceFieldKey.CustomerPostalCode,
            InvoiceFieldKey.CustomerCity
        };
    }
}
