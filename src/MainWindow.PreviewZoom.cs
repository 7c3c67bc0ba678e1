/*
 * Drives the zoom of the PDF preview. Buttons and Ctrl+wheel go through ChangeZoom, which steps
 * and clamps _zoomFactor; fit-to-width derives the factor from the viewport width instead. Both
 * end in ApplyZoom, which sizes the image, overlay and page surface, then updates the percent
 * label and redraws the overlay. _fitToWidthEnabled is the shared mode flag: manual zoom and reset
 * clear it, the fit button sets it, and while it is set each resize refits the page. Nothing is
 * resized until _pdfBitmapSource is loaded. Status texts describe which document state the preview
 * is in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using tab2bill.Helpers;

namespace tab2bill
{
    public partial class MainWindow
    {
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ChangeZoom(-ZoomStep);
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ChangeZoom(ZoomStep);
        }

        /// <summary>
        /// The flag is cleared so a later resize does not replace 100 % with a fitted value; with
        /// no bitmap loaded the factor is still set and ApplyZoom simply returns.
        /// </summary>
        private void BtnZoomReset_Click(object sender, RoutedEventArgs e)
        {
            _fitToWidthEnabled = false;
            _zoomFactor = 1.0;
            ApplyZoom();
        }

        private void BtnFitWidth_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set even without a loaded bitmap, so fitting is already the mode once a
            // PDF appears.
            _fitToWidthEnabled = true;
            FitPreviewToWidth();
        }

        private void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Refits on every resize, but only while fit-to-width mode is on.
            if (_fitToWidthEnabled && _pdfBitmapSource != null)
            {
                FitPreviewToWidth();
            }
        }

        private void MappingScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // A wheel notch usually reports 120, so the list moves that many units; rolling
                // toward the user gives a negative delta and scrolls down. Handled stops the event
                // from also reaching outer handlers.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the event stays unhandled so the preview scrolls normally.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            e.Handled = true;
            // Each wheel event is one step; only the sign of Delta sets the direction.
            ChangeZoom(e.Delta > 0 ? ZoomStep : -ZoomStep);
        }

        /// <summary>
        /// Does nothing until a PDF bitmap is loaded. Any manual zoom ends fit-to-width mode, and
        /// the factor is clamped to MinZoom..MaxZoom.
        /// </summary>
        private void ChangeZoom(double delta)
        {
            if (_pdfBitmapSource == null)
            {
                return;
            }

            _fitToWidthEnabled = false;
            // Clamping after the addition means a step past a limit lands exactly on MinZoom or
            // MaxZoom.
            _zoomFactor = Math.Clamp(_zoomFactor + delta, MinZoom, MaxZoom);
            ApplyZoom();
        }

        /// <summary>
        /// Example: viewport 840 and base width 800 leave 800 after the 40 margin, giving factor
        /// 1.0; a viewport of 100 is floored to 120, giving 0.15 before clamping to MinZoom.
        /// </summary>
        private void FitPreviewToWidth()
        {
            if (_pdfBitmapSource == null || _pdfBaseWidth <= 0)
            {
                return;
            }

            var viewportWidth = PreviewScrollViewer.ViewportWidth;
            // ViewportWidth can still be 0 before layout, so ActualWidth serves as fallback; if
            // both are 0 the factor is left unchanged.
            if (viewportWidth <= 0)
            {
                viewportWidth = PreviewScrollViewer.ActualWidth;
            }

            if (viewportWidth <= 0)
            {
                return;
            }

            var availableWidth = Math.Max(120.0, viewportWidth - 40.0);
            _zoomFactor = Math.Clamp(availableWidth / _pdfBaseWidth, MinZoom, MaxZoom);
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            if (_pdfBitmapSource == null)
            {
                return;
            }

            // Image, overlay canvas and page surface all get the same size so frames drawn on the
            // overlay line up with the page; the overlay is redrawn last so it sees the new size.
            var width = _pdfBaseWidth * _zoomFactor;
            var height = _pdfBaseHeight * _zoomFactor;

            PdfPreviewImage.Width = width;
            PdfPreviewImage.Height = height;
            PreviewOverlayCanvas.Width = width;
            PreviewOverlayCanvas.Height = height;
            PreviewPageSurface.Width = width;
            PreviewPageSurface.Height = height;
            PreviewEmptyState.Visibility = Visibility.Collapsed;

            UpdateZoomText();
            RedrawOverlay();
        }

        private void UpdateZoomText()
        {
            // Shows a whole percent, e.g. a factor of 0.75 shows "75 %".
            TxtZoomValue.Text = $"{Math.Round(_zoomFactor * 100.0):0} %";
        }

        private void UpdatePreviewModeText()
        {
            // Three states in priority order: PDF loaded, else Word blocks present, else nothing
            // loaded; each text depends on template mode.
            var isTemplateMode = IsUseTemplateMode();

            if (HasPdfPreview())
            {
                TxtPreviewMode.Text = isTemplateMode
                    ? "Aktive Vorschau: PDF zur Kontrolle"
                    : "Aktive Vorschau: PDF mit Auswahlrahmen";
                TxtPreviewHint.Text = isTemplateMode
                    ? "Die Vorschau dient nur zur Kontrolle. Im Rechnungsmodus sind keine Auswahlrahmen aktiv."
                    : "Links Feld wählen, rechts Bereich markieren. Die Vorschau zeigt jetzt alle PDF-Seiten untereinander.";
                return;
            }

            // A null result or null Blocks list falls through to the nothing-loaded state.
            if (_currentWordReadResult?.Blocks != null && _currentWordReadResult.Blocks.Count > 0)
            {
                TxtPreviewMode.Text = "Word geladen, PDF noch nicht geladen";
                TxtPreviewHint.Text = isTemplateMode
                    ? "Die Rechnungsdaten sind bereits übernommen. Für die visuelle Kontrolle fehlt nur noch das PDF."
                    : "Das Mapping basiert intern bereits auf den Word-Kandidaten. Für die visuelle Bereichsauswahl fehlt nur noch das PDF.";
                return;
            }

            TxtPreviewMode.Text = "Noch kein Dokument geladen.";
            TxtPreviewHint.Text = isTemplateMode
                ? "Bitte zuerst eine Rechnung laden. Danach werden die übernommenen Werte links strukturiert zur Prüfung angezeigt."
                : "Bitte zuerst eine Word-Datei und optional zusätzlich eine PDF-Datei laden.";
        }
    }
}
