/*
 * Modal startup dialog that shows how many templates are saved and lets the user choose between
 * working with an existing template and creating a new one. Each button stores its mode in
 * SelectedMode and closes the dialog by setting DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using tab2bill.Models;

namespace tab2bill
{
    /// <summary>
    /// Interaktionslogik für StartupWorkflowChoiceDialog.xaml
    /// </summary>
    public partial class StartupWorkflowChoiceDialog : Window
    {
        /// <summary>
        /// Starts as InvoiceCreation, so this value remains if the window is closed without either
        /// button.
        /// </summary>
        public StartupWorkflowMode SelectedMode { get; private set; } = StartupWorkflowMode.InvoiceCreation;

        public StartupWorkflowChoiceDialog(int availableTemplatesCount)
        {
            InitializeComponent();

            TxtInfo.Text =
                $"Aktuell sind {availableTemplatesCount} gespeicherte Vorlage(n) vorhanden.\n\n" +
                "Möchten Sie mit einer vorhandenen Vorlage arbeiten oder direkt eine neue Vorlage erstellen?";
        }

        private void UseTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartupWorkflowMode.InvoiceCreation;
            DialogResult = true;
        }

        private void CreateTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartupWorkflowMode.TemplateMapping;
            DialogResult = true;
        }
    }
}
