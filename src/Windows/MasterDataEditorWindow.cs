/*
 * Modal WPF dialog that edits master data: the supplier's address and tax identity, a list of bank
 * accounts and a list of payment terms. The constructor deep-copies the incoming model into
 * _model, builds every control in code and then fills them from that copy. Bank accounts and
 * payment terms are edited in child dialogs on per-item clones, and the result replaces the entry
 * in _model when the child returns true. Supplier text fields are written back only in
 * BtnSave_Click, which publishes _model as ResultModel. Choosing a tax-exemption preset fills the
 * reason, code and category controls, except while LoadDataIntoUi sets the preset itself.
 */
using System.Windows;
using System.Windows.Controls;
using tab2bill.Helpers;
using tab2bill.Models.MasterData;

namespace tab2bill.Windows;

/// <summary>
/// Dialog window whose result is read from ResultModel after ShowDialog returns true; Cancel or
/// Escape produce no result.
/// </summary>
public class MasterDataEditorWindow : Window
{
    /// <summary>
    /// Working copy made by CloneModel. The list buttons change it immediately, while supplier
    /// fields reach it only on save, so cancelling leaves the caller's objects as they were.
    /// </summary>
    private readonly MasterDataModel _model;

    /// <summary>
    /// Each control field is assigned inside BuildSupplierSection, BuildBankAccountsSection or
    /// BuildPaymentTermsSection; the null! initialisers are valid only because the constructor runs
    /// BuildUi before anything reads them.
    /// </summary>
    private TextBox _txtSupplierName = null!;
    private TextBox _txtRegistrationName = null!;
    private TextBox _txtStreet = null!;
    private TextBox _txtHouseNumber = null!;
    private TextBox _txtPostalCode = null!;
    private TextBox _txtCity = null!;
    private TextBox _txtCountry = null!;
    private TextBox _txtVatId = null!;
    private TextBox _txtTaxNumber = null!;
    private TextBox _txtEmail = null!;
    private TextBox _txtPhone = null!;
    private TextBox _txtElectronicAddress = null!;
    /// <summary>
    /// Preset combo whose items come from TaxExemptionPresets.All; its selection drives the three
    /// controls below it through CmbTaxExemptionPreset_SelectionChanged.
    /// </summary>
    private ComboBox _cmbTaxExemptionPreset = null!;
    private TextBox _txtTaxExemptionReason = null!;
    private TextBox _txtTaxExemptionReasonCode = null!;
    /// <summary>
    /// Holds TaxCategoryOption items; BtnSave_Click reads the selected item's Code, and
    /// SelectTaxCategoryCodeInCombo keeps it non-empty.
    /// </summary>
    private ComboBox _cmbTaxCategoryCode = null!;
    /// <summary>
    /// True only for the programmatic preset selection in LoadDataIntoUi, so the change handler
    /// does not replace stored reason texts with the preset's defaults.
    /// </summary>
    private bool _suppressTaxPresetSelection;

    // Steuerkategorie-Werte, die XRechnung BT-118 akzeptiert.
    private static readonly List<TaxCategoryOption> TaxCategoryCodeOptions = new()
    {
        new() { Code = "S",  DisplayName = "S  – Standard (normale MwSt 19 % / 7 %)" },
        new() { Code = "E",  DisplayName = "E  – Steuerbefreit (Kleinunternehmer, Heilberufe, Vermietung)" },
        new() { Code = "AE", DisplayName = "AE – Reverse Charge (Steuerschuldner: Empfänger)" },
        new() { Code = "K",  DisplayName = "K  – Innergemeinschaftliche Lieferung (EU, steuerfrei)" },
        new() { Code = "G",  DisplayName = "G  – Ausfuhrlieferung Drittland (steuerfrei)" },
        new() { Code = "O",  DisplayName = "O  – Außerhalb Geltungsbereich MwSt" },
        new() { Code = "Z",  DisplayName = "Z  – Null-Steuersatz" },
    };

    /// <summary>
    /// Item type for the category combo: Code is the value saved to Supplier.TaxCategoryCode,
    /// DisplayName is the text shown through DisplayMemberPath.
    /// </summary>
    private sealed class TaxCategoryOption
    {
        public string Code { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Both lists show the List instances in _model directly and are rebound by the Refresh methods
    /// after every add, edit or delete.
    /// </summary>
    private ListBox _lstBankAccounts = null!;
    private ListBox _lstPaymentTerms = null!;

    /// <summary>
    /// Starts as an empty model and is replaced by _model only in BtnSave_Click, so after a save it
    /// is the very instance this window edited.
    /// </summary>
    public MasterDataModel ResultModel { get; private set; } = new();

    /// <summary>
    /// A null argument is treated as an empty model, so the window always opens with a usable
    /// supplier and empty lists.
    /// </summary>
    public MasterDataEditorWindow(MasterDataModel model)
    {
        // Working on a clone means edits made before a cancel never reach the caller's model or
        // its bank-account and payment-term objects.
        _model = CloneModel(model ?? new MasterDataModel());

        Title = "Stammdaten pflegen";
        Width = 1050;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Order matters: BuildUi creates the controls that LoadDataIntoUi writes to; the other
        // order would dereference null fields.
        BuildUi();
        LoadDataIntoUi();
    }

    private void BuildUi()
    {
        // With LastChildFill the footer, docked to the bottom and added first, keeps its height
        // and the tab control, added last, takes the remaining space.
        var root = new DockPanel { LastChildFill = true };

        // Unten: Speichern/Abbrechen, links ausgerichtet wie auf den anderen Fenstern.
        var footer = new Border
        {
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10)
        };

        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };

