using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tab2bill.Services;

namespace tab2bill.Windows;

/// <summary>
/// Checks an exported eRechnung with Mustang and shows the report. Where Mustang cannot run, the
/// reason and the offline findings of InvoiceXmlAnalyzer are shown instead.
/// </summary>
public class ValidationResultDialog : Window
{
    /// <summary>
    /// Null until the caller passes a file or one is picked. BuildUi reads it once to choose the
    /// button's visibility and the file text.
    /// </summary>
    private string? _filePath;
    private TextBlock _txtFile = null!;
    private Button _btnPickFile = null!;
    private StackPanel _pnlReport = null!;

    /// <summary>
    /// Cancelled when the dialog closes, which kills a Mustang run still going.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// filePath may be null. A check starts on load only when validateOnOpen is set and a path is
    /// given. A non-blank exportSuccessMessage is shown as a green banner above the file row.
    /// </summary>
    public ValidationResultDialog(string? filePath, bool validateOnOpen, string? exportSuccessMessage)
    {
        // Must be set before BuildUi, which reads it for the pick button and the file text.
        _filePath = filePath;

        Title = "eRechnung prüfen";
        Width = 760;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        BuildUi(exportSuccessMessage);

        Closed += (_, _) => _cts.Cancel();
        // Without a file nothing starts here; picking one starts the check.
        if (validateOnOpen && filePath is { } path)
            Loaded += async (_, _) => await RunValidationAsync(path);
    }

