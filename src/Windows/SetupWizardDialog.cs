/*
 * Shows a first-run window where the user types or browses to a storage folder. On confirmation it
 * checks that folder and stores it in the application settings. The constructor sets the window
 * properties and then calls BuildUi, which builds the whole layout in code and creates the path
 * text box kept in _txtDataPath. Both click handlers read or write that box. ChooseFolder and
 * CheckDataFolder are static and use no instance state. Settings are written only after
 * CheckDataFolder succeeds, and the settings cache is cleared right after saving.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using tab2bill.Services;

namespace tab2bill.Windows
{
    /// <summary>
    /// Einmal-Dialog für die Erstinstallation: Speicherordner festlegen und Einrichtung abschließen.
    /// </summary>
    public sealed class SetupWizardDialog : Window
    {
        /// <summary>
        /// Set to null! because BuildUi, called from the constructor, assigns it before any click
        /// handler can run; the handlers still guard against null.
        /// </summary>
        private TextBox _txtDataPath = null!;

        // ── Konstruktor ────────────────────────────────────────────────────────

        public SetupWizardDialog()
        {
            Title = "tab2bill – Einrichtung";
            Width = 720;
            Height = 520;
            // With NoResize the window keeps the fixed 720 by 520 size set above, so the layout
            // below is arranged for that area only.
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF8, 0xFA));

            // BuildUi must run here, before the window is shown, so that _txtDataPath and both
            // button handlers exist before the user can click anything.
            BuildUi();
        }

        // ── UI aufbauen ────────────────────────────────────────────────────────

        private void BuildUi()
        {
            // Header and footer rows size to their content, and the star row in the middle takes
            // all remaining height, so the footer sits at the bottom of the fixed-height window.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Inhalt
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Fußleiste

            // ── Header ────────────────────────────────────────────────────────
            var header = new Border
            {
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(0x05, 0x34, 0x5D), 0.0),
                        new GradientStop(Color.FromRgb(0x0C, 0x5B, 0x91), 0.5),
                        new GradientStop(Color.FromRgb(0x05, 0x34, 0x5D), 1.0),
                    },
                    new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5)),
                Padding = new Thickness(24, 16, 24, 16),
            };

            var headerContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // The pack URI loads the image from the application's own resources, so the PNG must
            // be included in the build as a resource, not copied as a loose file.
            var logo = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/tab2bill_logo.png")),
                Height = 32,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true,
                Margin = new Thickness(0, 0, 16, 0),
            };

            var titlePanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "Willkommen bei tab2bill",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
            });
            // The subtitle uses white with alpha 200 of 255, about 78 percent opacity, so it reads
            // dimmer than the white title above it.
            titlePanel.Children.Add(new TextBlock
            {
                Text = "Kurze Einrichtung – dauert nur eine Minute",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            });

            headerContent.Children.Add(logo);
            headerContent.Children.Add(titlePanel);
            header.Child = headerContent;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ── Inhalt ────────────────────────────────────────────────────────
            var content = new StackPanel { Margin = new Thickness(40, 32, 40, 24) };
            // One brush instance is shared by both heading text blocks, so they stay the same
            // color.
            var headingBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x20, 0x30, 0x3A));

            content.Children.Add(new TextBlock
            {
                Text = "Wo sollen Vorlagen und Stammdaten gespeichert werden?",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = headingBrush,
                Margin = new Thickness(0, 0, 0, 10),
            });

            content.Children.Add(new TextBlock
            {
                Text = "tab2bill speichert Ihre Vorlagen und Stammdaten in dem Ordner, " +
                       "den Sie hier festlegen. Das kann ein Ordner auf diesem PC sein " +
                       "oder ein Netzlaufwerk – dann können mehrere Personen oder Geräte " +
                       "dieselben Daten nutzen.",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x75, 0x7F)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 28),
            });

            content.Children.Add(new TextBlock
            {
                Text = "Speicherordner:",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = headingBrush,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // Pfad-Zeile: TextBox + Durchsuchen-Button
            var pathRow = new Grid();
            // Column 0 takes all remaining width for the text box, column 1 is an empty 10-unit
            // gap, and column 2 sizes itself to the browse button.
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The text starts as the default path from AppSettingsService, so clicking the finish
            // button without any edits stores that default.
            _txtDataPath = new TextBox
            {
                Height = 36,
                Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 13,
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xD6, 0xE0, 0xE5)),
                BorderThickness = new Thickness(1),
                Text = AppSettingsService.GetDefaultDataPath(),
            };
            Grid.SetColumn(_txtDataPath, 0);
            pathRow.Children.Add(_txtDataPath);

            var btnBrowse = new Button
            {
                Content = "Durchsuchen …",
                Height = 36,
                Padding = new Thickness(14, 0, 14, 0),
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xD6, 0xE0, 0xE5)),
                BorderThickness = new Thickness(1),
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The browse handler replaces the text only when a folder was actually picked, so
            // typed text survives a cancelled dialog.
            btnBrowse.Click += BtnBrowse_Click;
            Grid.SetColumn(btnBrowse, 2);
            pathRow.Children.Add(btnBrowse);

            content.Children.Add(pathRow);

            // The escaped backslashes display as C:\Daten\tab2bill and \\Server\Freigabe\tab2bill,
            // one local and one network path example.
            content.Children.Add(new TextBlock
            {
                Text = "Beispiele:  C:\\Daten\\tab2bill   oder   \\\\Server\\Freigabe\\tab2bill",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0xA5, 0xAF)),
                Margin = new Thickness(0, 6, 0, 0),
            });

            var hint = new Border
            {
                Margin = new Thickness(0, 28, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xF7, 0xF9)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x97, 0x9F)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Child = new TextBlock
                {
                    Text = "💡  Sie können den Speicherort jederzeit über die Einstellungen ändern. " +
                           "Bereits angelegte Daten werden dabei nicht automatisch verschoben.",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x5A, 0x64)),
                },
            };
            content.Children.Add(hint);

            Grid.SetRow(content, 1);
            root.Children.Add(content);

            // ── Fußleiste ──────────────────────────────────────────────────────
            var footer = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xEE, 0xF3)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xE0, 0xE5)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12),
            };

            var footerGrid = new Grid();
            // The star column pushes the auto-sized button in column 1 to the right edge of the
            // footer.
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No column is set, so this label falls into column 0 by default.
            footerGrid.Children.Add(new TextBlock
            {
                Text = "Schritt 1 von 1",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x75, 0x7F)),
            });

            var btnNext = new Button
            {
                Content = "Fertig & Starten",
                Width = 140,
                Height = 34,
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(0x00, 0x6E, 0x74), 0.0),
                        new GradientStop(Color.FromRgb(0x00, 0x97, 0x9F), 1.0),
                    },
                    new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The whole confirmation path starts here: trim, check, save, then close.
            btnNext.Click += BtnNext_Click;
            Grid.SetColumn(btnNext, 1);
            footerGrid.Children.Add(btnNext);

            footer.Child = footerGrid;
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            Content = root;
        }

        // ── Ereignisse ─────────────────────────────────────────────────────────

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the picker was cancelled. An empty string, returned for a bare
            // root, is still written into the box.
            var dir = ChooseFolder();
            if (dir != null && _txtDataPath != null)
                _txtDataPath.Text = dir;
        }

        /// <summary>
        /// Shared with AppSettingsDialog: returns the chosen folder, or null when the dialog was
        /// cancelled.
        /// </summary>
        internal static string? ChooseFolder()
        {
            // Ordnerauswahl über OpenFileDialog: der Dateiname ist ein Platzhalter,
            // übernommen wird nur das gewählte Verzeichnis.
            var dlg = new OpenFileDialog
            {
                Title = "Speicherordner auswählen",
                CheckFileExists = false,
                CheckPathExists = false,
                FileName = "Ordner auswählen",
                Filter = "Ordner|*.nofile",
                ValidateNames = false,
            };

            // ShowDialog returns a nullable bool, and only true counts as a choice; false and null
            // both end up as null here.
            if (dlg.ShowDialog() != true)
                return null;

            // The file name is only a placeholder, so its parent directory is the folder the
            // user browsed to. Picking "C:\Ordner auswählen" yields "C:\". GetDirectoryName
            // returns null for a bare root, which leaves the field empty; CheckDataFolder then
            // rejects it.
            return System.IO.Path.GetDirectoryName(dlg.FileName) ?? "";
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Trimming turns " C:\Daten " into "C:\Daten" and turns whitespace-only input into "",
            // which CheckDataFolder then rejects.
            var path = _txtDataPath?.Text?.Trim() ?? "";

            if (!CheckDataFolder(path))
                return;

            // The existing settings are loaded and only two fields are changed, so every other
            // stored setting is written back as it was loaded.
            var cfg = AppSettingsService.Load();
            cfg.DataPath = path;
            // SetupCompleted is set only on this path, after the folder check passed, so a dialog
            // closed any other way leaves the flag unchanged.
            cfg.SetupCompleted = true;
            AppSettingsService.Save(cfg);
            // Clearing the cache after Save makes later reads load the newly written settings
            // instead of a copy cached before this dialog.
            AppSettingsService.InvalidateCache();

            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return true. The early return above leaves the dialog open instead.
            DialogResult = true;
        }

        /// <summary>
        /// Shared with AppSettingsDialog: creates or finds the folder and tells the user when that
        /// fails.
        /// </summary>
        internal static bool CheckDataFolder(string path)
        {
            // Empty or whitespace-only paths are caught here with a warning, before any
            // file-system call is made.
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(
                    "Bitte geben Sie einen Speicherordner an.",
                    "Ordner fehlt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            try
            {
                // CreateDirectory creates every missing level of the path and does nothing when
                // the folder already exists, so an existing folder passes this check as well.
                Directory.CreateDirectory(path);
            }
            catch
            {
                // Any failure (invalid characters, missing rights, unreachable share) lands here.
                // The calling dialog stays open and saves nothing, so the user can correct the
                // path.
                MessageBox.Show(
                    $"Der Ordner\n\n{path}\n\nkonnte nicht erstellt oder gefunden werden.\n\n" +
                    "Bitte prüfen Sie den Pfad und Ihre Zugriffsrechte.",
                    "Ordner nicht erreichbar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Reached only when CreateDirectory threw nothing, meaning the folder now exists at
            // the given path.
            return true;
        }
    }
}
