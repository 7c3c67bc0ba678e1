/*
 * Core of the main window: it holds the shared state fields, runs initial setup in the constructor
 * and defers the startup workflow to the Loaded event, guarded so it runs once. Nested types pair
 * a document field candidate with a rectangle or a score, hold the controls built for one table's
 * mapping, and wrap a candidate with its display text for choice lists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using tab2bill.Helpers;
using tab2bill.Models;
using tab2bill.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using WpfRect = System.Windows.Rect;

namespace tab2bill
{
    public partial class MainWindow : Window
    {
        private List<MappingFieldListItem> _fieldItems = new();
        private List<Models.MasterData.TemplateDefinitionModel> _availableTemplates = new();
        /// <summary>
        /// Zoom starts at 100 % with fit-to-width on, so a resize after a PDF is loaded fits the
        /// page to the viewport.
        /// </summary>
        private double _zoomFactor = 1.0;
        private bool _fitToWidthEnabled = true;

        /// <summary>
        /// One control set per table key, read back when table mappings are applied.
        /// </summary>
        private readonly Dictionary<int, TableMappingControlSet> _tableMappingControls = new();
        private readonly InvoiceContextToInvoiceResolverService _invoiceResolver = new();

        public MainWindow(bool skipWorkflowDialog = false)
        {
            // Stored before InitializeComponent so the flag is set before any UI event can run.
            _skipWorkflowDialog = skipWorkflowDialog;
            InitializeComponent();
            Loaded += MainWindow_Loaded;

            // Removes temporary files older than 24 hours before anything else is loaded.
            AppPaths.CleanupOldTempFiles(24);
            LoadAvailableTemplates();
            UpdateProcessingModeUi();
            UpdatePreviewModeText();
            UpdateZoomText();
            RefreshInvoiceLinePreview();
            // The window opens showing the empty state until a document is loaded.
            ShowEmptyState(
                "Noch kein PDF geladen",
                "Nach dem Laden einer Word-Datei und optional eines PDFs wird hier die PDF-Seite angezeigt. Danach können Sie links ein Feld auswählen und rechts einen Rahmen ziehen.");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again if the window is re-added to the visual tree, so this flag
            // keeps the startup workflow to a single run.
            if (_startupWorkflowHandled)
            {
                return;
            }

            _startupWorkflowHandled = true;
            // The startup workflow runs before master data is ensured.
            RunStartupWorkflow();
            EnsureMasterDataOnStartup();
        }

        /// <summary>
        /// Immutable: both values are set only through the constructor.
        /// </summary>
        private sealed class CandidateVisualInfo
        {
            public CandidateVisualInfo(DocumentFieldCandidate candidate, WpfRect baseRect)
            {
                Candidate = candidate;
                BaseRect = baseRect;
            }

            public DocumentFieldCandidate Candidate { get; }

            public WpfRect BaseRect { get; }
        }

        /// <summary>
        /// The controls built for one detected table; read back when the table mappings are applied.
        /// </summary>
        private sealed class TableMappingControlSet
        {
            public CheckBox? IsPositionTableCheckBox { get; set; }
            /// <summary>
            /// Get-only and created empty, keyed by column index with one role box per column.
            /// </summary>
            public Dictionary<int, ComboBox> ColumnRoleBoxes { get; } = new();
            public CheckBox? DefaultQuantityIsOneCheckBox { get; set; }
            public CheckBox? UseDocumentTaxRateCheckBox { get; set; }
            public TextBox? DefaultTaxRateTextBox { get; set; }
            public ComboBox? DefaultUnitCodeComboBox { get; set; }
        }

        /// <summary>
        /// Immutable pairing of a candidate with its score, both set only through the constructor.
        /// </summary>
        private sealed class CandidateMatchInfo
        {
            public CandidateMatchInfo(DocumentFieldCandidate candidate, double score)
            {
                Candidate = candidate;
                Score = score;
            }

            public DocumentFieldCandidate Candidate { get; }

            public double Score { get; }
        }

        private sealed partial class CandidateChoiceItem
        {
            public DocumentFieldCandidate Candidate { get; set; }

            public string DisplayText { get; set; } = string.Empty;

            /// <summary>
            /// Returning DisplayText makes a ComboBox or ListBox without an item template show this
            /// text for the item.
            /// </summary>
            public override string ToString()
            {
                return DisplayText;
            }
        }
    }
}
