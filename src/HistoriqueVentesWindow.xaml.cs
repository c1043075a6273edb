/*
 * Lists every sale in a filtered grid, with the highest Id first, and lets the user open a sale's
 * detail or delete it while returning its goods to stock. The constructor loads the Ventes rows
 * into ListeVentes, then binds the grid to the collection's default view with FiltrerVentes
 * attached. Typing only refreshes that view, while a double-click or a deletion reloads the whole
 * list from the database. Deletion reads the sale's lines, adds each quantity back to
 * Produits.Stock, removes the lines and then the sale, all in one transaction, so the stock and
 * sale tables change together or not at all.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    /// <summary>
    /// One row of the sales grid. Id is the Ventes key used by the delete handler, and the whole
    /// object is handed to DetailVenteWindow on double-click.
    /// </summary>
    public class VenteHistoriqueModel
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string Livreur { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }

        public string MontantTotalStr => MontantTotal.ToString("N0") + " FCFA";
    }

    public partial class HistoriqueVentesWindow : UserControl
    {
        public ObservableCollection<VenteHistoriqueModel> ListeVentes { get; set; } = new ObservableCollection<VenteHistoriqueModel>();
        private ICollectionView _vueVentes;

        public HistoriqueVentesWindow()
        {
            InitializeComponent();
            // Loading happens before _vueVentes is assigned, so the Refresh at the end of
            // ChargerHistoriqueVentes is skipped here by its null check.
            ChargerHistoriqueVentes();

            _vueVentes = CollectionViewSource.GetDefaultView(ListeVentes);
            _vueVentes.Filter = FiltrerVentes;
            dgVentes.ItemsSource = _vueVentes;
            dgVentes.MouseDoubleClick += DgVentes_MouseDoubleClick;
        }

        // Filtre en temps réel pour la liste des ventes
        private bool FiltrerVentes(object item)
        {
            if (item is not VenteHistoriqueModel v)
                return false;

            // Trimming means a search made only of spaces shows every row.
            var filtre = this.txtRechercheHistoriqueVente?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filtre))
                return true;

            // The amount matches two ways. One is the displayed MontantTotalStr, with the current
            // culture's separators and " FCFA"; the other is the plain invariant digits. For
            // 25000, both "25000" and the shown form match, and "FCFA" matches every row.
            return (v.Client?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    v.Livreur?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    v.Date?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    v.MontantTotalStr?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    v.MontantTotal.ToString("0", System.Globalization.CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtRechercheHistoriqueVente_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs FiltrerVentes over the loaded rows; nothing is read again from the
            // database.
            _vueVentes?.Refresh();
        }

        private void ChargerHistoriqueVentes()
        {
            ListeVentes.Clear();
            // There is no try/catch here: a database error goes to the caller, which is the
            // constructor, the double-click handler, or the outer catch of the delete handler.
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // COALESCE fills a missing client with 'Client comptoir' and a missing delivery
                // person with 'Aucun'; ordering by Id DESC puts the highest Id first.
                string query = @"
                    SELECT v.Id, v.Date, COALESCE(v.Client, 'Client comptoir'), COALESCE(v.Livreur, 'Aucun'), v.MontantTotal 
                    FROM Ventes v 
                    ORDER BY v.Id DESC";
                using (var cmd = new SqliteCommand(query, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The IsDBNull checks also cover the columns COALESCE leaves alone
                            // (Id, Date and MontantTotal), which fall back to 0, an empty string
                            // and 0m. Convert.ToDecimal with the invariant culture reads an
                            // integer, real or text amount alike.
                            int id = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                            string dateVente = !reader.IsDBNull(1) ? reader.GetString(1) : string.Empty;
                            string client = !reader.IsDBNull(2) ? reader.GetString(2) : string.Empty;
                            string livreur = !reader.IsDBNull(3) ? reader.GetString(3) : "Aucun";
                            decimal montant = !reader.IsDBNull(4) ? Convert.ToDecimal(reader.GetValue(4), System.Globalization.CultureInfo.InvariantCulture) : 0m;

                            ListeVentes.Add(new VenteHistoriqueModel
                            {
                                Id = id,
                                Date = dateVente,
                                Client = client,
                                Livreur = livreur,
                                MontantTotal = montant
                            });
                        }
                    }
                }
            }
            // Re-applies the current search text to the reloaded rows once the view exists.
            _vueVentes?.Refresh();
        }

        /// <summary>
        /// Acts on the grid's SelectedItem. The list is reloaded after the modal detail window
        /// closes, so any change made there appears in the grid.
        /// </summary>
        private void DgVentes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgVentes.SelectedItem is VenteHistoriqueModel venteSelectionnee)
            {
                DetailVenteWindow detailWin = new DetailVenteWindow(venteSelectionnee);
                detailWin.ShowDialog();
                ChargerHistoriqueVentes();
            }
        }

        private void BtnSupprimerVente_Click(object sender, RoutedEventArgs e)
        {
            if (dgVentes.SelectedItem is VenteHistoriqueModel vente)
            {
                // Nothing touches the database unless the user answers Yes.
                var result = MessageBox.Show($"Voulez-vous vraiment supprimer cette vente (Client : {vente.Client}) et réintégrer les articles au stock ?", "Confirmation de suppression et réintégration", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var conn = DatabaseHelper.GetConnection())
                        {
                            conn.Open();
                            // Every command below is created with this transaction, since
                            // Microsoft.Data.Sqlite refuses a command on a connection with an open
                            // transaction unless the command is given that transaction.
                            using (var transaction = conn.BeginTransaction())
                            {
                                try
                                    {
                                        // 1. Récupérer les lignes de vente pour réintégrer les stocks
                                        string sqlSelectLignes = "SELECT ProduitId, Quantite FROM LignesVente WHERE VenteId = @id";
                                        using (SqliteCommand cmdSelect = new SqliteCommand(sqlSelectLignes, conn, transaction))
                                        {
                                            cmdSelect.Parameters.AddWithValue("@id", vente.Id);
                                            using (SqliteDataReader reader = cmdSelect.ExecuteReader())
                                            {
                                                // Each line's quantity is added back while the
                                                // reader is still open on the same connection. For
                                                // example, a line with ProduitId 7 and Quantite 2.5
                                                // raises product 7's Stock by 2.5. A ProduitId with
                                                // no Produits row updates nothing and raises no
                                                // error.
                                                while (reader.Read())
                                                {
                                                    int produitId = reader.GetInt32(0);
                                                    double quantite = Convert.ToDouble(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);

                                                    // Réintégration du stock
                                                    string sqlUpdateStock = "UPDATE Produits SET Stock = Stock + @quantite WHERE Id = @produitId";
                                                    using (SqliteCommand cmdUpdate = new SqliteCommand(sqlUpdateStock, conn, transaction))
                                                    {
                                                        cmdUpdate.Parameters.AddWithValue("@quantite", quantite);
                                                        cmdUpdate.Parameters.AddWithValue("@produitId", produitId);
                                                        cmdUpdate.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }

                                        // 2. Supprimer les lignes de vente
                                        string sqlDeleteLignes = "DELETE FROM LignesVente WHERE VenteId = @id";
                                        // The lines are deleted before the sale row, so no
                                        // LignesVente row is ever left pointing at a deleted
                                        // Ventes Id inside the transaction.
                                        using (SqliteCommand cmdLignes = new SqliteCommand(sqlDeleteLignes, conn, transaction))
                                        {
                                            cmdLignes.Parameters.AddWithValue("@id", vente.Id);
                                            cmdLignes.ExecuteNonQuery();
                                        }

                                        // 3. Supprimer la vente
                                        string sqlDeleteVente = "DELETE FROM Ventes WHERE Id = @id";
                                        using (SqliteCommand cmdVentes = new SqliteCommand(sqlDeleteVente, conn, transaction))
                                        {
                                            cmdVentes.Parameters.AddWithValue("@id", vente.Id);
                                            cmdVentes.ExecuteNonQuery();
                                        }

                                        transaction.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Rollback also undoes the stock increases. The rethrown
                                        // exception carries only the message text, which the outer
                                        // catch then shows.
                                        transaction.Rollback();
                                        throw new Exception("Erreur lors de la transaction SQL : " + ex.Message);
                                    }
                            }
                        }

                        // The reload and the success message run only after Commit. Because they
                        // sit inside the outer try, an error while reloading is reported by the
                        // same error box.
                        ChargerHistoriqueVentes();
                        MessageBox.Show("Vente supprimée et articles réintégrés au stock avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur lors de la suppression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                // Deletion needs a selected row; with none, only this warning is shown.
                MessageBox.Show("Veuillez sélectionner une vente dans le tableau à supprimer.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
