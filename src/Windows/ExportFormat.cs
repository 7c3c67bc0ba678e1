/*
 * Declares the export choice with two members, ZugferdPdf and XRechnungCii.
 */
using Microsoft.Win32;
using SkiaSharp;
using PDFtoImage;
using System.Windows;
using System.Windows.Controls;
using tab2bill.Exports;
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;

namespace tab2bill.Windows
{
    /// <summary>
    /// ZugferdPdf is first, so it is the default value.
    /// </summary>
    public enum ExportFormat { ZugferdPdf, XRechnungCii }
}
