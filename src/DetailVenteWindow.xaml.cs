/*
 * Shows the lines of one recorded sale in a window and prints them as a narrow invoice. The
 * constructor takes a sale summary and reads the delivery person from the Ventes table. It then
 * fills the header labels and loads the sale's lines from LignesVente joined to Produits into a
 * collection bound to the grid. After a confirmed edit in ModifierVenteWindow, the lines, the
 * delivery person and the stored total are reread and the header is redrawn. Printing builds a
 * FlowDocument from the depot settings, the header labels and the loaded lines, and hands it to a
 * preview window.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenvoNor
{
    /// <summary>
    /// One display row of a sale; the Str properties give the text forms used by the grid and the
    /// invoice.
    /// </summary>
    public class LigneDetailVenteModel
    {
        public string NomProduit { get; set; } = string.Empty;
        public decimal Quantite { get; set; }
        /// <summary>
        /// "0.##" drops trailing zeros and keeps at most two decimals, always with a dot, so 2.50
        /// shows as "2.5" and 3 as "3".
        /// </summary>
        public string QuantiteStr => Quantite.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        public decimal PrixVente { get; set; }
        /// <summary>
        /// The "0" format rounds to whole units, so 1250.6 prints as "1251 FCFA"; MontantStr works
        /// the same way.
        /// </summary>
        public string PrixVenteStr => $"{PrixVente:0} FCFA";
        public decimal Montant { get; set; }
        public string MontantStr => $"{Montant:0} FCFA";
    }

    public partial class DetailVenteWindow : Window
    {
        /// <summary>
        /// Key of the sale in Ventes; every query in the window filters on it.
        /// </summary>
        private int _venteId;
        public ObservableCollection<LigneDetailVenteModel> ListeLignesDetail { get; set; } = new ObservableCollection<LigneDetailVenteModel>();
        /// <summary>
        /// Kept so the header can be rebuilt with the refreshed total after an edit.
        /// </summary>
        private VenteHistoriqueModel _venteModel;
        /// <summary>
        /// Default shown when no delivery person is stored or the lookup fails.
        /// </summary>
        private string _nomLivreur = "Aucun";

        public DetailVenteWindow(VenteHistoriqueModel vente)
        {
            InitializeComponent();
            _venteId = vente.Id;
            _venteModel = vente;
            // Must run before ActualiserEnTete so the header shows the stored delivery person
            // rather than the default.
            ChargerInfosVente();
            ActualiserEnTete(vente.Client, _nomLivreur, vente.Date, vente.MontantTotalStr);
            ChargerDetailsVente();
            // The grid is bound to the observable collection itself, so later Clear and Add calls
            // in ChargerDetailsVente refresh it without rebinding.
            dgDetails.ItemsSource = ListeLignesDetail;
        }

        /// <summary>
        /// Any exception, including a failed connection, leaves "Aucun" instead of stopping the
        /// window from opening; a missing sale row keeps the previous value.
        /// </summary>
        private void ChargerInfosVente()
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // COALESCE turns a NULL column into "Aucun"; when no row matches,
                    // ExecuteScalar returns null, and the check below keeps that out.
                    using (var cmd = new SqliteCommand("SELECT COALESCE(Livreur, 'Aucun') FROM Ventes WHERE Id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", _venteId);
                        var val = cmd.ExecuteScalar();
                        if (val != null && val != DBNull.Value)
                            _nomLivreur = val.ToString()!;
                    }
                }
            }
            catch { _nomLivreur = "Aucun"; }
        }

        /// <summary>
        /// The label prefixes matter: printing strips "Client : " back off txtClient and copies
        /// txtMontantGlobal whole.
        /// </summary>
        private void ActualiserEnTete(string client, string livreur, string date, string montantStr)
        {
            txtClient.Text = $"Client : {client}";
            txtLivreur.Text = $"Livreur : {livreur}";
            txtDate.Text = $"Date : {date}";
            txtMontantGlobal.Text = $"Montant : {montantStr}";
        }

        private void ChargerDetailsVente()
        {
            // Clearing first lets the method run again after an edit without duplicating rows.
            ListeLignesDetail.Clear();
            // Unlike ChargerInfosVente, there is no exception handling here, so a database error
            // propagates to the constructor or the button handler.
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The inner JOIN drops any line whose ProduitId has no matching product, so such
                // lines are neither shown nor printed; Montant is read as stored, not recomputed.
                using (var cmd = new SqliteCommand(@"
                    SELECT p.Nom, lv.Quantite, lv.PrixUnitaire, lv.Montant 
                    FROM LignesVente lv 
                    JOIN Produits p ON lv.ProduitId = p.Id 
                    WHERE lv.VenteId = @vid", conn))
                {
                    cmd.Parameters.AddWithValue("@vid", _venteId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // NULL columns become "Produit" or 0. Numbers are converted with the
                            // invariant culture because SQLite may return integers, reals or text.
                            ListeLignesDetail.Add(new LigneDetailVenteModel
                            {
                                NomProduit = !reader.IsDBNull(0) ? reader.GetString(0) : "Produit",
                                Quantite = !reader.IsDBNull(1) ? Convert.ToDecimal(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) : 0,
                                PrixVente = !reader.IsDBNull(2) ? Convert.ToDecimal(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture) : 0,
                                Montant = !reader.IsDBNull(3) ? Convert.ToDecimal(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) : 0
                            });
                        }
                    }
                }
            }
        }

        private void BtnModifier_Click(object sender, RoutedEventArgs e)
        {
            // The edit dialog gets only the id and works on the database; this window learns of
            // changes only through a true dialog result.
            ModifierVenteWindow win = new ModifierVenteWindow(_venteId);
            if (win.ShowDialog() == true)
            {
                // Only after confirmation are the lines and the delivery person reread; the client
                // and date held in _venteModel are not refreshed.
                ChargerDetailsVente();
                ChargerInfosVente(); 
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    using (var cmd = new SqliteCommand("SELECT MontantTotal FROM Ventes WHERE Id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", _venteId);
                        var res = cmd.ExecuteScalar();
                        // If the sale row is gone or its total is NULL, the header keeps the old
                        // amount even though the lines were already reloaded.
                        if (res != null && res != DBNull.Value)
                        {
                            decimal montant = Convert.ToDecimal(res, System.Globalization.CultureInfo.InvariantCulture);
                            // Updates the model object passed in by the caller, so its
                            // MontantTotalStr reflects the new total when the header is rebuilt.
                            _venteModel.MontantTotal = montant;
                            ActualiserEnTete(_venteModel.Client, _nomLivreur, _venteModel.Date, _venteModel.MontantTotalStr);
                        }
                    }
                }
                MessageBox.Show("Affichage mis à jour avec succès !", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds the invoice in memory and shows it in a preview dialog; any error while building
        /// is reported in a message box instead of escaping.
        /// </summary>
        private void BtnImprimer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fallbacks for when the settings table is empty or unreadable; the inner catch
                // swallows database errors so the invoice still prints with these values.
                string nomDepot = "DÉPÔT NON CONFIGURÉ";
                string nomDepotPiedDePage = "votre dépôt";
                string adr = "";
                string tel = "";

                try
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        using (var cmd = new SqliteCommand("SELECT NomDepot, Adresse, Telephone FROM ParametresDepot LIMIT 1", conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The stored name appears in upper case in the header and
                                // unchanged in the footer.
                                string rawName = !reader.IsDBNull(0) ? reader.GetString(0) : "Dépôt non configuré";
                                nomDepot = rawName.ToUpper();
                                nomDepotPiedDePage = rawName;
                                adr = !reader.IsDBNull(1) ? reader.GetString(1) : "";
                                tel = !reader.IsDBNull(2) ? reader.GetString(2) : "";
                            }
                        }
                    }
                }
                catch { }

                FlowDocument doc = new FlowDocument();
                // 300 device-independent units is about 3.1 inches, which gives a narrow,
                // ticket-style page in a fixed-width font.
                doc.PageWidth = 300;
                doc.PagePadding = new Thickness(10);
                doc.FontFamily = new FontFamily("Consolas");
                doc.FontSize = 10;

                Paragraph pHeader = new Paragraph();
                pHeader.Inlines.Add(new Run(nomDepot + "\n") { FontSize = 12, FontWeight = FontWeights.Bold });
                if (!string.IsNullOrEmpty(adr))
                    pHeader.Inlines.Add(new Run(adr + "\n") { FontSize = 9, Foreground = Brushes.Gray });
                // Without a phone number, a single newline still separates the header from the
                // title.
                if (!string.IsNullOrEmpty(tel))
                    pHeader.Inlines.Add(new Run("Tél : " + tel + "\n\n") { FontSize = 9, Foreground = Brushes.Gray });
                else
                    pHeader.Inlines.Add(new Run("\n") { FontSize = 9 });
                pHeader.TextAlignment = TextAlignment.Center;
                doc.Blocks.Add(pHeader);

                Paragraph pTitle = new Paragraph(new Run("--- FACTURE ---")) 
                { 
                    FontSize = 12, 
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                doc.Blocks.Add(pTitle);

                Paragraph pInfo = new Paragraph();
                // The invoice carries the sale date shown in the header; a date that does not
                // parse falls back to today.
                DateTime dateVente = DateTime.TryParse(_venteModel.Date, out DateTime dateLue) ? dateLue : DateTime.Today;
                // Id padded to four digits and followed by the sale's year, so sale 42 of 2026
                // prints as "FV0042/26"; larger ids just grow longer.
                pInfo.Inlines.Add(new Run($"N° Facture : FV{_venteId:D4}/{dateVente:yy}\n"));
                pInfo.Inlines.Add(new Run($"Date : {dateVente:dd/MM/yyyy}\n"));
                // The client name is taken back from the header label, with its prefix removed.
                pInfo.Inlines.Add(new Run($"Client : {txtClient.Text.Replace("Client : ", "")}\n"));
                // Comes from the field that ChargerInfosVente refreshes after edits.
                pInfo.Inlines.Add(new Run($"Livreur : {_nomLivreur}\n\n"));
                pInfo.FontSize = 10;
                doc.Blocks.Add(pInfo);

                Table table = new Table();
                table.CellSpacing = 0;
                table.BorderBrush = Brushes.Gray;
                // The table draws only its top and left borders and each cell draws its right and
                // bottom ones, so the grid lines meet without doubling.
                table.BorderThickness = new Thickness(1, 1, 0, 0);
                table.Margin = new Thickness(0, 0, 0, 10);

                // Star widths share the 280 units left after padding in the ratio 2.5:1:1.8:2, so
                // the name column gets about 96 units.
                table.Columns.Add(new TableColumn { Width = new GridLength(2.5, GridUnitType.Star) });
                table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
                table.Columns.Add(new TableColumn { Width = new GridLength(1.8, GridUnitType.Star) });
                table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

                TableRowGroup group = new TableRowGroup();
                // Light grey background band for the header row.
                TableRow headerRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(229, 231, 235)) };
                string[] headers = { "Désign.", "Qté", "P.U", "Montant" };
                foreach (string h in headers)
                {
                    headerRow.Cells.Add(new TableCell(new Paragraph(new Run(h)) { FontWeight = FontWeights.Bold, FontSize = 9 })
                    {
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(3)
                    });
                }
                group.Rows.Add(headerRow);

                // Rows follow ListeLignesDetail as loaded, so the printout matches what the grid
                // shows at the time of the click.
                foreach (var ligne in ListeLignesDetail)
                {
                    TableRow row = new TableRow();
                    row.Cells.Add(new TableCell(new Paragraph(new Run(ligne.NomProduit)) { FontSize = 9 })
                    {
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(3)
                    });
                    row.Cells.Add(new TableCell(new Paragraph(new Run(ligne.QuantiteStr)) { TextAlignment = TextAlignment.Right, FontSize = 9 })
                    {
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(3)
                    });
                    row.Cells.Add(new TableCell(new Paragraph(new Run(ligne.PrixVenteStr)) { TextAlignment = TextAlignment.Right, FontSize = 9 })
                    {
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(3)
                    });
                    row.Cells.Add(new TableCell(new Paragraph(new Run(ligne.MontantStr)) { TextAlignment = TextAlignment.Right, FontWeight = FontWeights.SemiBold, FontSize = 9 })
                    {
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(3)
                    });

                    group.Rows.Add(row);
                }
                table.RowGroups.Add(group);
                doc.Blocks.Add(table);

                Paragraph pTotal = new Paragraph();
                // The payment mode is printed as cash for every sale.
                pTotal.Inlines.Add(new Run("Règlement : Espèces\n") { FontSize = 10 });
                // Reuses the header label text "Montant : ...", which holds the refreshed total
                // after an edit.
                pTotal.Inlines.Add(new Run(txtMontantGlobal.Text ?? "") { FontSize = 12, FontWeight = FontWeights.Bold });
                pTotal.TextAlignment = TextAlignment.Right;
                pTotal.Margin = new Thickness(0, 5, 0, 15);
                doc.Blocks.Add(pTotal);

                Paragraph pFooter = new Paragraph(new Run($"Merci pour votre visite !\nÀ bientôt chez {nomDepotPiedDePage}"))
                {
                    FontSize = 9,
                    TextAlignment = TextAlignment.Center,
                    Foreground = Brushes.Gray
                };
                doc.Blocks.Add(pFooter);

                // The preview receives the finished document; ShowDialog blocks until it closes.
                AperçuFactureWindow winApercu = new AperçuFactureWindow(doc);
                winApercu.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'impression : " + ex.Message);
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
