/*
 * Edits a copy of a template definition in a modal WPF dialog whose controls are all built in
 * code. The constructor clones the incoming model, builds three sections (general data, allowed
 * bank accounts, per-field source settings) and then fills them from the clone, the master data
 * and the field catalog, so BuildUi must run before LoadDataIntoUi. Controls created for each
 * field are kept in dictionaries keyed by field key. On save, BtnSave_Click reads them back for
 * every catalog field, writes only non-default settings into the clone and hands it out through
 * ResultModel. Cancelling leaves ResultModel as an empty new model and never touches the caller's
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tab2bill.Models;
using tab2bill.Models.MasterData;
using tab2bill.Services;

namespace tab2bill.Windows
{
    /// <summary>
    /// Each control field initialized with null! is assigned during BuildUi, which the constructor
    /// calls before any code reads them.
    /// </summary>
    public class TemplateDefinitionEditorWindow : Window
    {
        /// <summary>
        /// Starts as a blank model, so a cancelled or closed dialog yields an empty definition.
        /// BtnSave_Click replaces it with the edited clone just before setting DialogResult.
        /// </summary>
        public TemplateDefinitionModel ResultModel { get; private set; } = new TemplateDefinitionModel();

        /// <summary>
        /// Working copy produced by CloneTemplate. All edits land here, so the caller's template
        /// and its lists stay unchanged until the caller takes ResultModel.
        /// </summary>
        private readonly TemplateDefinitionModel _model;
        /// <summary>
        /// Used only to fill the parent-template list. The template being edited is filtered out by
        /// Id, so it cannot be picked as its own parent.
        /// </summary>
        private readonly List<TemplateDefinitionModel> _allTemplates;
        private readonly MasterDataModel _masterData;
        /// <summary>
        /// Supplies the field groups and field definitions. Both the row builder and the save loop
        /// query it, so a field it lists that has no row still passes through the save loop with
        /// default values.
        /// </summary>
        private readonly InvoiceFieldCatalogService _fieldCatalogService = new InvoiceFieldCatalogService();

        private TextBox _txtName = null!;
        private TextBox _txtDescription = null!;
        private ComboBox _cmbParentTemplate = null!;
        private ComboBox _cmbPaymentTerms = null!;
        private StackPanel _pnlBankAccountChecks = null!;
        private StackPanel _pnlFieldSettings = null!;
        private CheckBox _chkIsActive = null!;

        /// <summary>
        /// Pairs each bank-account check box with its account, so saving can map checked boxes
        /// straight back to account Ids.
        /// </summary>
        private readonly List<(CheckBox CheckBox, BankAccountModel Account)> _bankAccountChecks = new();
        /// <summary>
        /// The three dictionaries are keyed by catalog field key and rebuilt by
        /// BuildFieldSettingsRows. A key that appears in more than one group keeps only the
        /// controls of its last row, because the indexer overwrites.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _fieldSourceBoxes = new();
        private readonly Dictionary<string, ComboBox> _fieldRuleBoxes = new();
        private readonly Dictionary<string, TextBox> _fieldFixedValueBoxes = new();

        public TemplateDefinitionEditorWindow(
            TemplateDefinitionModel model,
            List<TemplateDefinitionModel> allTemplates,
            MasterDataModel masterData)
        {
            // Null inputs become empty objects, so the rest of the window can dereference them
            // without checks.
            _model = CloneTemplate(model ?? new TemplateDefinitionModel());
            _allTemplates = allTemplates ?? new List<TemplateDefinitionModel>();
            _masterData = masterData ?? new MasterDataModel();

            Title = "Vorlagen-Definition";
            Width = 1100;
            Height = 820;
            MinWidth = 900;
            MinHeight = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Order matters: BuildUi creates the controls that LoadDataIntoUi writes into.
            BuildUi();
            LoadDataIntoUi();
        }

        private void BuildUi()
        {
            // The footer is docked to the bottom before the scroll area is added. The scroll area,
            // as the last child, then fills the remaining space and the buttons stay visible.
            var root = new DockPanel { Margin = new Thickness(12) };

            // --- Footer ---
            var footerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // IsDefault lets Enter trigger saving. The cancel button has IsCancel, so Escape or a
            // click closes the dialog with a false result without running the save handler.
            var btnSave = new Button { Content = "Speichern", Width = 130, Height = 34, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            btnSave.Click += BtnSave_Click;

            var btnCancel = new Button { Content = "Abbrechen", Width = 130, Height = 34, IsCancel = true };

            footerPanel.Children.Add(btnSave);
            footerPanel.Children.Add(btnCancel);
            DockPanel.SetDock(footerPanel, Dock.Bottom);
            root.Children.Add(footerPanel);

            // --- Scroll-Inhalt mit drei Bereichen ---
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // The nested field-settings ScrollViewer would otherwise take wheel events over its
            // area. Handling the tunneling preview event here, on the outer viewer first, scrolls
            // the whole page instead. An upward notch reporting Delta 120 lowers the offset by
            // 120.
            scroll.PreviewMouseWheel += (_, e) =>
            {
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
                e.Handled = true;
            };

            var content = new StackPanel();
            scroll.Content = content;

            // The sections stack top to bottom in this order inside the single outer scroll area.
            content.Children.Add(BuildGeneralSection());
            content.Children.Add(BuildBankAccountsSection());
            content.Children.Add(BuildFieldSettingsSection());

            root.Children.Add(scroll);
            Content = root;
        }

        private UIElement BuildGeneralSection()
        {
            var group = new GroupBox
            {
                Header = "Allgemein",
                Margin = new Thickness(0, 0, 0, 12)
            };

            var grid = new Grid { Margin = new Thickness(10) };
            // Five auto-height rows hold name, description, parent template, payment term and the
            // active flag. The label column is fixed at 220 and the input column takes the rest.
            for (var i = 0; i < 5; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _txtName = AddRow(grid, 0, "Vorlagenname");
            _txtDescription = AddRow(grid, 1, "Beschreibung");

            // The parent row uses AddLabel plus its own container rather than AddComboRow, because
            // the combo box carries a wrapped hint beneath it.
            AddLabel(grid, 2, "Elternvorlage");
            _cmbParentTemplate = new ComboBox { MinWidth = 220, Margin = new Thickness(0, 0, 0, 4) };

            var parentTemplateContainer = new StackPanel();
            parentTemplateContainer.Children.Add(_cmbParentTemplate);
            parentTemplateContainer.Children.Add(new TextBlock
            {
                Text = "Optional: Wählen Sie eine Vorlage, von der diese Einstellungen erbt. Felder ohne eigene Einstellung übernehmen automatisch den Wert der Elternvorlage.",
                FontSize = 11,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            Grid.SetRow(parentTemplateContainer, 2);
            Grid.SetColumn(parentTemplateContainer, 1);
            grid.Children.Add(parentTemplateContainer);

            _cmbPaymentTerms = AddComboRow(grid, 3, "Standard-Zahlungsbedingung");

            _chkIsActive = new CheckBox
            {
                Content = "Vorlage aktiv",
                Margin = new Thickness(0, 6, 0, 4)
            };
            Grid.SetRow(_chkIsActive, 4);
            Grid.SetColumn(_chkIsActive, 1);
            grid.Children.Add(_chkIsActive);

            group.Content = grid;
            return group;
        }

        /// <summary>
        /// Top alignment keeps the label level with the first control of a taller cell, such as the
        /// parent combo box with its hint. AddRow centres its label instead.
        /// </summary>
        private static void AddLabel(Grid grid, int row, string text)
        {
            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 10, 8)
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
        }

        /// <summary>
        /// Only the frame and an empty panel are built here. LoadDataIntoUi fills
        /// _pnlBankAccountChecks once the master data is known.
        /// </summary>
        private UIElement BuildBankAccountsSection()
        {
            var group = new GroupBox
            {
                Header = "Erlaubte Bankkonten",
                Margin = new Thickness(0, 0, 0, 12)
            };

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock
            {
                Text = "Wenn kein Konto angehakt ist, sind alle gepflegten Bankkonten für diese Vorlage erlaubt.",
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            });

            _pnlBankAccountChecks = new StackPanel();
            panel.Children.Add(_pnlBankAccountChecks);

            group.Content = panel;
            return group;
        }

        /// <summary>
        /// Erklaert die sechs Feldquellen-Optionen (Mapping, Stammdaten, Regel,
        /// Festwert, Manuell, (keine)) in kurzer, klarer Sprache.
        /// </summary>
        private static UIElement BuildSourceLegend()
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(240, 246, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(180, 210, 230)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Was bedeuten die Feldquellen?",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Each tuple is a label and its explanation, rendered below as a two-column row whose
            // label column is fixed at 90.
            var entries = new[]
            {
                ("Mapping",
                 "tab2bill liest den Wert automatisch aus der geladenen Word- oder PDF-Datei aus. Die genaue Stelle haben Sie beim Vorlage-Anlegen mit einem Rahmen markiert."),
                ("Stammdaten",
                 "Der Wert kommt aus den hinterlegten Stammdaten \u2013 z. B. Ihr Firmenname oder Ihre Bankverbindung. Einmal gepflegt, wird er bei jeder Rechnung automatisch verwendet."),
                ("Regel",
                 "tab2bill berechnet oder ermittelt den Wert selbst \u2013 z. B. den Steuerbetrag aus den Rechnungspositionen oder das heutige Datum. Regeln werden von der App bereitgestellt, Sie m\u00fcssen nichts eingeben."),
                ("Festwert",
                 "Sie legen einen fixen Text fest, der bei jeder Rechnung dieser Vorlage unver\u00e4ndert \u00fcbernommen wird \u2013 z. B. eine immer gleiche Zahlungsbedingung oder ein W\u00e4hrungsk\u00fcrzel."),
                ("Manuell",
                 "Das Feld wird beim Erstellen einer Rechnung jedes Mal abgefragt. Sinnvoll f\u00fcr Werte, die von Rechnung zu Rechnung variieren und weder im Dokument noch in den Stammdaten stehen."),
                ("(keine)",
                 "Das Feld wird beim Export ignoriert und nicht in die eRechnung geschrieben.")
            };

            foreach (var (label, description) in entries)
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var labelText = new TextBlock
                {
                    Text = label,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 90, 140))
                };
                Grid.SetColumn(labelText, 0);
                row.Children.Add(labelText);

                var descText = new TextBlock
                {
                    Text = description,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(60, 72, 80))
                };
                Grid.SetColumn(descText, 1);
                row.Children.Add(descText);

                panel.Children.Add(row);
            }

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Builds the legend and an empty panel; BuildFieldSettingsRows adds the field rows later.
        /// The legend is docked on top, so the scroll viewer, added last, fills what remains.
        /// </summary>
        private UIElement BuildFieldSettingsSection()
        {
            var group = new GroupBox
            {
                Header = "Feldquellen / Regeln",
                Margin = new Thickness(0, 0, 0, 12)
            };

            var dock = new DockPanel { Margin = new Thickness(10) };

            var legend = BuildSourceLegend();
            DockPanel.SetDock(legend, Dock.Top);
            dock.Children.Add(legend);

            var fieldScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            _pnlFieldSettings = new StackPanel();
            fieldScroll.Content = _pnlFieldSettings;
            dock.Children.Add(fieldScroll);

            group.Content = dock;
            return group;
        }

        private void LoadDataIntoUi()
        {
            // Plain values come first. Each combo box below gets its item list before
            // SelectedValue, so the stored Id is matched against the Id property of the items.
            _txtName.Text = _model.Name;
            _txtDescription.Text = _model.Description;
            _chkIsActive.IsChecked = _model.IsActive;

            // A leading entry with a null Id stands for no parent. Saving turns that selection
            // into a null ParentTemplateId.
            var templateItems = new List<TemplateComboItem>
            {
                new()
                {
                    Id = null,
                    DisplayName = "(keine)"
                }
            };

            // Other templates, sorted by name, with the current one excluded by Id.
            templateItems.AddRange(_allTemplates
                .Where(x => x.Id != _model.Id)
                .OrderBy(x => x.Name)
                .Select(x => new TemplateComboItem
                {
                    Id = x.Id,
                    DisplayName = x.Name
                }));

            _cmbParentTemplate.ItemsSource = templateItems;
            _cmbParentTemplate.DisplayMemberPath = nameof(TemplateComboItem.DisplayName);
            _cmbParentTemplate.SelectedValuePath = nameof(TemplateComboItem.Id);
            // SelectedValuePath is Id, so assigning the stored Guid selects the item whose Id
            // equals it.
            _cmbParentTemplate.SelectedValue = _model.ParentTemplateId;

            // Same pattern as the parent list: a null-Id "(keine)" entry followed by the
            // master-data payment terms sorted by name.
            var paymentTermItems = new List<PaymentTermsComboItem>
            {
                new()
                {
                    Id = null,
                    DisplayName = "(keine)"
                }
            };

            paymentTermItems.AddRange(_masterData.PaymentTerms
                .OrderBy(x => x.Name)
                .Select(x => new PaymentTermsComboItem
                {
                    Id = x.Id,
                    DisplayName = x.Name
                }));

            _cmbPaymentTerms.ItemsSource = paymentTermItems;
            _cmbPaymentTerms.DisplayMemberPath = nameof(PaymentTermsComboItem.DisplayName);
            _cmbPaymentTerms.SelectedValuePath = nameof(PaymentTermsComboItem.Id);
            _cmbPaymentTerms.SelectedValue = _model.DefaultPaymentTermsId;

            // Both the pair list and the panel are cleared, so a repeated load does not leave
            // duplicate check boxes behind.
            _bankAccountChecks.Clear();
            _pnlBankAccountChecks.Children.Clear();

            // With no accounts only a grey note is shown and _bankAccountChecks stays empty, so
            // saving writes an empty AllowedBankAccountIds list.
            if (_masterData.BankAccounts.Count == 0)
            {
                _pnlBankAccountChecks.Children.Add(new TextBlock
                {
                    Text = "Noch keine Bankkonten in den Stammdaten hinterlegt.",
                    Foreground = Brushes.Gray,
                    FontStyle = FontStyles.Italic
                });
            }
            else
            {
                foreach (var account in _masterData.BankAccounts)
                {
                    // The label falls back to the IBAN when the account name is blank. The box
                    // starts checked when the account's Id is already in the model's allowed list.
                    var chk = new CheckBox
                    {
                        Content = string.IsNullOrWhiteSpace(account.AccountName) ? account.IBAN : account.AccountName,
                        Margin = new Thickness(0, 4, 0, 4),
                        IsChecked = _model.AllowedBankAccountIds.Contains(account.Id)
                    };

                    _bankAccountChecks.Add((chk, account));
                    _pnlBankAccountChecks.Children.Add(chk);
                }
            }

            // Field rows come last and read _model.FieldSettings to preselect each row.
            BuildFieldSettingsRows();
        }

        private void BuildFieldSettingsRows()
        {
            // Clearing the panel and the three dictionaries together keeps the dictionaries in
            // step with the visible rows.
            _pnlFieldSettings.Children.Clear();
            _fieldSourceBoxes.Clear();
            _fieldRuleBoxes.Clear();
            _fieldFixedValueBoxes.Clear();

            // Groups are shown by ascending SortOrder. A group with no fields gets neither a
            // separator nor a heading.
            var groups = _fieldCatalogService.GetGroups()
                .OrderBy(x => x.SortOrder)
                .ToList();

            foreach (var groupDef in groups)
            {
                var fields = _fieldCatalogService.GetFieldsForGroup(groupDef.Group);
                if (fields.Count == 0)
                    continue;

                _pnlFieldSettings.Children.Add(new Border
                {
                    Background = Brushes.Gainsboro,
                    Height = 1,
                    Margin = new Thickness(0, 10, 0, 10)
                });

                _pnlFieldSettings.Children.Add(new TextBlock
                {
                    Text = groupDef.DisplayName,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 8)
                });

                foreach (var field in fields)
                {
                    // These three keys get no row; payment terms and bank accounts have their own
                    // sections above. With no controls in the dictionaries, the save loop treats
                    // these fields as default and stores no setting for them.
                    if (field.FieldKey is "PaymentTerms" or "BankAccounts" or "DueText")
                        continue;

                    // The key match ignores case, so a stored setting for "customercountry" still
                    // preselects the CustomerCountry row. The dictionaries below use the catalog's
                    // exact key.
                    var existing = _model.FieldSettings.FirstOrDefault(x =>
                        string.Equals(x.FieldKey, field.FieldKey, StringComparison.OrdinalIgnoreCase));

                    // Four columns: label 230, source 180, rule 180, and the fixed value taking
                    // the rest.
                    var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    UIElement labelElement;
                    // A non-blank description adds a " (?)" marker after the name, whose tooltip
                    // shows the description wrapped at a width of 380. Without a description the
                    // plain name is the label.
                    if (!string.IsNullOrWhiteSpace(field.Description))
                    {
                        var labelPanel = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 10, 0)
                        };

                        labelPanel.Children.Add(new TextBlock
                        {
                            Text = field.DisplayName,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center
                        });

                        var helpIcon = new TextBlock
                        {
                            Text = " (?)",
                            FontSize = 11,
                            Foreground = new SolidColorBrush(Color.FromRgb(0, 110, 160)),
                            VerticalAlignment = VerticalAlignment.Center,
                            Cursor = System.Windows.Input.Cursors.Help,
                            ToolTip = new ToolTip
                            {
                                Content = new TextBlock
                                {
                                    Text = field.Description,
                                    MaxWidth = 380,
                                    TextWrapping = TextWrapping.Wrap,
                                    FontSize = 12,
                                    LineHeight = 18
                                }
                            }
                        };

                        labelPanel.Children.Add(helpIcon);
                        labelElement = labelPanel;
                    }
                    else
                    {
                        labelElement = new TextBlock
                        {
                            Text = field.DisplayName,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 10, 0),
                            TextWrapping = TextWrapping.Wrap
                        };
                    }

                    Grid.SetColumn(labelElement, 0);
                    row.Children.Add(labelElement);

                    // Preselects the stored source, or the value from GetDefaultSource when the
                    // field has no stored setting.
                    var cmbSource = new ComboBox
                    {
                        ItemsSource = BuildSourceOptions(field),
                        DisplayMemberPath = nameof(SourceOptionItem.DisplayName),
                        SelectedValuePath = nameof(SourceOptionItem.Value),
                        SelectedValue = existing?.SourceType ?? GetDefaultSource(field),
                        MinWidth = 160,
                        Margin = new Thickness(0, 0, 8, 0)
                    };

                    Grid.SetColumn(cmbSource, 1);
                    row.Children.Add(cmbSource);
                    _fieldSourceBoxes[field.FieldKey] = cmbSource;

                    // Starts at the stored rule or None. For every field except PerformanceDate,
                    // None is the only option BuildRuleOptions offers.
                    var cmbRule = new ComboBox
                    {
                        ItemsSource = BuildRuleOptions(field),
                        DisplayMemberPath = nameof(RuleOptionItem.DisplayName),
                        SelectedValuePath = nameof(RuleOptionItem.Value),
                        SelectedValue = existing?.RuleType ?? TemplateRuleType.None,
                        MinWidth = 160,
                        Margin = new Thickness(0, 0, 8, 0)
                    };

                    Grid.SetColumn(cmbRule, 2);
                    row.Children.Add(cmbRule);
                    _fieldRuleBoxes[field.FieldKey] = cmbRule;

                    // Picking any real rule switches the source box to Rule, so rule and source
                    // agree when saved. The handler is attached after the initial SelectedValue is
                    // set, so loading does not fire it. Choosing None later leaves the source as
                    // it is.
                    cmbRule.SelectionChanged += (s, e) =>
                    {
                        if (cmbRule.SelectedValue is TemplateRuleType rule && rule != TemplateRuleType.None)
                        {
                            cmbSource.SelectedValue = TemplateFieldSourceType.Rule;
                        }
                    };

                    // CustomerCountry gets an editable country list in place of a plain text box.
                    // It starts empty when nothing is stored, so saving writes no setting for an
                    // untouched box and a child template keeps inheriting its parent's country.
                    if (field.FieldKey == "CustomerCountry")
                    {
                        // Editable, so a code missing from CountryCodes.All can still be typed;
                        // the stored fixed value is restored as text.
                        var cmb = new ComboBox
                        {
                            MinWidth   = 180,
                            IsEditable = true,
                            ItemsSource = CountryCodes.All,
                            Text       = existing?.FixedValue ?? string.Empty
                        };
                        Grid.SetColumn(cmb, 3);
                        row.Children.Add(cmb);

                        // Proxy-TextBox (unsichtbar), damit der Save-Code den Wert liest
                        var proxy = new TextBox { Visibility = Visibility.Collapsed, Text = cmb.Text };
                        // Selection changes cover picks from the list, and the routed TextChanged
                        // of the inner text box covers typing. Both copy the combo text into the
                        // proxy.
                        cmb.SelectionChanged += (_, _) => proxy.Text = cmb.Text;
                        cmb.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                            new TextChangedEventHandler((_, _) => proxy.Text = cmb.Text));
                        _fieldFixedValueBoxes[field.FieldKey] = proxy;
                    }
                    else
                    {
                        // Ordinary fields use a visible text box prefilled with the stored fixed
                        // value, or left empty.
                        var txtFixedValue = new TextBox
                        {
                            Text      = existing?.FixedValue ?? string.Empty,
                            MinWidth  = 180
                        };
                        Grid.SetColumn(txtFixedValue, 3);
                        row.Children.Add(txtFixedValue);
                        _fieldFixedValueBoxes[field.FieldKey] = txtFixedValue;
                    }

                    _pnlFieldSettings.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Writes the controls back into the cloned model. Name and description are trimmed. A
        /// "(keine)" choice or no selection gives a null Id, because as Guid? yields null for
        /// anything but a boxed Guid.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            _model.Name = _txtName.Text.Trim();
            _model.Description = _txtDescription.Text.Trim();
            _model.ParentTemplateId = _cmbParentTemplate.SelectedValue as Guid?;
            _model.DefaultPaymentTermsId = _cmbPaymentTerms.SelectedValue as Guid?;
            _model.IsActive = _chkIsActive.IsChecked == true;

            // Only checked accounts are kept. An empty list stands for all accounts, as the
            // section's hint states.
            _model.AllowedBankAccountIds = _bankAccountChecks
                .Where(x => x.CheckBox.IsChecked == true)
                .Select(x => x.Account.Id)
                .ToList();

            // Settings are rebuilt from scratch, so old entries, including ones for keys the
            // catalog does not list, are dropped.
            _model.FieldSettings.Clear();
            foreach (var field in _fieldCatalogService.GetFields())
            {
                // A field without a row, or with an empty source box, counts as its default
                // source. Missing rule and fixed-value controls count as None and an empty string.
                var sourceType = _fieldSourceBoxes.TryGetValue(field.FieldKey, out var sourceBox)
                    ? sourceBox.SelectedValue as TemplateFieldSourceType? ?? GetDefaultSource(field)
                    : GetDefaultSource(field);

                var ruleType = _fieldRuleBoxes.TryGetValue(field.FieldKey, out var ruleBox)
                    ? ruleBox.SelectedValue as TemplateRuleType? ?? TemplateRuleType.None
                    : TemplateRuleType.None;

                var fixedValue = _fieldFixedValueBoxes.TryGetValue(field.FieldKey, out var fixedValueBox)
                    ? fixedValueBox.Text.Trim()
                    : string.Empty;

                // Only settings that differ from the defaults are stored. A field defaulting to
                // Mapping, left on Mapping with rule None and blank text, gets no entry. Switching
                // it to Manual, or typing " EUR " (trimmed to "EUR"), adds one. A missing entry
                // leaves the field to the parent template, as the hint under the parent box says.
                if (sourceType != GetDefaultSource(field) || ruleType != TemplateRuleType.None || !string.IsNullOrWhiteSpace(fixedValue))
                {
                    _model.FieldSettings.Add(new TemplateFieldSettingModel
                    {
                        FieldKey = field.FieldKey,
                        SourceType = sourceType,
                        RuleType = ruleType,
                        FixedValue = fixedValue
                    });
                }
            }

            // The clone becomes the result. Setting DialogResult to true closes a window opened
            // with ShowDialog and returns true to the caller.
            ResultModel = _model;
            DialogResult = true;
        }

        /// <summary>
        /// All lists are copied into new lists, the settings with new objects, so edits to the copy
        /// never reach the caller's instances; the mapping objects, which this window never edits,
        /// are shared.
        /// </summary>
        private static TemplateDefinitionModel CloneTemplate(TemplateDefinitionModel source)
        {
            // MasterDataId and the mappings are carried over even though no control edits them, so
            // they reach ResultModel unchanged.
            return new TemplateDefinitionModel
            {
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                ParentTemplateId = source.ParentTemplateId,
                MasterDataId = source.MasterDataId,
                DefaultPaymentTermsId = source.DefaultPaymentTermsId,
                AllowedBankAccountIds = new List<Guid>(source.AllowedBankAccountIds),
                FieldSettings = source.FieldSettings.Select(x => new TemplateFieldSettingModel
                {
                    Id = x.Id,
                    FieldKey = x.FieldKey,
                    SourceType = x.SourceType,
                    RuleType = x.RuleType,
                    FixedValue = x.FixedValue
                }).ToList(),
                FieldMappings = new List<InvoiceFieldMapping>(source.FieldMappings),
                TableMappings = new List<InvoiceTableMapping>(source.TableMappings),
                IsActive = source.IsActive
            };
        }

        /// <summary>
        /// Places a centred label in column 0 and a text box in column 1 of the given row, and
        /// returns the box so its text can be read later.
        /// </summary>
        private static TextBox AddRow(Grid grid, int row, string label)
        {
            var labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 8)
            };

            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            var txt = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 220
            };

            Grid.SetRow(txt, row);
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);

            return txt;
        }

        /// <summary>
        /// Items and selection for the returned combo box are assigned later by LoadDataIntoUi.
        /// </summary>
        private static ComboBox AddComboRow(Grid grid, int row, string label)
        {
            var labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 8)
            };

            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            var combo = new ComboBox
            {
                Margin = new Thickness(0, 0, 0, 8),
                MinWidth = 220
            };

            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            grid.Children.Add(combo);

            return combo;
        }

        /// <summary>
        /// Master data wins when the catalog marks the field that way; every other field defaults
        /// to Mapping. The save loop compares against this same value, so changing it changes which
        /// settings count as non-default.
        /// </summary>
        private static TemplateFieldSourceType GetDefaultSource(InvoiceFieldDefinitionModel field)
        {
            if (field.ComesFromMasterDataByDefault)
                return TemplateFieldSourceType.MasterData;

            return TemplateFieldSourceType.Mapping;
        }

        /// <summary>
        /// Options appear in a fixed order, Mapping, Stammdaten, Festwert, Regel, Manuell, each
        /// only when the field allows it. A field that allows none gets a single entry for its
        /// default source, labelled with the enum name.
        /// </summary>
        private static List<SourceOptionItem> BuildSourceOptions(InvoiceFieldDefinitionModel field)
        {
            var items = new List<SourceOptionItem>();

            if (field.AllowMapping)
            {
                items.Add(new SourceOptionItem
                {
                    Value = TemplateFieldSourceType.Mapping,
                    DisplayName = "Mapping"
                });
            }

            // Stammdaten is offered for master-data fields and also for the keys Supplier,
            // PaymentTerms and BankAccounts, whatever the catalog flag says.
            if (field.ComesFromMasterDataByDefault ||
                field.FieldKey == "Supplier" ||
                field.FieldKey == "PaymentTerms" ||
                field.FieldKey == "BankAccounts")
            {
                items.Add(new SourceOptionItem
                {
                    Value = TemplateFieldSourceType.MasterData,
                    DisplayName = "Stammdaten"
                });
            }

            if (field.AllowFixedValue)
            {
                items.Add(new SourceOptionItem
                {
                    Value = TemplateFieldSourceType.FixedValue,
                    DisplayName = "Festwert"
                });
            }

            if (field.AllowTemplateRule)
            {
                items.Add(new SourceOptionItem
                {
                    Value = TemplateFieldSourceType.Rule,
                    DisplayName = "Regel"
                });
            }

            if (field.AllowManualEditInInvoiceMode)
            {
                items.Add(new SourceOptionItem
                {
                    Value = TemplateFieldSourceType.Manual,
                    DisplayName = "Manuell"
                });
            }

            if (items.Count == 0)
            {
                items.Add(new SourceOptionItem
                {
                    Value = GetDefaultSource(field),
                    DisplayName = GetDefaultSource(field).ToString()
                });
            }

            // GroupBy keeps the first item for each source value in first-seen order, so no source
            // is offered twice.
            return items
                .GroupBy(x => x.Value)
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>
        /// Every field gets "(keine)" first; only PerformanceDate adds the rule labelled
        /// "Leistungsdatum = Rechnungsdatum".
        /// </summary>
        private static List<RuleOptionItem> BuildRuleOptions(InvoiceFieldDefinitionModel field)
        {
            var items = new List<RuleOptionItem>
            {
                new RuleOptionItem
                {
                    Value = TemplateRuleType.None,
                    DisplayName = "(keine)"
                }
            };

            if (field.FieldKey == "PerformanceDate")
            {
                items.Add(new RuleOptionItem
                {
                    Value = TemplateRuleType.PerformanceDateEqualsInvoiceDate,
                    DisplayName = "Leistungsdatum = Rechnungsdatum"
                });
            }

            return items;
        }

        /// <summary>
        /// Display items for the combo boxes. SelectedValuePath points at Id or Value and
        /// DisplayMemberPath at DisplayName. The nullable Id lets the "(keine)" entry carry null.
        /// </summary>
        private sealed class TemplateComboItem
        {
            public Guid? Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        private sealed class PaymentTermsComboItem
        {
            public Guid? Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        private sealed class SourceOptionItem
        {
            public TemplateFieldSourceType Value { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        private sealed class RuleOptionItem
        {
            public TemplateRuleType Value { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }
    }
}
