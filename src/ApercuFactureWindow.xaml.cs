/*
 * Shows an invoice FlowDocument in docViewer and prints it through the standard print dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RenvoNor
{
    public partial class AperçuFactureWindow : Window
    {
        private FlowDocument _documentFacture;

        public AperçuFactureWindow(FlowDocument document)
        {
            InitializeComponent();
            _documentFacture = document;
            docViewer.Document = _documentFacture;
        }

        private void BtnImprimer_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // Prints through the document's paginator. The window closes only after the user
                // confirms the print dialog; cancelling leaves the preview open.
                printDialog.PrintDocument(((IDocumentPaginatorSource)_documentFacture).DocumentPaginator, "Facture Digit'TI");
                this.Close();
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
