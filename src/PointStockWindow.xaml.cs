/*
 * Shows a per-product stock statement for a chosen date, with opening stock, goods received that
 * day and closing stock. For a date that has a saved snapshot in HistoriqueStockJournalier, it
 * shows that snapshot as stored. For any other date, it works the figures out from the current
 * product stock and that day's purchase and sale lines. Only today's live figures can be saved.
 * Saving writes the rows on screen as the snapshot for that date, and from then on that date loads
 * from history.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class PointStockWindow : UserControl
    {
        /// <summary>
        /// Rows of the statement currently shown; the grid is bound to it and the save writes these
        /// rows as they are.
        /// </summary>
        public ObservableCollection<PointStockModel> ListePointStock { get; set; } = new ObservableCollection<PointStockModel>();

        public PointStockWindow()
        {
            InitializeComponent();
            // The history table is created before anything can query it, so the first load on a
            // new database finds it empty rather than missing.
            InitialiserTableHistorique();
            dgPointStock.ItemsSource = ListePointStock;
            
            // No load call is made here; data appears once ChargerDonneesStock runs through the
            // date-change handler or the refresh button.
            dpDateRecherche.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched, so running
        /// this on every construction keeps earlier snapshots.
        /// </summary>
        private void InitialiserTableHistorique()
        {
            using (var connection = DatabaseHelper.GetConnection())
            {
                connection.Open();
                using (var cmd = new SqliteCommand(@"CREATE TABLE IF NOT EXISTS HistoriqueStockJournalier (
                                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                                    DatePoint TEXT,
                                    ProduitId INTEGER,
                                    NomProduit TEXT,
                                    StockDepart REAL,
                                    Entrees REAL,
                                    StockFinal REAL
                                )", connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rebuilds ListePointStock for one date, choosing between the saved snapshot and a live
        /// calculation, and sets the save button's visibility to match.
        /// </summary>
        private void ChargerDonneesStock(DateTime dateRecherche)
        {
            ListePointStock.Clear();
            // Dates are compared as yyyy-MM-dd text against DatePoint, Commandes.Date and
            // Ventes.Date, so rows stored in any other form, or with a time part, do not match.
            string dateStr = dateRecherche.ToString("yyyy-MM-dd");

            using (var connection = DatabaseHelper.GetConnection())
            {
                connection.Open();

                // 1. Vérifier si un point de stock a déjà été sauvegardé pour cette date spécifique
                bool estSauvegarde = false;
                using (var checkCmd = new SqliteCommand("SELECT COUNT(*) FROM HistoriqueStockJournalier WHERE DatePoint = @date", connection))
                {
                    checkCmd.Parameters.AddWithValue("@date", dateStr);
                    // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
                    if ((long)checkCmd.ExecuteScalar() > 0)
                    {
                        estSauvegarde = true;
                    }
                }

                // A saved snapshot takes precedence over live figures, so a frozen day keeps its
                // numbers even after later stock changes.
                if (estSauvegarde)
                {
                    // Charger depuis l'historique figé et masquer le bouton de sauvegarde
                    btnSauvegarder.Visibility = Visibility.Collapsed;

                    using (var cmd = new SqliteCommand("SELECT ProduitId, NomProduit, StockDepart, Entrees, StockFinal FROM HistoriqueStockJournalier WHERE DatePoint = @date", connection))
                    {
                        cmd.Parameters.AddWithValue("@date", dateStr);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ListePointStock.Add(new PointStockModel
                                {
                                    ProduitId = reader.GetInt32(0),
                                    NomProduit = reader.GetString(1),
                                    StockDepart = reader.GetDecimal(2),
                                    Entrees = reader.GetDecimal(3),
                                    StockFinal = reader.GetDecimal(4)
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Date non sauvegardée : calculer le stock en direct
                    if (dateRecherche.Date == DateTime.Today)
                    {
                        // Only today can be saved, since the live calculation starts from the
                        // current stock, which is that day's closing figure only for today.
                        btnSauvegarder.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnSauvegarder.Visibility = Visibility.Collapsed;
                    }

                    // Récupérer tous les produits pour calculer les mouvements du jour
                    using (var cmd = new SqliteCommand("SELECT Id, Nom, Stock FROM Produits", connection))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int pid = reader.GetInt32(0);
                                string nom = reader.GetString(1);
                                // The current Stock is used as closing stock for whatever date is
                                // asked, so for a past date the figures start from today's stock.
                                decimal stockFinal = reader.GetDecimal(2); // Stock actuel en base

                                // a) Calcul Entrées (livraisons d'achats de la journée)
                                decimal entreesJour = 0;
                                // COALESCE turns the empty sum for a product with no lines that
                                // day into 0, so Convert.ToDecimal never receives DBNull.
                                using (var cmdEntrees = new SqliteCommand(@"SELECT COALESCE(SUM(lc.Quantite), 0) 
                                                        FROM LignesCommande lc 
                                                        JOIN Commandes c ON lc.CommandeId = c.Id 
                                                        WHERE lc.ProduitId = @pid AND c.Date = @date", connection))
                                {
                                    cmdEntrees.Parameters.AddWithValue("@pid", pid);
                                    cmdEntrees.Parameters.AddWithValue("@date", dateStr);
                                    entreesJour = Convert.ToDecimal(cmdEntrees.ExecuteScalar());
                                }

                                // b) Calcul Sorties (ventes de la journée)
                                decimal sortiesJour = 0;
                                using (var cmdSorties = new SqliteCommand(@"SELECT COALESCE(SUM(lv.Quantite), 0) 
                                                        FROM LignesVente lv 
                                                        JOIN Ventes v ON lv.VenteId = v.Id 
                                                        WHERE lv.ProduitId = @pid AND v.Date = @date", connection))
                                {
                                    cmdSorties.Parameters.AddWithValue("@pid", pid);
                                    cmdSorties.Parameters.AddWithValue("@date", dateStr);
                                    sortiesJour = Convert.ToDecimal(cmdSorties.ExecuteScalar());
                                }

                                // c) Calcul Stock au Début du Jour : StockDepart = Final - Entrees + Sorties
                                decimal stockDepart = stockFinal - entreesJour + sortiesJour;

                                // Opening stock is worked back from closing stock: with 40 in
                                // stock, 10 received and 15 sold that day, StockDepart is 40 − 10
                                // + 15 = 45.
                                ListePointStock.Add(new PointStockModel
                                {
                                    ProduitId = pid,
                                    NomProduit = nom,
                                    StockDepart = stockDepart,
                                    Entrees = entreesJour,
                                    StockFinal = stockFinal
                                });
                            }
                        }
                    }
                }
            }
        }

        private void BtnSauvegarder_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to save when the statement is empty.
            if (ListePointStock.Count == 0) return;

            // Falls back to today's date when the picker is empty, so the rows are always saved
            // under some date.
            string dateSauvegarde = dpDateRecherche.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd");

            var result = MessageBox.Show("Voulez-vous figer et sauvegarder définitivement le stock de cette journée ?\n\nUne fois enregistré, ce point ne sera plus modifiable.", 
                                        "Clôture du stock", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    using (var connection = DatabaseHelper.GetConnection())
                    {
                        connection.Open();
                        
                        // 1. Supprimer un éventuel ancien point pour cette date
                        var deleteCmd = new SqliteCommand("DELETE FROM HistoriqueStockJournalier WHERE DatePoint = @date", connection);
                        // Removing earlier rows for the date first means the date holds only the
                        // set of rows inserted below.
                        deleteCmd.Parameters.AddWithValue("@date", dateSauvegarde);
                        deleteCmd.ExecuteNonQuery();

                        // 2. Insérer les nouvelles données figées
                        foreach (var item in ListePointStock)
                        {
                            using (var cmd = new SqliteCommand(@"INSERT INTO HistoriqueStockJournalier 
                                                   (DatePoint, ProduitId, NomProduit, StockDepart, Entrees, StockFinal) 
                                                   VALUES (@date, @pid, @nom, @depart, @entrees, @final)", connection))
                            {
                                // Each row is stored with the values shown, including the computed
                                // StockDepart, so a later load reproduces them without
                                // recalculation.
                                cmd.Parameters.AddWithValue("@date", dateSauvegarde);
                                cmd.Parameters.AddWithValue("@pid", item.ProduitId);
                                cmd.Parameters.AddWithValue("@nom", item.NomProduit);
                                cmd.Parameters.AddWithValue("@depart", item.StockDepart);
                                cmd.Parameters.AddWithValue("@entrees", item.Entrees);
                                cmd.Parameters.AddWithValue("@final", item.StockFinal);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    MessageBox.Show("Le point de stock journalier a été sauvegardé avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    btnSauvegarder.Visibility = Visibility.Collapsed; // Empêcher la re-sauvegarde
                }
                catch (Exception ex)
                {
                    // Errors from opening the connection, the delete or any insert all end here
                    // and leave the save button visible.
                    MessageBox.Show("Erreur lors de la sauvegarde : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Reloads the statement each time a date is picked; clearing the picker leaves the current
        /// rows in place.
        /// </summary>
        private void DpDateRecherche_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dpDateRecherche.SelectedDate.HasValue)
            {
                ChargerDonneesStock(dpDateRecherche.SelectedDate.Value);
            }
        }

        /// <summary>
        /// Recomputes for the same date, picking up stock, purchase or sale changes made since the
        /// last load, unless that date already has a saved snapshot.
        /// </summary>
        private void BtnActualiser_Click(object sender, RoutedEventArgs e)
        {
            if (dpDateRecherche.SelectedDate.HasValue)
            {
                ChargerDonneesStock(dpDateRecherche.SelectedDate.Value);
            }
        }
    }
}
