using System.Windows;
using System.Windows.Controls;
using tab2bill.Helpers;

namespace tab2bill.Windows;

/// <summary>
/// Shown by CrashHandlerService after the crash log was written; the program ends once it closes.
/// It reads no settings and uses no services, because it can open before the main window exists.
/// </summary>
public class CrashDialog : Window
{
    public CrashDialog(Exception ex, string source, string report)
    {
        Title = "tab2bill – Unerwarteter Fehler";
        Width = 720;
        Height = 520;
        // There may be no owner yet, so the dialog centers on the screen.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel { Margin = new Thickness(16) };

        var intro = new TextBlock
        {
            Text = "tab2bill ist auf einen unerwarteten Fehler gestoßen und muss beendet werden.\n" +
                   "Nicht gespeicherte Änderungen gehen dabei verloren.\n\n" +
                   "Der Fehlerbericht unten lässt sich markieren und kopieren (Strg+A, Strg+C).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var btnClose = new Button { Content = "Schließen", Width = 130, Height = 34, IsDefault = true, IsCancel = true };
        DockPanel.SetDock(btnClose, Dock.Right);
        footer.Children.Add(btnClose);
        footer.Children.Add(new TextBlock
        {
            Text = "Fehlerprotokoll: " + AppPaths.GetCrashLogPath(),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // The report is empty when building it failed; the exception text is shown instead.
        root.Children.Add(new TextBox
        {
            Text = string.IsNullOrEmpty(report) ? "Source:  " + source + "\n\n" + ex : report,
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        Content = root;
    }
}
