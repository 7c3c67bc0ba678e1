using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using tab2bill.Exports;
using tab2bill.Models;

namespace tab2bill.Services;

/// <summary>
/// Reports in advance every condition on which InvoiceCiiExporter.ExportSimpleXml throws, using
/// the exporter's own parsers, plus the sum checks the exported totals rest on. Missing or
/// unreadable values give messages with "fehlt" or "ungültig"; sum messages begin with
/// "Summenprüfung", which the callers use to route them.
/// </summary>
public static class InvoiceValidator
{
    public static List<string> ValidateForExport(InvoiceExportModel invoice)
    {
        var messages = new List<string>();

        void Require(string? value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
                messages.Add($"{label} fehlt.");
        }

        decimal? RequireAmount(string? value, string label)
        {
            var parsed = InvoiceCiiExporter.ParseOptionalAmount(value);
            if (parsed == null)
                messages.Add($"{label} fehlt oder ist ungültig.");
            return parsed;
        }

        Require(invoice.ProfileName, "ProfileID / Business Process (BT-23)");
        Require(invoice.InvoiceNumber, "Rechnungsnummer (BT-1)");
        Require(invoice.InvoiceTypeCode, "InvoiceTypeCode (BT-3)");
        if (InvoiceCiiExporter.TryNormalizeCiiDate(invoice.InvoiceDate) == null)
            messages.Add("Rechnungsdatum fehlt oder ist ungültig.");
        Require(invoice.CurrencyCode, "Währung (BT-5)");
        Require(invoice.BuyerReference, "BuyerReference / Leitweg-ID (BT-10)");

        Require(invoice.SupplierRegistrationName, "Lieferant - Eingetragener Firmenname (BT-27)");
        Require(invoice.SupplierPhone, "Lieferant - Telefon (BT-42)");
        Require(invoice.SupplierPostalCode, "Lieferant - PLZ");
        Require(invoice.SupplierCity, "Lieferant - Ort");
        Require(invoice.SupplierCountry, "Lieferant - Land");
        Require(invoice.SupplierElectronicAddress, "Lieferant - Elektronische Adresse (BT-34)");
        Require(invoice.CustomerRegistrationName, "Kunde - Eingetragener Firmenname (BT-44)");
        Require(invoice.CustomerPostalCode, "Kunde - PLZ");
        Require(invoice.CustomerCity, "Kunde - Ort");
        Require(invoice.CustomerCountry, "Kunde - Land");
        Require(invoice.CustomerElectronicAddress, "Kunde - Elektronische Adresse (BT-49)");

        Require(invoice.TaxCategoryCode, "Steuerkategorie (BT-118)");
        // As in the exporter, every category other than S needs an exemption reason.
        var category = invoice.TaxCategoryCode?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(category) && category != "S")
            Require(invoice.TaxExemptionReason, "Steuerbefreiungsgrund (BT-120) bei Steuerkategorie " + category);
        if (InvoiceCiiExporter.ParseOptionalTaxRate(invoice.DocumentTaxRate) == null)
            messages.Add("Dokument-Steuersatz fehlt oder ist ungültig.");

        var net = RequireAmount(invoice.NetAmount, "Nettobetrag");
        var vat = RequireAmount(invoice.VatAmount, "Umsatzsteuer");
        var total = RequireAmount(invoice.TotalAmount, "Gesamtbetrag");

        // Numbered like the exporter's LineIDs, which skip null lines.
        var lines = (invoice.Lines ?? new List<InvoiceLine>()).Where(x => x != null).ToList();
        decimal lineSum = 0m;
        for (int i = 0; i < lines.Count; i++)
        {
            lineSum += RequireAmount(lines[i].LineTotal, $"Positionsbetrag Zeile {i + 1}") ?? 0m;
            Require(lines[i].UnitCode, $"Position {i + 1}: Mengeneinheit (BT-130)");
            Require(lines[i].Description, $"Position {i + 1}: Beschreibung (BT-153)");
        }

        // Within one cent, as the line check of the status panel.
        if (net != null && vat != null && total != null && Math.Abs(net.Value + vat.Value - total.Value) > 0.01m)
            messages.Add($"Summenprüfung: Nettobetrag {Format(net.Value)} + Umsatzsteuer {Format(vat.Value)} ergibt nicht den Gesamtbetrag {Format(total.Value)}.");
        if (net != null && lines.Count > 0 && Math.Abs(lineSum - net.Value) > 0.01m)
            messages.Add($"Summenprüfung: Die Summe der Positionen {Format(lineSum)} weicht vom Nettobetrag {Format(net.Value)} ab.");

        return messages;
    }

    private static string Format(decimal value)
        => value.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
}
