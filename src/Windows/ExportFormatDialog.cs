using System.Windows;
using System.Windows.Controls;

namespace tab2bill.Windows;

/// <summary>
/// Lets the user choose the export target. The ZUGFeRD PDF is built from the Word source, so it
/// can only be chosen when the caller reports that the source file exists.
/// </summary>
public class ExportFormatDialog : Window
{
    private RadioButton _rbZugferdPdf = null!;

    /// <summary>
    /// Read by the caller only after ShowDialog returned true.
    /// </summary>
    public ExportFormat SelectedFormat { get; private set; } = ExportFormat.XRechnungCii;

    public ExportFormatDialog(bool wordSourceAvailable)
    {
        Title = "Exportformat wählen";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        BuildUi(wordSourceAvailable);
    }

    private void BuildUi(bool wordSourceAvailable)
    {
        var panel = new StackPanel { Margin = new Thickness(16), Width = 440 };

        panel.Children.Add(new TextBlock
        {
            Text = "In welchem Format soll die eRechnung gespeichert werden?",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // Without a Word source the PDF option stays visible but disabled, and the XML option is
        // preselected instead.
        _rbZugferdPdf = new RadioButton
        {
            Content = "ZUGFeRD-PDF (PDF/A-3 mit eingebetteter XRechnung)",
            GroupName = "ExportFormat",
            IsEnabled = wordSourceAvailable,
            IsChecked = wordSourceAvailable,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var rbXRechnungCii = new RadioButton
        {
            Content = "XRechnung (CII-XML)",
            GroupName = "ExportFormat",
            IsChecked = !wordSourceAvailable,
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(_rbZugferdPdf);
        panel.Children.Add(rbXRechnungCii);

        if (!wordSourceAvailable)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Die ZUGFeRD-PDF wird aus dem Word-Dokument erzeugt. Bitte zuerst die .docx-Rechnung laden.",
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.DimGray,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var btnOk = new Button { Content = "Exportieren", Width = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        btnOk.Click += (_, _) =>
        {
            SelectedFormat = _rbZugferdPdf.IsChecked == true ? ExportFormat.ZugferdPdf : ExportFormat.XRechnungCii;
            DialogResult = true;
        };
        var btnCancel = new Button { Content = "Abbrechen", Width = 110, Height = 32, IsCancel = true };

        buttonPanel.Children.Add(btnOk);
        buttonPanel.Children.Add(btnCancel);
        panel.Children.Add(buttonPanel);

        Content = panel;
    }
}
