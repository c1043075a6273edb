/*
 * Manages delivery people: ensures the Livreurs table exists, loads each Id and name into
 * ListeLivreurs, and shows them through a view filtered by the search box. Adding inserts one row
 * from the name box. Deleting is started from a button inside a grid row and removes that row's
 * record. After each write the whole list is reloaded from the database, and errors while loading,
 * adding or deleting are shown in a message box instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    /// <summary>
    /// One Livreurs row as shown in the grid; the loader here fills only Id and Nom.
    /// </summary>
    public class LivreurModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
    }

    public partial class GestionLivreursWindow : UserControl
    {
        /// <summary>
        /// Rebuilt from the database by ChargerLivreurs after every add or delete; the grid reads
        /// it through _vueLivreurs.
        /// </summary>
        public ObservableCollection<LivreurModel> ListeLivreurs { get; set; } = new ObservableCollection<LivreurModel>();
        private ICollectionView? _vueLivreurs;

        public GestionLivreursWindow()
        {
            InitializeComponent();
            VerifierTableLivreurs();
            // Loads before the view exists, so the Refresh inside is skipped on this first call;
            // the view is then built over the filled list.
            ChargerLivreurs();

            _vueLivreurs = CollectionViewSource.GetDefaultView(ListeLivreurs);
            _vueLivreurs.Filter = FiltrerLivreurs;
            dgLivreurs.ItemsSource = _vueLivreurs;
        }

        /// <summary>
        /// Keeps a row when its name, or its Id written as digits, contains the trimmed search
        /// text, ignoring case; e.g. a search of "1" keeps Ids 1, 10 and 21 as well as any name
        /// containing 1. An empty search keeps every row.
        /// </summary>
        private bool FiltrerLivreurs(object item)
        {
            if (!(item is LivreurModel l))
                return false;

            string recherche = txtRechercheLivreur?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(recherche))
                return true;

            return (l.Nom?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (l.Id.ToString().Contains(recherche, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtRechercheLivreur_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The view does not react to the text box by itself, so each change of search text
            // needs this explicit Refresh.
            _vueLivreurs?.Refresh();
        }

        /// <summary>
        /// Creates the table on first use. Any error is swallowed; if the table is then missing,
        /// the SELECT in ChargerLivreurs fails and that method reports it.
        /// </summary>
        private void VerifierTableLivreurs()
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    var cmd = new SqliteCommand(@"
                        CREATE TABLE IF NOT EXISTS Livreurs (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Nom TEXT
                        );", conn);
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        private void ChargerLivreurs()
        {
            // Cleared outside the try, so a failed read leaves the list empty or holding only the
            // rows read before the error.
            ListeLivreurs.Clear();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // COALESCE maps a NULL name to an empty string, so GetString never meets a
                    // NULL.
                    var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Livreurs", conn);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            ListeLivreurs.Add(new LivreurModel
                            {
                                Id = r.GetInt32(0),
                                Nom = r.GetString(1)
                            });
                        }
                    }
                }
                _vueLivreurs?.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors du chargement des livreurs : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inserts one row per click with the trimmed name. Names are not compared with existing
        /// rows, so the same name can be added twice under different Ids.
        /// </summary>
        private void BtnAjouter_Click(object sender, RoutedEventArgs e)
        {
            string nom = txtNomLivreur.Text.Trim();

            // Trimming first means a name made only of spaces is rejected here.
            if (string.IsNullOrEmpty(nom))
            {
                MessageBox.Show("Veuillez saisir le nom du livreur ou pousseur.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    var cmd = new SqliteCommand("INSERT INTO Livreurs (Nom) VALUES (@nom)", conn);
                    cmd.Parameters.AddWithValue("@nom", nom);
                    cmd.ExecuteNonQuery();
                }
                // Cleared only after a successful insert; when the insert throws, this is skipped
                // and the typed name stays in the box.
                txtNomLivreur.Text = string.Empty;
                ChargerLivreurs();
                MessageBox.Show("Livreur ajouté avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'ajout : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Wired to a button inside each grid row, whose DataContext is that row's LivreurModel, so
        /// the deleted record is the one on the clicked row whatever the grid selection. A sender
        /// without such a context does nothing.
        /// </summary>
        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is LivreurModel livreur)
            {
                var result = MessageBox.Show($"Voulez-vous vraiment supprimer {livreur.Nom} ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var conn = DatabaseHelper.GetConnection())
                        {
                            conn.Open();
                            var cmd = new SqliteCommand("DELETE FROM Livreurs WHERE Id = @id", conn);
                            cmd.Parameters.AddWithValue("@id", livreur.Id);
                            cmd.ExecuteNonQuery();
                        }
                        ChargerLivreurs();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Erreur lors de la suppression : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
