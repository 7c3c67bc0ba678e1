/*
 * Converts a DOCX file to PDF/A-1b by driving an installed Microsoft Word through COM late
 * binding. IsAvailable only checks that the Word ProgID is registered. Convert validates the paths
 * and removes any old target file. It then starts a hidden Word instance, opens the document
 * read-only and exports it. Its finally block closes and releases whatever COM objects were
 * created. COM errors are wrapped in InvalidOperationException, and success is confirmed only by
 * the output file existing afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace tab2bill.Services
{
    /// <summary>
    /// Fallback-Konverter: steuert Microsoft Word per COM-Interop (Late Binding).
    /// Öffnet die DOCX und exportiert sie mit <c>Document.ExportAsFixedFormat</c> im PDF-Format
    /// mit aktivierter ISO-19005-1-Konformität (PDF/A-1b). Word wird über die
    /// ProgID <c>Word.Application</c> angesprochen, so dass keine Abhängigkeit zu spezifischen
    /// Office-Versionen konfiguriert werden muss.
    /// </summary>
    public static class WordInteropConverter
    {
        // WdExportFormat
        private const int WdExportFormatPdf = 17;

        // WdExportOptimizeFor
        private const int WdExportOptimizeForPrint = 0;

        // WdExportRange
        private const int WdExportAllDocument = 0;

        // WdExportItem
        private const int WdExportDocumentContent = 0;

        // WdExportCreateBookmarks
        private const int WdExportCreateNoBookmarks = 0;

        // WdAlertLevel
        private const int WdAlertsNone = 0;

        // MsoAutomationSecurity
        private const int MsoAutomationSecurityForceDisable = 3;

        /// <summary>
        /// Prüft über die Registrierung, ob die Word-ProgID vorhanden ist.
        /// </summary>
        public static bool IsAvailable()
        {
            // This is a registry lookup only; Word is not started, so true does not guarantee that
            // Convert will succeed.
            try
            {
                // GetTypeFromProgID returns null for an unregistered ProgID, and any exception
                // during the lookup also counts as unavailable.
                return Type.GetTypeFromProgID("Word.Application") != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Konvertiert die DOCX in eine PDF/A-1b-Datei.
        /// </summary>
        public static void Convert(string docxPath, string pdfA1bOutputPath)
        {
            // A blank path and a nonexistent file both raise FileNotFoundException.
            if (string.IsNullOrWhiteSpace(docxPath) || !File.Exists(docxPath))
                throw new FileNotFoundException("Word-Quelldatei nicht gefunden.", docxPath);
            if (string.IsNullOrWhiteSpace(pdfA1bOutputPath))
                throw new ArgumentException("Zielpfad für PDF/A-1b fehlt.", nameof(pdfA1bOutputPath));

            // For a bare file name GetDirectoryName yields an empty string, so no directory is
            // created and the current directory is used.
            string? outDir = Path.GetDirectoryName(pdfA1bOutputPath);
            if (!string.IsNullOrWhiteSpace(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Deleting first ensures that the File.Exists check at the end reflects this run's
            // export and not a leftover file.
            if (File.Exists(pdfA1bOutputPath))
            {
                try { File.Delete(pdfA1bOutputPath); }
                catch (IOException ioEx)
                {
                    throw new InvalidOperationException(
                        $"Bestehende Ziel-PDF \"{pdfA1bOutputPath}\" konnte nicht überschrieben werden " +
                        $"(möglicherweise in einem anderen Programm geöffnet). Details: {ioEx.Message}", ioEx);
                }
            }

            // Word receives absolute paths, so the result does not depend on the working directory
            // of the Word process.
            string docxFullPath = Path.GetFullPath(docxPath);
            string pdfFullPath = Path.GetFullPath(pdfA1bOutputPath);

            var wordType = Type.GetTypeFromProgID("Word.Application")
                ?? throw new InvalidOperationException("Microsoft Word ist auf diesem Computer nicht installiert oder nicht registriert.");

            // These are declared outside the try so that finally can clean up whatever was created
            // before a failure.
            dynamic? word = null;
            dynamic? doc = null;
            try
            {
                word = Activator.CreateInstance(wordType)
                    ?? throw new InvalidOperationException("Word.Application konnte nicht instanziert werden.");

                // Hintergrundbetrieb: unsichtbar + ohne Alerts + Macros sperren.
                word.Visible = false;
                word.DisplayAlerts = WdAlertsNone;
                // Word may reject this setting; the failure is ignored so the conversion still
                // proceeds.
                try { word.AutomationSecurity = MsoAutomationSecurityForceDisable; } catch { }

                // ConfirmConversions = false, ReadOnly = true: Dokument nicht versehentlich ändern.
                doc = word.Documents.Open(docxFullPath, false, true);

                // Export als PDF ohne Lesezeichen, mit Dokumenteigenschaften, Struktur-Tags,
                // Bitmap-Ersatz für fehlende Schriften und ISO-19005-1-Konformität (PDF/A-1b).
                doc.ExportAsFixedFormat(
                    pdfFullPath,
                    WdExportFormatPdf,
                    false,
                    WdExportOptimizeForPrint,
                    WdExportAllDocument,
                    0,
                    0,
                    WdExportDocumentContent,
                    true,
                    true,
                    WdExportCreateNoBookmarks,
                    true,
                    true,
                    true);
                // Setting doc to null after a successful close keeps finally from closing it a
                // second time.
                doc.Close(false);
                doc = null;
            }
            catch (COMException cEx)
            {
                // Only COMException is wrapped; other exceptions propagate unchanged, and finally
                // runs in every case.
                throw new InvalidOperationException("Word-Konvertierung fehlgeschlagen: " + cEx.Message, cEx);
            }
            finally
            {
                // This is reached with an open document only when the export or close failed; the
                // document is closed without saving.
                if (doc != null)
                {
                    try { doc.Close(false); } catch { }
                    try { Marshal.ReleaseComObject(doc); } catch { }
                }
                if (word != null)
                {
                    // Each cleanup step has its own try, so a failing Quit still lets the release
                    // and collection run.
                    try { word.Quit(); } catch { }
                    try { Marshal.ReleaseComObject(word); } catch { }
                }
                // Two collect-and-finalize passes release the runtime wrappers left by
                // intermediate dynamic calls, such as the Documents collection, so the Word
                // process can exit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // A call to ExportAsFixedFormat that returns without error does not prove a file was
            // written, so the original path is checked here.
            if (!File.Exists(pdfA1bOutputPath))
                throw new InvalidOperationException("Word hat keine PDF-Ausgabedatei erzeugt. Bitte das Quell-Dokument prüfen.");
        }
    }
}
