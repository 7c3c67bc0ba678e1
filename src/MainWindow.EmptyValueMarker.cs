/*
 * Substitutes a fixed marker for null, empty or whitespace-only text so blank values stay visible,
 * and returns any other string unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using DocumentFormat.OpenXml.Packaging;
using PDFtoImage;
using SkiaSharp;
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Services;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        internal static string ValueOrEmptyMarker(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(leer)" : value;
        }
    }
}