    private void BuildUi(string? exportSuccessMessage)
    {
        var root = new DockPanel { Margin = new Thickness(12) };

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // IsCancel closes the dialog on Escape too; closing cancels a running check.
        footer.Children.Add(new Button { Content = "Schließen", Width = 130, Height = 34, IsCancel = true });
        // Docked children are placed in the order they are added. Footer and header go first so
        // the report, added last, fills the rest.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var header = new StackPanel();
        if (!string.IsNullOrWhiteSpace(exportSuccessMessage))
        {
            header.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xF4, 0xEA)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock { Text = "✔  " + exportSuccessMessage, TextWrapping = TextWrapping.Wrap }
            });
        }

        var fileRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The pick button is only offered when the caller had no file to check.
        _btnPickFile = new Button
        {
            Content = "Datei auswählen …",
            Width = 150,
            Height = 30,
            Margin = new Thickness(10, 0, 0, 0),
            Visibility = _filePath == null ? Visibility.Visible : Visibility.Collapsed
        };
        _btnPickFile.Click += BtnPickFile_Click;
        DockPanel.SetDock(_btnPickFile, Dock.Right);
        fileRow.Children.Add(_btnPickFile);
        _txtFile = new TextBlock
        {
            Text = _filePath ?? "Keine Datei gewählt. Bitte eine XRechnung (.xml) oder ZUGFeRD-PDF (.pdf) auswählen.",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        fileRow.Children.Add(_txtFile);
        header.Children.Add(fileRow);

        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        _pnlReport = new StackPanel();
        // Added last without a dock, so it fills the space between header and footer.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _pnlReport
        });

        Content = root;
    }

    /// <summary>
    /// Cancelling the file dialog keeps the current file and report unchanged.
    /// </summary>
    private async void BtnPickFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "eRechnung zur Prüfung auswählen",
            Filter = "eRechnungen (*.xml;*.pdf)|*.xml;*.pdf"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        _filePath = dlg.FileName;
        _txtFile.Text = _filePath;
        await RunValidationAsync(_filePath);
    }

    private async Task RunValidationAsync(string path)
    {
        // Disabled while a check runs, so a second run cannot start and write into the same panel.
        // It is enabled again only if the dialog is still open.
        _btnPickFile.IsEnabled = false;
        _pnlReport.Children.Clear();
        // Placeholder only; it is cleared again once the run ends.
        AddLine("Prüfung mit Mustang läuft … Das kann bis zu zwei Minuten dauern.", FontWeights.Normal, Brushes.DimGray);

        // Taken before the background run so the check after the await sees a close that happened
        // meanwhile.
        var token = _cts.Token;
        MustangValidationReport? report = null;
        string? reason = null;
        InvoiceXmlAnalyzer.AnalysisReport? offline = null;
        // Java detection and the Mustang run both block, so everything runs off the UI thread.
        await Task.Run(() =>
        {
            // Without a Java runtime, Validate is called only for its ErrorMessage, which becomes
            // the shown reason.
            if (!MustangInvoker.IsRuntimeReady())
                reason = MustangInvoker.Validate(path).ErrorMessage;
            else
            {
                report = MustangInvoker.ValidateStructured(path, token);
                if (report == null)
                    reason = "Mustang hat keinen auswertbaren Prüfbericht geliefert.";
            }

            // Runs in both failure paths, so offline is set whenever report is null. The
            // null-forgiving use below relies on this.
            if (report == null)
                offline = InvoiceXmlAnalyzer.AnalyzeFile(path);
        });

        // The dialog was closed while the check ran; there is nothing left to show.
        if (token.IsCancellationRequested)
            return;

        _pnlReport.Children.Clear();
        _btnPickFile.IsEnabled = true;

        if (report != null)
            ShowReport(report, path);
        else
            ShowOfflineReport(reason, offline!);
    }

    private void ShowReport(MustangValidationReport report, string path)
    {
        // Overall validity is shown first and decides the headline colour.
        AddLine(report.OverallValid ? "✔  Die eRechnung ist gültig." : "✖  Die eRechnung ist nicht gültig.",
            FontWeights.Bold, report.OverallValid ? Brushes.DarkGreen : Brushes.DarkRed);
        AddLine("XML-Teil: " + (report.XmlValid ? "gültig" : "ungültig"), FontWeights.Normal, Brushes.Black);
        // Mustang reports a plain XML file as PDF-valid, so the PDF part is only named for PDFs.
        AddLine("PDF-Teil: " + (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? "entfällt (XML-Datei)"
            : report.PdfValid ? "gültig (PDF/A-3)" : "ungültig"), FontWeights.Normal, Brushes.Black);

        if (report.Findings.Count == 0)
        {
            AddLine("Keine Befunde.", FontWeights.Normal, Brushes.Black);
            return;
        }

        AddLine($"Befunde ({report.Findings.Count}):", FontWeights.SemiBold, Brushes.Black);
        foreach (var finding in report.Findings)
        {
            var severity = finding.Severity switch
            {
                MustangSeverity.Error => "Fehler",
                MustangSeverity.Warning => "Warnung",
                _ => "Hinweis"
            };
            // The translator returns null for rules it does not know, and then Mustang's own
            // description is shown.
            var text = MustangFindingTranslator.GetGermanLabel(finding) ?? finding.Description;
            // Example: "[Fehler] BR-CO-15 – Brutto-Gesamtbetrag stimmt nicht". Without a rule id
            // the dash part is left out.
            var line = $"[{severity}] " + (string.IsNullOrWhiteSpace(finding.RuleId) ? "" : finding.RuleId + " – ") + text;
            if (!string.IsNullOrWhiteSpace(finding.Location))
                line += Environment.NewLine + "    Stelle: " + finding.Location;
            // Only errors are red; warnings and hints share dark goldenrod.
            AddLine(line, FontWeights.Normal, finding.Severity == MustangSeverity.Error ? Brushes.DarkRed : Brushes.DarkGoldenrod);
        }
    }

    private void ShowOfflineReport(string? reason, InvoiceXmlAnalyzer.AnalysisReport offline)
    {
        AddLine("Die vollständige Prüfung mit Mustang war nicht möglich: " + reason, FontWeights.SemiBold, Brushes.DarkOrange);
        AddLine($"Offline-Vorprüfung (Format: {offline.FormatLabel}):", FontWeights.SemiBold, Brushes.Black);

        if (offline.Findings.Count == 0)
        {
            AddLine("Keine Auffälligkeiten bei den geprüften Pflichtfeldern.", FontWeights.Normal, Brushes.DarkGreen);
            return;
        }

        foreach (var finding in offline.Findings)
            AddLine("• " + finding, FontWeights.Normal, Brushes.Black);
    }

    /// <summary>
    /// Appends one wrapped line to the report panel, with a small gap below it.
    /// </summary>
    private void AddLine(string text, FontWeight weight, Brush foreground)
    {
        _pnlReport.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = weight,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
    }
}
