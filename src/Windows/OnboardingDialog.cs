using System.Windows;
using System.Windows.Controls;
using tab2bill.Helpers;
using tab2bill.Services;

namespace tab2bill.Windows;

/// <summary>
/// Introduces the steps of the program once; App opens it while onboarding is pending.
/// </summary>
public class OnboardingDialog : Window
{
    public OnboardingDialog()
    {
        Title = "Willkommen bei tab2bill";
        Width = 620;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(16) };

        var intro = new TextBlock
        {
            Text = "So kommen Sie zu Ihrer eRechnung: Stammdaten einmal eintragen, eine Vorlage mappen, " +
                   "die eRechnung erstellen, exportieren und prüfen.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var btnClose = new Button
        {
            Content = "Los geht's",
            Width = 130,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            IsDefault = true,
            IsCancel = true
        };
        DockPanel.SetDock(btnClose, Dock.Bottom);
        root.Children.Add(btnClose);

        // The steps in order, in the wording of the help texts.
        var steps = new StackPanel();
        var number = 1;
        foreach (var text in new[] { HelpTexts.MasterData, HelpTexts.WorkflowMode, HelpTexts.ExportFormat, HelpTexts.Validation })
        {
            steps.Children.Add(new Border
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock { Text = number++ + ". " + text, TextWrapping = TextWrapping.Wrap }
            });
        }
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = steps });

        Content = root;
    }

    /// <summary>
    /// However the dialog is closed, the introduction counts as seen and is not shown again.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        var settings = AppSettingsService.Load();
        settings.OnboardingCompleted = true;
        AppSettingsService.Save(settings);
        base.OnClosed(e);
    }
}
