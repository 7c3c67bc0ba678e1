using System.Windows;
using System.Windows.Controls;
using tab2bill.Helpers;

namespace tab2bill.Windows;

/// <summary>
/// Edits the buyer reference (BT-10): a Leitweg-ID, order or delivery number.
/// </summary>
public class BuyerReferenceEditorWindow : Window
{
    private TextBox _txtBuyerReference = null!;

    /// <summary>
    /// The trimmed entry, or null when the box was left blank. Read only after ShowDialog returned
    /// true.
    /// </summary>
    public string? ResultValue { get; private set; }

    public BuyerReferenceEditorWindow(string? currentBuyerReference)
    {
        Title = "Käuferreferenz / Leitweg-ID";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        BuildUi(currentBuyerReference);
    }

    private void BuildUi(string? currentBuyerReference)
    {
        var panel = new StackPanel { Margin = new Thickness(16), Width = 440 };

        panel.Children.Add(new TextBlock
        {
            Text = HelpTexts.BuyerReference,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        _txtBuyerReference = new TextBox
        {
            Text = currentBuyerReference ?? string.Empty,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(_txtBuyerReference);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var btnOk = new Button { Content = "Übernehmen", Width = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        btnOk.Click += (_, _) =>
        {
            var text = _txtBuyerReference.Text.Trim();
            ResultValue = text.Length == 0 ? null : text;
            DialogResult = true;
        };
        var btnCancel = new Button { Content = "Abbrechen", Width = 110, Height = 32, IsCancel = true };

        buttonPanel.Children.Add(btnOk);
        buttonPanel.Children.Add(btnCancel);
        panel.Children.Add(buttonPanel);

        Content = panel;
    }
}