        // IsCancel lets Escape or this button close the dialog with DialogResult false without any
        // handler, so none of the edits are copied to ResultModel.
        var btnCancel = new Button { Content = "Abbrechen", Width = 130, Height = 34, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var btnSave = new Button { Content = "Speichern", Width = 130, Height = 34 };
        // Saving runs only through this handler, which also sets DialogResult and so closes the
        // window.
        btnSave.Click += BtnSave_Click;

        footerButtons.Children.Add(btnCancel);
        footerButtons.Children.Add(btnSave);

        footer.Child = footerButtons;
        // The dock must be set before the footer is added so the DockPanel places it at the bottom
        // rather than filling.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Mitte: Tabs
        var tabControl = new TabControl { Margin = new Thickness(12, 12, 12, 0) };

        var tabSupplier = new TabItem
        {
            Header = "Absender / Rechnungssteller",
            Padding = new Thickness(10, 4, 10, 4)
        };
        // ScrollViewer verhindert, dass bei zu viel Inhalt oder hoher DPI
        // die letzten Zeilen den Footer überlappen. Das Padding hält die
        // Inhalte vom Tab-Rand fern.
        var supplierScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4),
        };
        // Only the supplier tab is wrapped in a ScrollViewer; the two list tabs rely on their
        // ListBox for scrolling.
        supplierScroll.Content = BuildSupplierSection();
        tabSupplier.Content = supplierScroll;

        var tabBankAccounts = new TabItem
        {
            Header = "Bankverbindungen",
            Padding = new Thickness(10, 4, 10, 4)
        };
        // Bank account tab content: buttons docked on top, with the list filling the rest.
        tabBankAccounts.Content = BuildBankAccountsSection();

        var tabPaymentTerms = new TabItem
        {
            Header = "Zahlungsbedingungen",
            Padding = new Thickness(10, 4, 10, 4)
        };
        tabPaymentTerms.Content = BuildPaymentTermsSection();

        tabControl.Items.Add(tabSupplier);
        tabControl.Items.Add(tabBankAccounts);
        tabControl.Items.Add(tabPaymentTerms);

        root.Children.Add(tabControl);

