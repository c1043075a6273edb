/*
 * Manages the supplier list: creates the Fournisseurs table if needed, loads every row into
 * ListeFournisseurs, and shows it through a filtered view that the search box refreshes. One form
 * serves both adding and editing. BtnModifier_Click copies the selected row into the text boxes
 * and stores its Id in idEnCours, so the next BtnAjouter_Click updates that row instead of
 * inserting a new one. Each save or delete writes straight to the database and then reloads the
 * whole list, so the grid shows stored values, including the principal flag cleared on other rows.
 * Each handler opens its own connection through DatabaseHelper.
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
    

    public partial class FournisseursWindow : UserControl
    {
        /// <summary>
        /// Filled only by ChargerDonnees, which clears it and rebuilds it from the database after
        /// every write; the grid reads it through _vueFournisseurs rather than directly.
        /// </summary>
        public ObservableCollection<FournisseurModel> ListeFournisseurs { get; set; } = new ObservableCollection<FournisseurModel>();
        /// <summary>
        /// Default view over ListeFournisseurs that carries the search filter; it stays null until
        /// the end of the constructor.
        /// </summary>
        private ICollectionView? _vueFournisseurs;
        
        /// <summary>
        /// Id of the row being edited, or null when the form adds a new supplier; it decides
        /// between INSERT and UPDATE and picks the duplicate query in BtnAjouter_Click.
        /// </summary>
        private int? idEnCours = null;

        public FournisseursWindow()
        {
            InitializeComponent();
            // The table and its EstPrincipal column must exist before the SELECT in
            // ChargerDonnees, which reads that column.
            VerifierTable();
            // Runs before the view exists, so its Refresh call does nothing here; the view created
            // below is built over the already filled collection.
            ChargerDonnees();

            _vueFournisseurs = CollectionViewSource.GetDefaultView(ListeFournisseurs);
            // Rows added to the collection later pass through this filter as they arrive, but a
            // change of search text needs an explicit Refresh.
            _vueFournisseurs.Filter = FiltrerFournisseurs;
            dgFournisseurs.ItemsSource = _vueFournisseurs;
        }

        /// <summary>
        /// Keeps a supplier whose name, phone or address contains the trimmed search text, ignoring
        /// case, e.g. " rue " becomes "rue" and matches the address "12 Rue Haute". An empty or
        /// all-space search keeps every row.
        /// </summary>
        private bool FiltrerFournisseurs(object item)
        {
            if (!(item is FournisseurModel f))
                return false;

            string recherche = txtRechercheFournisseur?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(recherche))
                return true;

            return (f.Nom?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (f.Telephone?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (f.Adresse?.Contains(recherche, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private void TxtRechercheFournisseur_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The view does not watch the text box, so each keystroke must re-run the filter over
            // all rows.
            _vueFournisseurs?.Refresh();
        }

        /// <summary>
        /// Creates the table on first use, then tries to add the EstPrincipal column, which the
        /// CREATE statement does not include.
        /// </summary>
        private void VerifierTable()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                var cmd = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Fournisseurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                        Nom TEXT, 
                        Telephone TEXT, 
                        Adresse TEXT
                    );", conn);
                cmd.ExecuteNonQuery();

                
                // ALTER TABLE fails once the column already exists, which is the case on every run
                // after the one that added it; the empty catch lets that failure pass so
                // construction continues.
                try
                {
                    new SqliteCommand("ALTER TABLE Fournisseurs ADD COLUMN EstPrincipal INTEGER DEFAULT 0;", conn).ExecuteNonQuery();
                }
                catch { }
            }
        }

        private void ChargerDonnees()
        {
            // Cleared first so that reloading after a save or delete does not duplicate rows.
            ListeFournisseurs.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                
                // COALESCE turns NULL text into empty strings and a NULL flag into 0, so GetString
                // and GetInt32 below never meet a NULL.
                var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, ''), COALESCE(Telephone, ''), COALESCE(Adresse, ''), COALESCE(EstPrincipal, 0) FROM Fournisseurs", conn);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Only a stored 1 marks the principal; any other value, such as 0 or 2,
                        // reads as false.
                        ListeFournisseurs.Add(new FournisseurModel
                        {
                            Id = r.GetInt32(0),
                            Nom = r.GetString(1),
                            Telephone = r.GetString(2),
                            Adresse = r.GetString(3),
                            EstPrincipal = r.GetInt32(4) == 1
                        });
                    }
                    
                }
            }

            _vueFournisseurs?.Refresh();
        }

        /// <summary>
        /// Saves the form. It checks that all three fields are filled and that no other supplier
        /// uses the name, settles the principal flag, then inserts a row when idEnCours is null or
        /// updates that row otherwise, and finally resets the form and reloads the list.
        /// </summary>
        private void BtnAjouter_Click(object sender, RoutedEventArgs e)
        {
            string nom = txtNom.Text.Trim();
            string tel = txtTel.Text.Trim();
            string adresse = txtAdresse.Text.Trim();

            // The values are already trimmed, so a field holding only spaces counts as empty.
            if (string.IsNullOrWhiteSpace(nom) || string.IsNullOrWhiteSpace(tel) || string.IsNullOrWhiteSpace(adresse))
            {
                MessageBox.Show("⚠️ Tous les champs sont obligatoires :\n\nVeuillez renseigner le Nom du fournisseur, son numéro de Téléphone et son Adresse.", "Champs manquants", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A null checkbox, an unchecked box and the indeterminate state all give 0.
            int isPrincipal = chkPrincipal?.IsChecked == true ? 1 : 0;

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // The stored name is trimmed and lowercased, and the typed name is already
                // trimmed, so "  Acme " and "acme" count as the same supplier. When editing, the
                // row's own Id is excluded so keeping its name is not a duplicate. SQLite's LOWER
                // folds only ASCII letters, so .NET's lowercase replaces it here ("École" = "école").
                conn.CreateFunction("lower", (string? texte) => texte?.ToLowerInvariant());
                string sqlCheck = idEnCours == null 
                    ? "SELECT COUNT(*) FROM Fournisseurs WHERE LOWER(TRIM(Nom)) = LOWER(@nom)" 
                    : "SELECT COUNT(*) FROM Fournisseurs WHERE LOWER(TRIM(Nom)) = LOWER(@nom) AND Id != @id";

                using (var checkCmd = new SqliteCommand(sqlCheck, conn))
                {
                    checkCmd.Parameters.AddWithValue("@nom", nom);
                    // @id is bound only in edit mode, because only that query text refers to it.
                    if (idEnCours != null) checkCmd.Parameters.AddWithValue("@id", idEnCours.Value);
                    
                    // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long; any
                    // match stops the save before anything is written.
                    if ((long)(checkCmd.ExecuteScalar() ?? 0L) > 0)
                    {
                        MessageBox.Show($"Le fournisseur '{nom}' est déjà enregistré !", "Doublon détecté", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                
                // Counted after the duplicate check. On an empty table, the supplier being added
                // becomes principal even if the box is unchecked.
                var cmdCount = new SqliteCommand("SELECT COUNT(*) FROM Fournisseurs", conn);
                long totalFournisseurs = (long)(cmdCount.ExecuteScalar() ?? 0L);
                if (totalFournisseurs == 0)
                {
                    isPrincipal = 1;
                }

                
                // Clearing every row and then writing 1 on the saved row leaves that row as the
                // only one flagged, e.g. with A flagged and B saved as principal, A drops to 0 and
                // B gets 1. With the box unchecked the reset is skipped, so editing the current
                // principal that way leaves no row flagged.
                if (isPrincipal == 1)
                {
                    var cmdReset = new SqliteCommand("UPDATE Fournisseurs SET EstPrincipal = 0", conn);
                    cmdReset.ExecuteNonQuery();
                }

                // Captured before idEnCours is reset below, because the closing message still
                // needs to know which branch ran.
                bool isNewRecord = idEnCours == null;
                string sql = isNewRecord
                    ? "INSERT INTO Fournisseurs (Nom, Telephone, Adresse, EstPrincipal) VALUES (@n, @t, @a, @p)"
                    : "UPDATE Fournisseurs SET Nom=@n, Telephone=@t, Adresse=@a, EstPrincipal=@p WHERE Id=@id";

                var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@n", nom);
                cmd.Parameters.AddWithValue("@t", tel);
                cmd.Parameters.AddWithValue("@a", adresse);
                cmd.Parameters.AddWithValue("@p", isPrincipal);
                if (idEnCours != null) cmd.Parameters.AddWithValue("@id", idEnCours.Value);

                cmd.ExecuteNonQuery();

                // Returns the form to add mode; the button label and idEnCours are reset together
                // so that the next click inserts.
                txtNom.Clear();
                txtTel.Clear();
                txtAdresse.Clear();
                if (chkPrincipal != null) chkPrincipal.IsChecked = false;
                idEnCours = null;
                btnAjouter.Content = "+ Ajouter Fournisseur";

                // A full reload is needed because the reset above may have changed EstPrincipal on
                // other rows, which the models in memory would not show.
                ChargerDonnees();
                
                if (isNewRecord)
                {
                    MessageBox.Show($"Fournisseur '{nom}' ajouté avec succès !\n\n💡 Rappel : Pensez à renseigner ses tarifs dans l'onglet 'Tarif Fournisseur'.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Fournisseur mis à jour avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Switches the form to edit mode for the selected row by copying its fields in and setting
        /// idEnCours, so the next BtnAjouter_Click updates that Id; nothing is written until then.
        /// </summary>
        private void BtnModifier_Click(object sender, RoutedEventArgs e)
        {
            if (dgFournisseurs.SelectedItem is FournisseurModel fournisseurSelectionne)
            {
                txtNom.Text = fournisseurSelectionne.Nom;
                txtTel.Text = fournisseurSelectionne.Telephone;
                txtAdresse.Text = fournisseurSelectionne.Adresse;
                if (chkPrincipal != null) chkPrincipal.IsChecked = fournisseurSelectionne.EstPrincipal;
                idEnCours = fournisseurSelectionne.Id;
                btnAjouter.Content = "Mettre à jour";
            }
            else 
            {
                MessageBox.Show("Veuillez sélectionner un fournisseur à modifier dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// After confirmation, deletes the supplier's TarifsFournisseurs rows and then the supplier
        /// row itself, both by the same Id, and reloads the list.
        /// </summary>
        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            if (dgFournisseurs.SelectedItem is FournisseurModel fournisseurSelectionne)
            {
                MessageBoxResult result = MessageBox.Show($"Voulez-vous vraiment supprimer le fournisseur '{fournisseurSelectionne.Nom}' ainsi que sa grille tarifaire associée ?", "Confirmation de suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        // Any error from the tariff delete, such as that table not existing, is
                        // swallowed so that the supplier row is still removed.
                        try
                        {
                            var cmdTarif = new SqliteCommand("DELETE FROM TarifsFournisseurs WHERE FournisseurId = @id", conn);
                            cmdTarif.Parameters.AddWithValue("@id", fournisseurSelectionne.Id);
                            cmdTarif.ExecuteNonQuery();
                        }
                        catch { }

                        // Other tables that hold this Id, such as Commandes, are left untouched;
                        // the purchase history then labels those orders 'Fournisseur inconnu'.
                        var cmd = new SqliteCommand("DELETE FROM Fournisseurs WHERE Id = @id", conn);
                        cmd.Parameters.AddWithValue("@id", fournisseurSelectionne.Id);
                        cmd.ExecuteNonQuery();
                    }
                    ChargerDonnees();
                    MessageBox.Show("Fournisseur supprimé avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un fournisseur à supprimer dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
