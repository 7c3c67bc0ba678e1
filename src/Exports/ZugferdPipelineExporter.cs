using System;
using System.IO;
using System.Text;
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Services;

namespace tab2bill.Exports
{
    /// <summary>
    /// Orchestriert die ZUGFeRD-Pipeline ohne eingebaute Validierung:
    ///   1. CII-XML aus InvoiceExportModel erzeugen
    ///   2. Word-Quelldatei via Word-Interop nach PDF/A-1b konvertieren
    ///   3. Mustang bettet das CII-XML ins PDF ein (ein einziger Mustang-Call)
    ///
    /// Validierung ist NICHT Teil dieser Klasse.
    /// </summary>
    public static class ZugferdPipelineExporter
    {
        /// <summary>
        /// Order matters: all argument and setup checks run before any temp directory or file is
        /// created, so a failed precondition leaves nothing behind.
        /// </summary>
        public static void Export(InvoiceExportModel invoice, string wordSourcePath, string outputPdfPath)
        {
            if (invoice == null)
                throw new ArgumentNullException(nameof(invoice));
            // The source must exist on disk now, because the Word conversion reads it later; an
            // empty or whitespace path is rejected the same way as a missing file.
            if (string.IsNullOrWhiteSpace(wordSourcePath) || !File.Exists(wordSourcePath))
                throw new InvalidOperationException("Die Word-Quelldatei wurde nicht gefunden. Bitte zunächst eine .docx-Rechnung in tab2bill laden.");
            if (string.IsNullOrWhiteSpace(outputPdfPath))
                throw new ArgumentException("Zielpfad für ZUGFeRD-PDF fehlt.", nameof(outputPdfPath));

            // Vorab-Checks: ohne Word-Interop und ohne Mustang haben wir keine Chance.
            // Diese Fehler sind reine Setup-Probleme, nicht Inhalt.
            if (!WordInteropConverter.IsAvailable())
            {
                throw new InvalidOperationException(
                    "Microsoft Word ist auf diesem Computer nicht verfügbar.\n\n" +
                    "Für die ZUGFeRD-PDF-Erzeugung wird Word benötigt, um das Quell-Dokument in das PDF/A-1b-Format zu konvertieren.\n\n" +
                    "Falls Sie kein Word installiert haben, können Sie alternativ den XML-Export (CII oder UBL) verwenden — die XML-Datei kann zusammen mit Ihrem PDF separat verschickt werden.");
            }
            // Checked before any work starts so a broken runtime fails fast instead of after the
            // XML and PDF have already been produced.
            if (!MustangInvoker.IsRuntimeReady())
            {
                throw new InvalidOperationException(
                    "Die Java-Komponente von tab2bill wurde nicht gefunden oder ist beschädigt.\n\n" +
                    "Bitte installieren Sie tab2bill neu — der Installer bringt die benötigte Java-Laufzeit automatisch mit.");
            }

            // Arbeitsverzeichnis im User-Temp
            string workDir = Path.Combine(AppPaths.GetUserTempRoot(), "pipeline_" + Guid.NewGuid().ToString("N"));
            // A fresh GUID-named directory per call keeps concurrent or repeated exports from
            // overwriting each other's intermediate files.
            Directory.CreateDirectory(workDir);

            string ciiXmlPath = Path.Combine(workDir, "invoice-cii.xml");
            string pdfaPath   = Path.Combine(workDir, "invoice-pdfa1b.pdf");

            // The finally block removes the work directory whether the export succeeds or throws,
            // so intermediate XML and PDF never persist.
            try
            {
                // CII-XML schreiben
                InvoiceCiiExporter.ExportSimpleXml(invoice, ciiXmlPath);

                // Word → PDF/A-1b (Word-Interop)
                WordInteropConverter.Convert(wordSourcePath, pdfaPath);

                // ──────────────────────────────────────────────────────────
                // One-shot ZUGFeRD-Embedding via Mustang combine
                // ──────────────────────────────────────────────────────────
                // Mustang liest das PDF, bettet das XML ein und schreibt das
                // Ziel-PDF — erfolgreich oder komplett abgelehnt.

                var combine = MustangInvoker.Combine(pdfaPath, ciiXmlPath, outputPdfPath);
                // A failed combine is turned into one exception carrying the detail plus trimmed
                // stderr and stdout, each omitted when empty.
                if (!combine.Ok)
                {
                    // Falls back to a generic text when no error message was reported.
                    string detail = combine.ErrorMessage ?? "Mustang lieferte einen Fehler.";
                    string stderrSnippet = TruncateForDialog(combine.Stderr, 400);
                    string stdoutSnippet = TruncateForDialog(combine.Stdout, 400);
                    throw new InvalidOperationException(
                        $"Die ZUGFeRD-PDF konnte nicht erzeugt werden.\n\n" +
                        $"Schritt: Mustang combine\n" +
                        $"Detail: {detail}" +
                        (string.IsNullOrEmpty(stderrSnippet) ? "" : "\n\nMustang stderr:\n" + stderrSnippet) +
                        (string.IsNullOrEmpty(stdoutSnippet) ? "" : "\n\nMustang stdout:\n" + stdoutSnippet));
                }

                // A reported success is still checked against the file system, because the caller
                // expects the target file to exist afterwards.
                if (!File.Exists(outputPdfPath))
                {
                    throw new InvalidOperationException(
                        "Die ZUGFeRD-PDF konnte nicht erzeugt werden — Mustang meldete Erfolg, " +
                        "aber die Zieldatei wurde nicht angelegt.");
                }
            }
            finally
            {
                // Deletion failures, such as a file still locked, are swallowed so they never hide
                // the real export result or exception.
                try
                {
                    if (Directory.Exists(workDir))
                        Directory.Delete(workDir, recursive: true);
                }
                catch
                {
                    // Cleanup ist best-effort
                }
            }
        }

        /// <summary>
        /// Kürzt Mustang-Stderr/Stdout auf einen darstellbaren Snippet (max. maxChars Zeichen),
        /// damit die Fehlermeldung im MessageBox nicht ausufert.
        /// </summary>
        private static string TruncateForDialog(string? text, int maxChars)
        {
            // Null, empty or whitespace-only output yields an empty string, which the caller uses
            // to omit that section entirely.
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            string trimmed = text.Trim();
            // For example, with maxChars 400 a 1000-character text becomes its first 400
            // characters plus " …".
            if (trimmed.Length > maxChars)
                return trimmed.Substring(0, maxChars) + " …";
            return trimmed;
        }
    }
}