        Content = root;
    }

    /// <summary>
    /// Lays out a two-column grid, labels left and inputs right, one row per field, then appends
    /// the mandatory-field hint below it. It also wires the preset handler and sets the tooltips,
    /// so it must run before any data is loaded.
    /// </summary>
    private UIElement BuildSupplierSection()
    {
        var grid = new Grid { Margin = new Thickness(12, 16, 12, 12) };

        // Exactly 16 auto-height rows for row indices 0 to 15; adding a field beyond row 15 means
        // raising this count or the control stacks onto the last row.
        for (int i = 0; i < 16; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Fixed 240-pixel label column; the input column takes all remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _txtSupplierName = AddRow(grid, 0, "Name / Anzeigename");
        _txtRegistrationName = AddRowWithHelp(grid, 1, "Eingetragener Firmenname *",
            "Was ist der \"Eingetragene Firmenname\"?",
            "Der vollständige offizielle Firmenname, wie er in offiziellen Registern eingetragen ist. Pflichtfeld für XRechnung 3.0 (BT-27).\n\nWas tragen Sie hier ein?\n\n" +
            "  • Bei Kapitalgesellschaften (GmbH, AG, KG): den Eintrag im Handelsregister, z. B. \"Müller IT GmbH\" oder \"Schmidt & Partner KG\"\n\n" +
            "  • Bei Einzelunternehmern und Freiberuflern: Vor- und Nachname plus ggf. Zusatz, z. B. \"Anna Müller, IT-Beratung\" oder \"Dr. Hans Schmidt, Steuerberater\"\n\n" +
            "  • Bei Kleinunternehmern ohne HRB-Eintrag: einfach Vor- und Nachname mit ggf. Geschäftszusatz\n\n" +
            "Wo liegt der Unterschied zum \"Anzeigename\"?\n\n" +
            "  • \"Anzeigename\" steht oben und ist der Kurzname, den die Software intern verwendet.\n" +
            "  • \"Eingetragener Firmenname\" landet im offiziellen XML der eRechnung und muss rechtlich korrekt sein.\n\n" +
            "In der Praxis sind beide oft identisch.");
        _txtStreet = AddRow(grid, 2, "Straße *");
        _txtHouseNumber = AddRow(grid, 3, "Hausnummer");
        _txtPostalCode = AddRow(grid, 4, "PLZ *");
        _txtCity = AddRow(grid, 5, "Ort *");
        _txtCountry = AddRow(grid, 6, "Land (ISO, z.B. DE) *");
        _txtVatId = AddRow(grid, 7, "USt-IdNr.");
        _txtTaxNumber = AddRow(grid, 8, "Steuernummer");
        _txtEmail = AddRow(grid, 9, "E-Mail (Kontakt)");
        _txtPhone = AddRow(grid, 10, "Telefon *");
        _txtElectronicAddress = AddRowWithHelp(grid, 11, "Elektronische Adresse *",
            "Was ist die „Elektronische Adresse“?",
            "Die Elektronische Adresse (XRechnung BT-34) ist die Adresse, unter der Sie eRechnungen elektronisch empfangen wollen. Sie ist Pflichtfeld für eine gültige eRechnung.\n\nWas tragen Sie hier ein?\n\n" +
            "1) Für die meisten Kleinunternehmer und Freiberufler:\n" +
            "   Tragen Sie hier einfach Ihre Geschäfts-E-Mail ein – die gleiche, die\n" +
            "   Sie eine Zeile darüber bei „E-Mail (Kontakt)“ stehen haben.\n\n" +
            "2) Für Rechnungen an öffentliche Auftraggeber (B2G):\n" +
            "   Hier kann eine „Leitweg-ID“ stehen – eine Kennung, die Ihnen die\n" +
            "   jeweilige Behörde mitteilt (Format z.B. „991-12345-67“).\n\n" +
            "3) Für Peppol-Anbindung:\n" +
            "   Eine Peppol-Adresse, falls Sie das Netzwerk nutzen (selten).\n\n" +
            "Wo liegt der Unterschied zur „E-Mail (Kontakt)“?\n\n" +
            "  • „E-Mail (Kontakt)“ ist Ihre allgemeine Visitenkarten-E-Mail –\n" +
            "    optional, kann auf der Rechnung neben Ihrer Adresse stehen.\n" +
            "  • „Elektronische Adresse“ ist ein offizielles Pflichtfeld der eRechnung\n" +
            "    und sagt: „Hier antwortet mir der Empfänger elektronisch.“\n\n" +
            "In der Praxis sind beide Werte meist identisch.");

        // Preset combo in row 12; AddComboRowWithHelp passes this window as help owner, so the "?"
        // button is created.
        _cmbTaxExemptionPreset = AddComboRowWithHelp(
            grid, 12, "Steuerbefreiungsgrund (optional)",
            TaxExemptionPresets.All, "DisplayName",
            "Was ist ein Steuerbefreiungsgrund?",
            "Optional. Nur ausfüllen, wenn die normale deutsche Mehrwertsteuer (19 % bzw. 7 %) NICHT gilt.\n\n" +
            "Wann brauche ich einen Befreiungsgrund?\n\n" +
            "  • Sie sind Kleinunternehmer nach § 19 UStG\n" +
            "    (Umsatz unter 22.000 € im Vorjahr)\n\n" +
            "  • Sie führen ein Reverse-Charge-Geschäft durch\n" +
            "    (Bauleistungen § 13b, EU-B2B etc.)\n\n" +
            "  • Sie liefern innergemeinschaftlich in EU-Länder\n" +
            "    (steuerfrei nach § 4 Nr. 1b UStG)\n\n" +
            "  • Sie üben einen Heilberuf aus (Arzt, Heilpraktiker)\n" +
            "    (steuerfrei nach § 4 Nr. 14 UStG)\n\n" +
            "  • Sie vermieten oder verpachten Immobilien\n" +
            "    (steuerfrei nach § 4 Nr. 12 UStG)\n\n" +
            "  • Sie liefern in Drittländer außerhalb der EU\n" +
            "    (steuerfrei nach § 4 Nr. 1a UStG)\n\n" +
            "Wenn Sie ganz normale steuerpflichtige Rechnungen schreiben (also 19 % oder 7 % MwSt. ausweisen), wählen Sie\n" +
            "\"(kein Befreiungsgrund – normale Steuerpflicht)\"\n" +
            "oder lassen die Felder leer.\n\n" +
            "Was passiert nach der Auswahl?\n\n" +
            "Die zwei Felder darunter (Begründungstext und EU-VATEX-Code) werden automatisch passend ausgefüllt. Sie können beide aber überschreiben oder selbst eintragen, falls Sie eine eigene Formulierung brauchen.");
        // Rows 13 and 14 are plain text boxes that the preset handler overwrites but the user can
        // still edit freely afterwards.
        _txtTaxExemptionReason = AddRow(grid, 13, "  → Begründungstext");
        _txtTaxExemptionReasonCode = AddRow(grid, 14, "  → EU-VATEX-Code");
        // Category combo in row 15, filled from the static TaxCategoryCodeOptions list of seven
        // codes.
        _cmbTaxCategoryCode = AddComboRowWithHelp(
            grid, 15, "  → Steuerkategorie",
            TaxCategoryCodeOptions, "DisplayName",
            "Was ist die Steuerkategorie?",
            "Die Steuerkategorie ist ein technischer Ein-Buchstaben-Code, der in der XRechnung angibt, welche Art von Umsatzsteuer-Behandlung gilt. Sie ist eng mit dem Befreiungsgrund darüber verknüpft — wenn Sie oben eine Vorlage wählen (z. B. „Kleinunternehmer“), wird hier automatisch der passende Code gesetzt.\n\n" +
            "Die Codes bedeuten:\n\n" +
            "  • S  – Standard: Sie weisen normale Umsatzsteuer aus (19 % / 7 %).\n" +
            "  • E  – Steuerbefreit: z. B. Kleinunternehmer §19 UStG, Heilberufe,\n" +
            "         Vermietung.\n" +
            "  • AE – Reverse Charge: der Empfänger schuldet die Steuer (Bauleistungen,\n" +
            "         EU-B2B-Dienstleistungen).\n" +
            "  • K  – Innergemeinschaftliche Lieferung (EU B2B, steuerfrei).\n" +
            "  • G  – Ausfuhr in ein Drittland außerhalb der EU (steuerfrei).\n" +
            "  • O  – Außerhalb des Geltungsbereichs der Mehrwertsteuer.\n" +
            "  • Z  – Null-Steuersatz (selten in DE; eher bei Exporten relevant).\n\n" +
            "Im Zweifel: Lassen Sie den Wert so, wie die Vorlage ihn gesetzt hat.");
        // Subscribed only after the reason, code and category controls exist, because the handler
        // writes to all three.
        _cmbTaxExemptionPreset.SelectionChanged += CmbTaxExemptionPreset_SelectionChanged;

        _txtSupplierName.ToolTip = "Anzeigename, der in der Software auftaucht (z.B. \"Müller IT\" oder \"Praxis Dr. Schmidt\"). Pflichtfeld.";
        _txtRegistrationName.ToolTip = "Vollständiger Firmenname, wie er offiziell eingetragen ist:\n" +
                                       "  • Bei Kapitalgesellschaften: Eintrag im Handelsregister, z.B. \"Müller IT GmbH\"\n" +
                                       "  • Bei Einzelunternehmern/Freiberuflern: Vor- und Nachname plus ggf. Zusatz, z.B. \"Anna Müller, IT-Beratung\"\n\n" +
                                       "Pflichtfeld für XRechnung (BT-27). Darf identisch zum Anzeigenamen sein.";
        _txtElectronicAddress.ToolTip = "Adresse, unter der Sie eRechnungen elektronisch empfangen wollen.\n\n" +
                                        "Für die meisten Kleinunternehmer und Freiberufler ist das Ihre Geschäfts-E-Mail-Adresse (in der Regel die gleiche wie eine Zeile darüber). Bei Behordenrechnungen (B2G) könnte es eine Leitweg-ID oder eine Peppol-Adresse sein – das würde Ihre Behörde Ihnen ggf. mitteilen.\n\n" +
                                        "Pflichtfeld für XRechnung (BT-34). Der Empfänger einer Rechnung kann über diese Adresse Antworten oder Korrekturen schicken.";
        _txtEmail.ToolTip = "Allgemeine Kontakt-E-Mail (Visitenkarte). Optional. Wird im XML als Contact-Element ausgegeben und kann sich von der \"Elektronische Adresse\" unterscheiden, ist meistens aber dieselbe.";
        _txtPhone.ToolTip = "Telefonnummer des Lieferanten-Kontakts (XRechnung BT-42). Pflichtfeld nach deutscher CIUS (BR-DE-6) — ohne Telefonnummer schlägt die XRechnung-Validierung fehl. Format frei, z. B. \"+49 30 12345678\". Mindestens drei Ziffern empfohlen.";
        _cmbTaxExemptionPreset.ToolTip =
            "OPTIONAL. Nur erforderlich, wenn die normale Mehrwertsteuer (19% / 7%) NICHT gilt.\n\n" +
            "Beispiele für Steuerbefreiung:\n" +
            "  • Sie sind Kleinunternehmer (§19 UStG)\n" +
            "  • Reverse Charge (z.B. Bauleistungen, EU-B2B)\n" +
            "  • Heilberufe (Arzt, Heilpraktiker)\n" +
            "  • Vermietung/Verpachtung\n" +
            "  • Innergemeinschaftliche Lieferung in EU\n\n" +
            "Wenn Sie ganz normale steuerpflichtige Rechnungen schreiben: \"(kein Befreiungsgrund)\" wählen oder die Felder leer lassen.";
        _txtTaxExemptionReason.ToolTip = "Wird automatisch ausgefüllt, wenn Sie oben eine Vorlage wählen. Sie können den Text aber auch überschreiben oder selbst eintragen. Dieser Text erscheint später genau so im XML der eRechnung. Optional – leer lassen wenn keine Befreiung gilt.";
        _txtTaxExemptionReasonCode.ToolTip = "Wird automatisch passend zur Vorlage vorgeschlagen, kann aber überschrieben werden. Codes folgen der EU-VATEX-Liste, z.B. \"VATEX-EU-O\" (außerhalb Geltungsbereich), \"VATEX-EU-AE\" (Reverse Charge). Optional – leer lassen wenn kein Befreiungsgrund gilt.";

        // Explains the asterisks used in the labels above; it adds no validation.
        var hint = new TextBlock
        {
            Text = "* = Pflichtfeld für eRechnungen (XRechnung 3.0 / Peppol BIS 3.0).",
            FontSize = 11,
            FontStyle = FontStyles.Italic,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6C, 0x75, 0x7F)),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var panel = new StackPanel();
        panel.Children.Add(grid);
        panel.Children.Add(hint);
        return panel;
    }

    /// <summary>
    /// Passes a null help owner, so AddComboRowInternal skips the "?" button and builds just the
    /// label and combo.
    /// </summary>
    private static ComboBox AddComboRow<T>(Grid grid, int row, string label, IEnumerable<T> items, string displayMemberPath)
    {
        return AddComboRowInternal(grid, row, label, items, displayMemberPath, null, null, null);
    }

    /// <summary>
    /// Passes this window as owner so the help MessageBox is modal to the editor and appears over
    /// it.
    /// </summary>
    private ComboBox AddComboRowWithHelp<T>(Grid grid, int row, string label, IEnumerable<T> items, string displayMemberPath, string dialogTitle, string helpText)
    {
        return AddComboRowInternal(grid, row, label, items, displayMemberPath, this, dialogTitle, helpText);
    }

    /// <summary>
    /// Puts a label panel in column 0 and a combo in column 1 of the given row and returns the
    /// combo. The "?" button is added only when there is an owner and non-blank help text.
    /// </summary>
    private static ComboBox AddComboRowInternal<T>(Grid grid, int row, string label, IEnumerable<T> items, string displayMemberPath, Window? helpOwner, string? dialogTitle, string? helpText)
    {
        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 8)
        };

        labelPanel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Optionaler "?"-Button: nur instanziiert, wenn helpOwner != null und helpText nicht leer ist
        if (helpOwner != null && !string.IsNullOrWhiteSpace(helpText))
        {
            // Same styling as the help button in AddRowWithHelp so both kinds of rows look alike.
            var helpButton = new Button
            {
                Content = "?",
                Width = 18,
                Height = 18,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xF7, 0xF9)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x97, 0x9F)),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x97, 0x9F)),
                Cursor = System.Windows.Input.Cursors.Help,
                ToolTip = "Klicken für ausführliche Erklärung"
            };
            // The lambda captures helpOwner, helpText and dialogTitle; the title falls back to
            // "Hilfe" when none was given.
            helpButton.Click += (_, _) =>
            {
                MessageBox.Show(helpOwner, helpText, dialogTitle ?? "Hilfe", MessageBoxButton.OK, MessageBoxImage.Information);
            };
            labelPanel.Children.Add(helpButton);
        }

        Grid.SetRow(labelPanel, row);
        Grid.SetColumn(labelPanel, 0);
        grid.Children.Add(labelPanel);

        // ItemsSource is the passed sequence itself, so SelectedItem must later be set to one of
        // these same instances for a match.
        var combo = new ComboBox
        {
            ItemsSource = items,
            DisplayMemberPath = displayMemberPath,
            Margin = new Thickness(0, 0, 0, 8),
            MinWidth = 200,
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        Grid.SetRow(combo, row);
        Grid.SetColumn(combo, 1);
        grid.Children.Add(combo);

        return combo;
    }

    /// <summary>
    /// Copies a chosen preset into the reason text, reason code and category combo. It returns
    /// without changes while the suppress flag is set, or when the selection is not a Preset, for
    /// example null after clearing.
    /// </summary>
    private void CmbTaxExemptionPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTaxPresetSelection)
            return;

        if (_cmbTaxExemptionPreset.SelectedItem is not TaxExemptionPresets.Preset preset)
            return;

        // These assignments replace any text the user typed earlier; choosing a preset always
        // overwrites both fields.
        _txtTaxExemptionReason.Text = preset.Reason;
        _txtTaxExemptionReasonCode.Text = preset.Code;
        SelectTaxCategoryCodeInCombo(preset.TaxCategoryCode);
    }

    /// <summary>
    /// Normalises the code and selects the matching option, so the combo never stays empty.
    /// Example: null or " " becomes "S", " ae " becomes "AE" and matches the AE entry, and an
    /// unknown "X" falls back to the first option, S.
    /// </summary>
    private void SelectTaxCategoryCodeInCombo(string? code)
    {
        var target = string.IsNullOrWhiteSpace(code) ? "S" : code.Trim().ToUpperInvariant();
        var match = TaxCategoryCodeOptions.FirstOrDefault(o => string.Equals(o.Code, target, StringComparison.OrdinalIgnoreCase));
        // TaxCategoryCodeOptions[0] is the S entry, so any unmatched value is shown and later
        // saved as S.
        _cmbTaxCategoryCode.SelectedItem = match ?? TaxCategoryCodeOptions[0];
    }

    /// <summary>
    /// Bank account tab: add, edit and delete change _model.BankAccounts immediately and rebind the
    /// list, even before Save is pressed.
    /// </summary>
    private UIElement BuildBankAccountsSection()
    {
        var panel = new DockPanel { Margin = new Thickness(12, 16, 12, 12) };

        var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

        var btnAdd = new Button { Content = "Konto hinzufügen", Width = 150, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
        // Opens the editor on a fresh model and appends its ResultModel only when the dialog
        // returns true; cancelling adds nothing.
        btnAdd.Click += (_, _) =>
        {
            var editor = new BankAccountEditorWindow(new BankAccountModel())
            {
                Owner = this
            };

            if (editor.ShowDialog() == true)
            {
                _model.BankAccounts.Add(editor.ResultModel);
                RefreshBankAccountsList();
            }
        };

        var btnEdit = new Button { Content = "Konto bearbeiten", Width = 150, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
        btnEdit.Click += (_, _) => EditSelectedBankAccount();

        var btnDelete = new Button { Content = "Konto löschen", Width = 130, Height = 30 };
        // Removes the selected instance from the working list without asking; with nothing
        // selected the pattern match fails and nothing happens.
        btnDelete.Click += (_, _) =>
        {
            if (_lstBankAccounts.SelectedItem is not BankAccountModel account)
                return;

            _model.BankAccounts.Remove(account);
            RefreshBankAccountsList();
        };

        buttonsPanel.Children.Add(btnAdd);
        buttonsPanel.Children.Add(btnEdit);
        buttonsPanel.Children.Add(btnDelete);

        DockPanel.SetDock(buttonsPanel, Dock.Top);
        panel.Children.Add(buttonsPanel);

        // Entries are shown by their AccountName property.
        _lstBankAccounts = new ListBox
        {
            MinHeight = 180,
            DisplayMemberPath = "AccountName"
        };
        // A double click anywhere in the list edits the current selection; with no selection
        // EditSelectedBankAccount returns at once.
        _lstBankAccounts.MouseDoubleClick += (_, _) => EditSelectedBankAccount();
        panel.Children.Add(_lstBankAccounts);

        return panel;
    }

    /// <summary>
    /// Opens the editor on a clone so that cancelling leaves the listed account unchanged. On OK it
    /// locates the original with IndexOf, replaces it with the editor's ResultModel and rebinds the
    /// list.
    /// </summary>
    private void EditSelectedBankAccount()
    {
        if (_lstBankAccounts.SelectedItem is not BankAccountModel account)
            return;

        var editor = new BankAccountEditorWindow(CloneBankAccount(account))
        {
            Owner = this
        };

        if (editor.ShowDialog() == true)
        {
            // If the original is no longer found (index -1), the edited result is not stored, but
            // the list is still refreshed.
            var index = _model.BankAccounts.IndexOf(account);
            if (index >= 0)
                _model.BankAccounts[index] = editor.ResultModel;

            RefreshBankAccountsList();
        }
    }

    /// <summary>
    /// Payment-terms tab, built like the bank account tab but working on _model.PaymentTerms and
    /// PaymentTermsEditorWindow.
    /// </summary>
    private UIElement BuildPaymentTermsSection()
    {
        var panel = new DockPanel { Margin = new Thickness(12, 16, 12, 12) };

        var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

        var btnAdd = new Button { Content = "Zahlungsbedingung hinzufügen", Width = 210, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
        // Appends the new payment term only when the editor returns true.
        btnAdd.Click += (_, _) =>
        {
            var editor = new PaymentTermsEditorWindow(new PaymentTermsModel())
            {
                Owner = this
            };

            if (editor.ShowDialog() == true)
            {
                _model.PaymentTerms.Add(editor.ResultModel);
                RefreshPaymentTermsList();
            }
        };

        var btnEdit = new Button { Content = "Zahlungsbedingung bearbeiten", Width = 210, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
        btnEdit.Click += (_, _) => EditSelectedPaymentTerm();

        var btnDelete = new Button { Content = "Zahlungsbedingung löschen", Width = 190, Height = 30 };
        // Deletes the selected term from the working list without confirmation; no selection means
        // no change.
        btnDelete.Click += (_, _) =>
        {
            if (_lstPaymentTerms.SelectedItem is not PaymentTermsModel terms)
                return;

            _model.PaymentTerms.Remove(terms);
            RefreshPaymentTermsList();
        };

        buttonsPanel.Children.Add(btnAdd);
        buttonsPanel.Children.Add(btnEdit);
        buttonsPanel.Children.Add(btnDelete);

        DockPanel.SetDock(buttonsPanel, Dock.Top);
        panel.Children.Add(buttonsPanel);

        // Entries are shown by their Name property.
        _lstPaymentTerms = new ListBox
        {
            MinHeight = 220,
            DisplayMemberPath = "Name"
        };
        _lstPaymentTerms.MouseDoubleClick += (_, _) => EditSelectedPaymentTerm();
        panel.Children.Add(_lstPaymentTerms);

        return panel;
    }

    /// <summary>
    /// Same clone, edit and replace-by-index flow as EditSelectedBankAccount, using
    /// ClonePaymentTerms so stage edits stay in the copy until OK.
    /// </summary>
    private void EditSelectedPaymentTerm()
    {
        if (_lstPaymentTerms.SelectedItem is not PaymentTermsModel terms)
            return;

        var editor = new PaymentTermsEditorWindow(ClonePaymentTerms(terms))
        {
            Owner = this
        };

        if (editor.ShowDialog() == true)
        {
            // Replacement happens only when the original is still in the list; otherwise the
            // editor's result is not stored.
            var index = _model.PaymentTerms.IndexOf(terms);
            if (index >= 0)
                _model.PaymentTerms[index] = editor.ResultModel;

            RefreshPaymentTermsList();
        }
    }

    /// <summary>
    /// Places a label in column 0 and a text box in column 1 of the given row; the shared bottom
    /// margin of 8 gives the row spacing.
    /// </summary>
    private TextBox AddRow(Grid grid, int row, string label)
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
            MinWidth = 200
        };

        Grid.SetRow(txt, row);
        Grid.SetColumn(txt, 1);
        grid.Children.Add(txt);

        return txt;
    }

    /// <summary>
    /// Wie <see cref="AddRow"/>, setzt aber rechts neben das Label einen kleinen „?"-Button,
    /// der beim Klick einen erklärenden MessageBox-Dialog (mit echten Zeilenumbrüchen) öffnet.
    /// Teal #00979F als Akzent für Aktionselemente.
    /// </summary>
    private TextBox AddRowWithHelp(Grid grid, int row, string label, string dialogTitle, string helpText)
    {
        // Label-Container: TextBlock + "?"-Button
        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 8)
        };

        // Label text first, so the "?" button sits directly to its right inside the horizontal
        // panel.
        labelPanel.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        });

        var helpButton = new Button
        {
            Content = "?",
            Width = 18,
            Height = 18,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            // Teal #00979F als Akzent auf hellem Teal-Hintergrund
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xF7, 0xF9)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x97, 0x9F)),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x97, 0x9F)),
            Cursor = System.Windows.Input.Cursors.Help,
            ToolTip = "Klicken für ausführliche Erklärung"
        };

        // Unlike the combo variant, this method always creates the help button and always uses
        // this window as owner.
        helpButton.Click += (_, _) =>
        {
            MessageBox.Show(this, helpText, dialogTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        };

        labelPanel.Children.Add(helpButton);

        Grid.SetRow(labelPanel, row);
        Grid.SetColumn(labelPanel, 0);
        grid.Children.Add(labelPanel);

        var txt = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            MinWidth = 200
        };

        Grid.SetRow(txt, row);
        Grid.SetColumn(txt, 1);
        grid.Children.Add(txt);

        return txt;
    }

    /// <summary>
    /// Copies the cloned supplier values into the controls and binds both lists. The category is
    /// selected before the preset so that the suppressed preset selection cannot change it.
    /// </summary>
    private void LoadDataIntoUi()
    {
        _txtSupplierName.Text = _model.Supplier.Name;
        _txtRegistrationName.Text = _model.Supplier.RegistrationName;
        _txtStreet.Text = _model.Supplier.Street;
        _txtHouseNumber.Text = _model.Supplier.HouseNumber;
        _txtPostalCode.Text = _model.Supplier.PostalCode;
        _txtCity.Text = _model.Supplier.City;
        _txtCountry.Text = _model.Supplier.Country;
        _txtVatId.Text = _model.Supplier.VatId;
        _txtTaxNumber.Text = _model.Supplier.TaxNumber;
        _txtEmail.Text = _model.Supplier.Email;
        _txtPhone.Text = _model.Supplier.Phone;
        _txtElectronicAddress.Text = _model.Supplier.ElectronicAddress;
        _txtTaxExemptionReason.Text = _model.Supplier.TaxExemptionReason;
        _txtTaxExemptionReasonCode.Text = _model.Supplier.TaxExemptionReasonCode;
        // Normalises the stored code; a blank or unknown value shows as S.
        SelectTaxCategoryCodeInCombo(_model.Supplier.TaxCategoryCode);

        // Vorlage anhand bereits gespeicherten Inhalts vorwählen, ohne den Reason-Text zu überschreiben.
        _suppressTaxPresetSelection = true;
        // Shows whatever preset FindByReason returns for the stored reason text, while the flag
        // keeps the handler from rewriting the reason, code or category just loaded.
        _cmbTaxExemptionPreset.SelectedItem = TaxExemptionPresets.FindByReason(_model.Supplier.TaxExemptionReason);
        // Reset so later selections by the user fill the dependent fields again.
        _suppressTaxPresetSelection = false;

        RefreshBankAccountsList();
        RefreshPaymentTermsList();
    }

    private void RefreshBankAccountsList()
    {
        // Clearing first forces the ListBox to re-read the list; assigning the same List instance
        // again would not change the property and would leave the display stale.
        _lstBankAccounts.ItemsSource = null;
        _lstBankAccounts.ItemsSource = _model.BankAccounts;
    }

    private void RefreshPaymentTermsList()
    {
        _lstPaymentTerms.ItemsSource = null;
        _lstPaymentTerms.ItemsSource = _model.PaymentTerms;
    }

    /// <summary>
    /// Copies every supplier control back into _model, trimming whitespace, so "  Berlin " is
    /// stored as "Berlin". It then publishes the model and closes the dialog with a true result.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        _model.Supplier.Name = _txtSupplierName.Text.Trim();
        _model.Supplier.RegistrationName = _txtRegistrationName.Text.Trim();
        _model.Supplier.Street = _txtStreet.Text.Trim();
        _model.Supplier.HouseNumber = _txtHouseNumber.Text.Trim();
        _model.Supplier.PostalCode = _txtPostalCode.Text.Trim();
        _model.Supplier.City = _txtCity.Text.Trim();
        _model.Supplier.Country = _txtCountry.Text.Trim();
        _model.Supplier.VatId = _txtVatId.Text.Trim();
        _model.Supplier.TaxNumber = _txtTaxNumber.Text.Trim();
        _model.Supplier.Email = _txtEmail.Text.Trim();
        _model.Supplier.Phone = _txtPhone.Text.Trim();
        _model.Supplier.ElectronicAddress = _txtElectronicAddress.Text.Trim();
        _model.Supplier.TaxExemptionReason = _txtTaxExemptionReason.Text.Trim();
        _model.Supplier.TaxExemptionReasonCode = _txtTaxExemptionReasonCode.Text.Trim();
        // If the category combo has no TaxCategoryOption selected, the code is stored as "S".
        _model.Supplier.TaxCategoryCode = (_cmbTaxCategoryCode.SelectedItem as TaxCategoryOption)?.Code ?? "S";

        // ResultModel becomes the same instance as _model, including the bank-account and
        // payment-term changes made earlier.
        ResultModel = _model;
        DialogResult = true;
    }

    /// <summary>
    /// Builds a new model with a new supplier and new list items. A null Supplier yields empty
    /// strings, Country "DE", ElectronicAddressSchemeId "EM" and TaxCategoryCode "S". Blank scheme
    /// or category values also fall back to "EM" and "S". The scheme id has no control here and is
    /// passed through unchanged.
    /// </summary>
    private static MasterDataModel CloneModel(MasterDataModel source)
    {
        return new MasterDataModel
        {
            Id = source.Id,
            Supplier = new SupplierModel
            {
                Name = source.Supplier?.Name ?? string.Empty,
                RegistrationName = source.Supplier?.RegistrationName ?? string.Empty,
                Street = source.Supplier?.Street ?? string.Empty,
                HouseNumber = source.Supplier?.HouseNumber ?? string.Empty,
                PostalCode = source.Supplier?.PostalCode ?? string.Empty,
                City = source.Supplier?.City ?? string.Empty,
                Country = source.Supplier?.Country ?? "DE",
                VatId = source.Supplier?.VatId ?? string.Empty,
                TaxNumber = source.Supplier?.TaxNumber ?? string.Empty,
                Email = source.Supplier?.Email ?? string.Empty,
                Phone = source.Supplier?.Phone ?? string.Empty,
                ElectronicAddress = source.Supplier?.ElectronicAddress ?? string.Empty,
                ElectronicAddressSchemeId = string.IsNullOrWhiteSpace(source.Supplier?.ElectronicAddressSchemeId) ? "EM" : source.Supplier!.ElectronicAddressSchemeId,
                TaxExemptionReason = source.Supplier?.TaxExemptionReason ?? string.Empty,
                TaxExemptionReasonCode = source.Supplier?.TaxExemptionReasonCode ?? string.Empty,
                TaxCategoryCode = string.IsNullOrWhiteSpace(source.Supplier?.TaxCategoryCode) ? "S" : source.Supplier!.TaxCategoryCode
            },
            BankAccounts = source.BankAccounts.Select(CloneBankAccount).ToList(),
            PaymentTerms = source.PaymentTerms.Select(ClonePaymentTerms).ToList()
        };
    }

    /// <summary>
    /// Returns a new account with every shown property copied, so the editor can change it without
    /// touching the instance in the list.
    /// </summary>
    private static BankAccountModel CloneBankAccount(BankAccountModel source)
    {
        return new BankAccountModel
        {
            Id = source.Id,
            AccountName = source.AccountName,
            AccountHolder = source.AccountHolder,
            BankName = source.BankName,
            IBAN = source.IBAN,
            BIC = source.BIC,
            IsDefault = source.IsDefault
        };
    }

    /// <summary>
    /// Rebuilds DiscountStages as new DiscountStage objects so editing a stage in the copy does not
    /// change the original's stages; the other properties are copied by assignment.
    /// </summary>
    private static PaymentTermsModel ClonePaymentTerms(PaymentTermsModel source)
    {
        return new PaymentTermsModel
        {
            Id = source.Id,
            Name = source.Name,
            NetDays = source.NetDays,
            DiscountStages = source.DiscountStages.Select(s => new DiscountStage { Days = s.Days, Percent = s.Percent }).ToList(),
            DiscountPercent = source.DiscountPercent,
            DiscountDays = source.DiscountDays,
            DiscountBaseAmount = source.DiscountBaseAmount,
            DiscountBase = source.DiscountBase,
            AdditionalText = source.AdditionalText
        };
    }
}
