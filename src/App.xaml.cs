using System.Windows;
using tab2bill.Services;
using tab2bill.Windows;

namespace tab2bill;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Register crash handlers first on the UI thread so any exception from
        // settings load / window construction below is captured.
        CrashHandlerService.Register(this);

        // Global tooltip delay/duration: show after 0.25s, stay visible 20s
        System.Windows.Controls.ToolTipService.InitialShowDelayProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(250));
        System.Windows.Controls.ToolTipService.ShowDurationProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(20000));
        // Zero lets the next tooltip appear at once when the pointer moves between elements.
        System.Windows.Controls.ToolTipService.BetweenShowDelayProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(0));

        // Keep the app alive until MainWindow is explicitly closed
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // One-time guided setup wizard on first launch
        bool firstRun = AppSettingsService.IsFirstRun();
        if (firstRun)
        {
            // The wizard is the only window at this point, so without the explicit shutdown mode
            // set above, closing it would end the app before the main window opens.
            var wizard = new SetupWizardDialog();
            wizard.ShowDialog();
        }

        var mainWindow = new MainWindow(firstRun);
        mainWindow.Show();
        // This must be assigned before switching to OnMainWindowClose, which watches this
        // property.
        MainWindow = mainWindow;

        // Switch back to normal shutdown behaviour now that the main window exists
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // One-time first-run welcome/onboarding overlay.
        if (AppSettingsService.IsOnboardingPending())
        {
            // Queued at Loaded priority so the dialog opens only after the main window has shown
            // and laid out, letting it be owned by that window.
            mainWindow.Dispatcher.BeginInvoke(
                new System.Action(() =>
                {
                    var dlg = new OnboardingDialog { Owner = mainWindow };
                    dlg.ShowDialog();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
