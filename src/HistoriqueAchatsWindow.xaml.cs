/*
 * Shows the purchase history. Every Commandes row, with its supplier's name joined from
 * Fournisseurs, is loaded into ListeAchats with the highest Id first and displayed through a view
 * filtered by the search box. Double-clicking a row opens DetailAchatWindow for that purchase as a
 * modal dialog. Deleting removes the order's LignesCommande rows and its Commandes row inside one
 * transaction and then reloads the list. Otherwise the list is loaded only once, when the control
 * is built.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class HistoriqueAchatsWindow : UserControl
    {
        /// <summary>
        /// Filled by ChargerHistoriqueAchats, which clears it and rebuilds it; the grid reads it
        /// through _vueAchats.
        /// </summary>
        public ObservableCollection<AchatHistoriqueModel> ListeAchats { get; set; } = new ObservableCollection<AchatHistoriqueModel>();
        private ICollectionView? _vueAchats;

        public HistoriqueAchatsWindow()
        {
            InitializeComponent();
            // Loaded before the view is created, so the Refresh at the end of the load does
            // nothing on this call.
            ChargerHistoriqueAchats();

            
            _vueAchats = CollectionViewSource.GetDefaultView(ListeAchats);
            _vueAchats.Filter = FiltrerAchats;
            dgAchats.ItemsSource = _vueAchats;

            // The handler acts on the selected row, so a double-click while nothing is selected
            // does nothing.
            dgAchats.MouseDoubleClick += DgAchats_MouseDoubleClick;
        }

        /// <summary>
        /// Keeps a purchase whose supplier name, date text, formatted amount or whole-number amount
        /// contains the trimmed search text, ignoring case. The last test uses invariant culture
        /// with no decimals or grouping, e.g. 1234.56 becomes "1235", so typing digits finds an
        /// amount whatever MontantTotalStr shows. An empty search keeps every row.
        /// </summary>
        private bool FiltrerAchats(object item)
        {
            if (!(item is AchatHistoriqueModel a))
                return false;

            string recherche = txtRechercheHistoriqueAchat?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(recherche))
                return true;

            return (a.Fournisseur?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (a.Date?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (a.MontantTotalStr?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   a.MontantTotal.ToString("0", System.Globalization.CultureInfo.InvariantCulture).Contains(recherche, StringComparison.OrdinalIgnoreCase);
        }

        private void TxtRechercheHistoriqueAchat_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs the filter over every row on each change of search text.
            _vueAchats?.Refresh();
        }

        private void ChargerHistoriqueAchats()
        {
            ListeAchats.Clear();
            using (var conn = DatabaseHelper.GetConnection()) 
            {
                conn.Open();
                
                // The LEFT JOIN keeps orders whose supplier row no longer exists, for instance
                // after a delete in the supplier screen, and COALESCE labels them 'Fournisseur
                // inconnu'.
                var cmd = new SqliteCommand(@"
                    SELECT c.Id, c.Date, COALESCE(f.Nom, 'Fournisseur inconnu'), c.MontantTotal 
                    FROM Commandes c 
                    LEFT JOIN Fournisseurs f ON c.FournisseurId = f.Id
                    ORDER BY c.Id DESC", conn);
                
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Each column is checked for NULL, so a missing value becomes 0, an empty
                        // string or 0m instead of making the read throw.
                        int id = !r.IsDBNull(0) ? r.GetInt32(0) : 0;
                        string date = !r.IsDBNull(1) ? r.GetString(1) : string.Empty;
                        string fournisseur = !r.IsDBNull(2) ? r.GetString(2) : string.Empty;
                        // Convert.ToDecimal takes whatever the column holds, whether integer, real
                        // or numeric text; invariant culture makes text such as "12.5" parse with
                        // a dot as the decimal separator.
                        decimal montant = !r.IsDBNull(3) ? Convert.ToDecimal(r.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) : 0m;

                        ListeAchats.Add(new AchatHistoriqueModel
                        {
                            Id = id,
                            Date = date,
                            Fournisseur = fournisseur,
                            MontantTotal = montant
                        });
                    }
                }
            }
            _vueAchats?.Refresh();
        }

        /// <summary>
        /// ShowDialog blocks until the detail window closes; the list is not reloaded afterwards.
        /// </summary>
        private void DgAchats_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgAchats.SelectedItem is AchatHistoriqueModel achat)
            {
                DetailAchatWindow detailWin = new DetailAchatWindow(achat);
                detailWin.ShowDialog();
            }
        }

        private void BtnSupprimerAchat_Click(object sender, RoutedEventArgs e)
        {
            if (dgAchats.SelectedItem is AchatHistoriqueModel achatSelectionne)
            {
                MessageBoxResult confirm = MessageBox.Show(
                    $"Voulez-vous vraiment supprimer cet achat (Fournisseur : {achatSelectionne.Fournisseur}) ?", 
                    "Confirmation de suppression (Admin)", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Warning);

                if (confirm == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var conn = DatabaseHelper.GetConnection())
                        {
                            conn.Open();
                            
                            // Both deletes share one transaction, so the order and its lines
                            // disappear together or not at all. Microsoft.Data.Sqlite requires
                            // each command run during the transaction to be given it, hence the
                            // third constructor argument.
                            using (var transaction = conn.BeginTransaction())
                            {
                                try
                                {
                                    
                                    // Lines go first, so the order row is never removed while its
                                    // lines remain.
                                    var cmdLignes = new SqliteCommand("DELETE FROM LignesCommande WHERE CommandeId = @id", conn, transaction);
                                    cmdLignes.Parameters.AddWithValue("@id", achatSelectionne.Id);
                                    cmdLignes.ExecuteNonQuery();

                                    
                                    var cmdAchat = new SqliteCommand("DELETE FROM Commandes WHERE Id = @id", conn, transaction);
                                    cmdAchat.Parameters.AddWithValue("@id", achatSelectionne.Id);
                                    cmdAchat.ExecuteNonQuery();

                                    transaction.Commit();
                                }
                                catch
                                {
                                    // Rollback undoes a lines delete that succeeded before the
                                    // order delete failed. Rethrowing passes the error to the
                                    // outer catch, which shows it and skips the reload.
                                    transaction.Rollback();
                                    throw;
                                }
                            }
                        }

                        
                        // Reloaded only after a successful commit, so the grid drops the removed
                        // purchase.
                        ChargerHistoriqueAchats();
                        MessageBox.Show("Achat supprimé avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur lors de la suppression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un achat dans le tableau à supprimer.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
