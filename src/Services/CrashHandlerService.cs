/*
 * Unhandled exceptions from the WPF dispatcher, from other threads and from unobserved tasks all
 * go into one handler. That handler builds a text report, appends it to the crash log, shows a
 * CrashDialog and then ends the process with exit code 1. Nothing is caught until Register has
 * hooked the three events. A shared flag lets only the first exception through. If building the
 * report or writing the log fails, the dialog is still shown. If the dialog itself fails, the
 * runtime ends the process with FailFast.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using tab2bill.Helpers;
using tab2bill.Windows;

namespace tab2bill.Services
{
    /// <summary>
    /// Faengt Laufzeit-Ausnahmen ab, zeigt dem Nutzer einen verstaendlichen,
    /// kopierbaren Fehlerdialog in der Fachsprache und verhindert einen
    /// schlagartigen Programmabsturz. Das vollstaendige Fehlerprotokoll
    /// wird nach <see cref="AppPaths.GetCrashLogPath"/> geschrieben, damit
    /// Fehler nach der Veroeffentlichung reproduzierbar untersucht werden
    /// koennen.
    /// </summary>
    public static class CrashHandlerService
    {
        /// <summary>
        /// 0 while idle; the first HandleException sets it to 1 and nothing resets it, because the
        /// process ends after handling.
        /// </summary>
        private static int _handlingInFlight;

        public static void Register(Application app)
        {
            // The dispatcher event covers the UI thread, the AppDomain event covers other threads,
            // and the TaskScheduler event covers faulted tasks whose exception was never read,
            // raised when such a task is finalized.
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
        }

        private static void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // Standardverhalten unterbinden - sonst beendet WPF die Anwendung hart.
            e.Handled = true;
            HandleException(e.Exception, "UI-Thread (Dispatcher)");
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; a value that is not an Exception is wrapped so
            // the report still has a message built from its ToString.
            var exception = e.ExceptionObject as Exception
                            ?? new Exception("Unbekannter Fehler: " + e.ExceptionObject?.ToString());

            HandleException(exception, "Worker-Thread (AppDomain)");
        }

        private static void OnTaskSchedulerUnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            // Nicht beobachtete Task-Ausnahmen bewusst zur Kenntnis nehmen.
            e.SetObserved();
            // e.Exception is an AggregateException; the report follows InnerException, which for
            // an AggregateException is its first inner exception.
            HandleException(e.Exception, "Hintergrund-Task (TaskScheduler)");
        }

        /// <summary>
        /// Interlocked.Exchange sets the flag to 1 and returns the old value in one atomic step, so
        /// only the first caller continues; a second exception from another thread, or from inside
        /// the dialog, sees 1 and returns.
        /// </summary>
        private static void HandleException(Exception ex, string source)
        {
            // Schutz gegen Endlosschleifen, falls der Fehlerdialog selbst faehrt.
            if (Interlocked.Exchange(ref _handlingInFlight, 1) != 0)
                return;

            // Stays empty when BuildReport throws, so the dialog still opens, just without report
            // text.
            string report = "";
            try
            {
                report = BuildReport(ex, source);
                TryWriteLog(report);
            }
            catch
            {
                // Fehlerprotokoll darf den Absturz-Dialog nicht blockieren.
            }

            try
            {
                ShowDialogSafe(ex, source, report);
            }
            catch
            {
                // Plan C - unangenehmer, aber besser als eine Endlosschleife:
                // Runtime ordentlich beenden, damit Windows den Vorgang kennt.
                Environment.FailFast(
                    "tab2bill konnte nach einem Fehler nicht mehr geordnet beenden.",
                    ex);
            }

            // Reached once the dialog closes; because the dispatcher event was marked handled, the
            // process would otherwise keep running after the crash.
            Environment.Exit(1);
        }

        private static void ShowDialogSafe(Exception ex, string source, string report)
        {
            var app = Application.Current;
            // Calls from worker threads and the task finalizer are moved to the UI thread, because
            // a WPF window must be created on the dispatcher's thread; Invoke blocks until the
            // dialog closes. Without an Application the dialog opens on the current thread.
            if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => ShowDialogCore(ex, source, report));
                return;
            }

            ShowDialogCore(ex, source, report);
        }

        private static void ShowDialogCore(Exception ex, string source, string report)
        {
            var dialog = new CrashDialog(ex, source, report);

            var owner = Application.Current?.MainWindow;
            // The main window is only used as owner when it is loaded and visible, because WPF
            // rejects as owner a window that has not been shown.
            if (owner != null && owner.IsLoaded && owner.IsVisible)
                dialog.Owner = owner;

            dialog.ShowDialog();
        }

        // ------------------------------------------------------------------
        // Protokoll
        // ------------------------------------------------------------------

        /// <summary>
        /// The program's version as the crash report and the About dialog show it.
        /// </summary>
        internal static string GetAppVersion()
        {
            var asm = Assembly.GetExecutingAssembly();
            return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? asm.GetName().Version?.ToString()
                   ?? "unbekannt";
        }

        private static string BuildReport(Exception ex, string source)
        {
            var version = GetAppVersion();

            var sb = new StringBuilder();
            sb.AppendLine("===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====");
            sb.AppendLine("App:     tab2bill " + version);
            sb.AppendLine("OS:      " + Environment.OSVersion.ToString()
                + " (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + ")");
            sb.AppendLine(".NET:    " + Environment.Version.ToString());
            sb.AppendLine("Source:  " + source);
            sb.AppendLine();
            AppendException(sb, ex, depth: 0);
            return sb.ToString();
        }

        private static void AppendException(StringBuilder sb, Exception ex, int depth)
        {
            // Depth 0 has no prefix, depth 1 gets two spaces and an arrow, depth 2 gets four
            // spaces and an arrow, so nested causes are indented.
            string indent = depth == 0 ? "" : new string(' ', depth * 2) + "↳ ";
            sb.AppendLine(indent + "Exception: " + ex.GetType().FullName);
            sb.AppendLine(indent + "Message:   " + ex.Message);

            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine(indent + "Stack:");
                // Splitting on '\n' and trimming '\r' handles CRLF stack traces without leaving
                // stray carriage returns in the log.
                foreach (var line in ex.StackTrace.Split('\n'))
                {
                    sb.AppendLine(indent + "  " + line.TrimEnd('\r'));
                }
            }

            if (ex.InnerException != null)
            {
                sb.AppendLine();
                // Recursion walks the InnerException chain, one indent level per inner exception,
                // until it reaches an exception without one.
                AppendException(sb, ex.InnerException, depth + 1);
            }
        }

        private static void TryWriteLog(string report)
        {
            // AppendAllText creates the file if it is missing and otherwise appends, so earlier
            // crash reports stay in the file, separated by a blank line; an exception here is
            // caught in HandleException.
            System.IO.File.AppendAllText(
                AppPaths.GetCrashLogPath(),
                report + Environment.NewLine + Environment.NewLine,
                Encoding.UTF8);
        }
    }
}
