/*
 * Manages the application's user accounts, the session history and the startup password setting,
 * all stored in SQLite through connections from DatabaseHelper. The constructor first makes sure
 * the tables exist, then fills two observable collections that the grids display, so later reloads
 * only need to clear and refill them. One form both adds and edits users: a nullable id field
 * switches it between insert and update, and it is reset after each save. Turning on the startup
 * password requires an Administrateur account, and deleting the last one turns it back off. A
 * factory reset wipes the data, reloads this view and swaps the dashboard window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class UtilisateursWindow : UserControl
    {
        /// <summary>
        /// Null means the form inserts a new user. BtnModifier_Click sets it to the selected row's
        /// Id, which turns the next save into an UPDATE of that row. A successful save in
        /// BtnAjouterUtilisateur_Click clears it again.
        /// </summary>
        private int? utilisateurIdEnCoursModification = null;

        /// <summary>
        /// Bound once to dgUtilisateurs in the constructor. ChargerUtilisateurs refills this same
        /// instance, so the grid updates without being rebound.
        /// </summary>
        public ObservableCollection<UtilisateurModel> ListeUtilisateurs { get; set; }
            = new ObservableCollection<UtilisateurModel>();

        /// <summary>
        /// Bound to dgSessions. It is refilled in place by ChargerSessions for the same reason.
        /// </summary>
        public ObservableCollection<SessionLogModel> ListeSessions { get; set; }
            = new ObservableCollection<SessionLogModel>();

        public UtilisateursWindow()
        {
            InitializeComponent();
            // The tables must exist before the loaders below query Utilisateurs and Sessions.
            // Otherwise the first run on an empty database would fail.
            VerifierEtMettreAJourTables();
            ChargerRoles();
            ChargerUtilisateurs();
            ChargerEtatControleCompte();
            ChargerSessions();

            // Binding after the initial load is fine because the collections are observable. Later
            // Clear and Add calls still reach the grids.
            dgUtilisateurs.ItemsSource = ListeUtilisateurs;
            dgSessions.ItemsSource = ListeSessions;
        }

        private void VerifierEtMettreAJourTables()
        {
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // Création des tables Utilisateurs et Sessions si inexistantes
                string sqlTables = @"
                    CREATE TABLE IF NOT EXISTS Utilisateurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        MotDePasse TEXT NOT NULL,
                        Role TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Sessions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        NomUtilisateur TEXT NOT NULL,
                        DateConnexion TEXT NOT NULL,
                        HeureConnexion TEXT NOT NULL,
                        HeureDeconnexion TEXT,
                        DureeSession TEXT
                    );";
                // IF NOT EXISTS makes this idempotent. It runs again after a factory reset without
                // touching existing rows.
                new SqliteCommand(sqlTables, conn).ExecuteNonQuery();

                // Tentative d'ajout de ActiverControleCompte si pas encore migré
                try
                {
                    // Any failure here is ignored, including the column already existing, so the
                    // constructor always continues. Existing rows get 0 through the DEFAULT, which
                    // leaves the control off.
                    new SqliteCommand("ALTER TABLE ParametresDepot ADD COLUMN ActiverControleCompte INTEGER DEFAULT 0;", conn).ExecuteNonQuery();
                }
                catch { /* Colonne déjà existante */ }
            }
        }

        // ========================================
        // CONTRÔLE COMPTE AU DÉMARRAGE
        // ========================================
        private void ChargerEtatControleCompte()
        {
            try
            {
                // If reading the setting throws, the box shows unchecked.
                chkActiverControleCompte.IsChecked = MainWindow.EstControleCompteActive();
            }
            catch
            {
                chkActiverControleCompte.IsChecked = false;
            }
        }

        private void ChkActiverControleCompte_Click(object sender, RoutedEventArgs e)
        {
            // By the time Click is raised, WPF has already toggled the CheckBox. So this is the
            // state the user is asking for, not the previous one.
            bool estActive = chkActiverControleCompte.IsChecked == true;
            try
            {
                using (SqliteConnection conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();

                    // Si on tente d'activer, on vérifie s'il y a au moins un administrateur créé
                    if (estActive)
                    {
                        // An admin only counts if its name is not blank after trimming. COALESCE
                        // turns a NULL name into '' so it is excluded.
                        string sqlVerifier = "SELECT COUNT(*) FROM Utilisateurs WHERE Role = 'Administrateur' AND TRIM(COALESCE(Nom, '')) != '';";
                        var checkCmd = new SqliteCommand(sqlVerifier, conn);
                        long nbAdmins = (long)checkCmd.ExecuteScalar();

                        if (nbAdmins == 0)
                        {
                            // The box is unchecked again, and the method returns before the
                            // UPDATE. The stored setting stays as it was.
                            chkActiverControleCompte.IsChecked = false;
                            MessageBox.Show("Vous devez d'abord créer au moins un compte avec le rôle 'Administrateur' ci-dessous avant d'activer le contrôle par mot de passe au démarrage.",
                                "Compte Administrateur requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // There is no WHERE clause, so every row of ParametresDepot gets the value: 1
                    // for enabled, 0 for disabled.
                    string sql = "UPDATE ParametresDepot SET ActiverControleCompte = @val;";
                    using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@val", estActive ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                }
                MessageBox.Show(estActive
                    ? "Contrôle des comptes ACTIVÉ ! Un identifiant et un mot de passe seront demandés au prochain démarrage."
                    : "Contrôle des comptes DÉSACTIVÉ ! L'application s'ouvrira directement sans mot de passe.",
                    "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChargerRoles()
        {
            // Items are added only when the list is empty. Entries already declared in XAML are
            // kept, and calling this again adds no duplicates.
            if (cbRole.Items.Count == 0)
            {
                cbRole.Items.Add("Administrateur");
                cbRole.Items.Add("Gestionnaire");
                cbRole.Items.Add("Caissier");
            }
        }

        private void ChargerUtilisateurs()
        {
            ListeUtilisateurs.Clear();
            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The password column is never read into the model. Newest users come first
                // because of Id DESC. Errors here are not caught, unlike in ChargerSessions.
                string sql = "SELECT Id, Nom, Role FROM Utilisateurs ORDER BY Id DESC";
                SqliteCommand cmd = new SqliteCommand(sql, conn);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeUtilisateurs.Add(new UtilisateurModel
                        {
                            Id = reader.GetInt32(0),
                            Nom = reader.GetString(1),
                            Role = reader.GetString(2)
                        });
                    }
                }
            }
        }

        private void ChargerSessions()
        {
            ListeSessions.Clear();
            try
            {
                using (SqliteConnection conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // COALESCE replaces a NULL logout time with 'En cours...' and a NULL duration
                    // with '-'. A session that is still open then reads as text, so GetString
                    // never hits a NULL in those columns.
                    string sql = "SELECT Id, NomUtilisateur, DateConnexion, HeureConnexion, COALESCE(HeureDeconnexion, 'En cours...'), COALESCE(DureeSession, '-') FROM Sessions ORDER BY Id DESC";
                    SqliteCommand cmd = new SqliteCommand(sql, conn);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeSessions.Add(new SessionLogModel
                            {
                                Id = reader.GetInt32(0),
                                NomUtilisateur = reader.GetString(1),
                                DateConnexion = reader.GetString(2),
                                HeureConnexion = reader.GetString(3),
                                HeureDeconnexion = reader.GetString(4),
                                DureeSession = reader.GetString(5)
                            });
                        }
                    }
                }
            }
            catch { }
        }

        private void BtnAjouterUtilisateur_Click(object sender, RoutedEventArgs e)
        {
            string nom = txtNomUtilisateur.Text.Trim();
            // Trimming means a password made only of spaces counts as empty. In edit mode that
            // keeps the stored password.
            string mdp = txtMotDePasse.Password.Trim();
            // Handles both ComboBoxItem entries from XAML and plain strings added by ChargerRoles.
            // With no selection, role becomes empty and the check below stops the save.
            string role = cbRole.SelectedItem is ComboBoxItem itemRole
                ? itemRole.Content?.ToString() ?? string.Empty
                : cbRole.SelectedItem?.ToString() ?? string.Empty;

            if (string.IsNullOrEmpty(nom) || string.IsNullOrEmpty(role))
            {
                MessageBox.Show("Veuillez remplir le nom et sélectionner un rôle.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using (SqliteConnection conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // Construction de la requête intelligente
                string sql;
                // In insert mode a password is required. When editing, an empty password selects
                // the UPDATE form without MotDePasse, so the existing value stays. For example,
                // editing Id 7 with the password left blank binds only @nom, @role and @id.
                if (!utilisateurIdEnCoursModification.HasValue)
                {
                    // Ajout simple : le mot de passe est nécessaire
                    if (string.IsNullOrEmpty(mdp))
                    {
                        MessageBox.Show("Veuillez saisir un mot de passe.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    sql = "INSERT INTO Utilisateurs (Nom, MotDePasse, Role) VALUES (@nom, @mdp, @role)";
                }
                else
                {
                    // Modification
                    sql = string.IsNullOrEmpty(mdp)
                        ? "UPDATE Utilisateurs SET Nom = @nom, Role = @role WHERE Id = @id"
                        : "UPDATE Utilisateurs SET Nom = @nom, MotDePasse = @mdp, Role = @role WHERE Id = @id";
                }

                SqliteCommand cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@nom", nom);
                cmd.Parameters.AddWithValue("@role", role);
                // The value returned by MainWindow.HacherMotDePasse is stored, never the typed
                // text. @mdp is bound only when the chosen SQL uses it.
                if (!string.IsNullOrEmpty(mdp)) cmd.Parameters.AddWithValue("@mdp", MainWindow.HacherMotDePasse(mdp));
                // @id is bound only in edit mode, which is also the only case where the SQL
                // contains @id.
                if (utilisateurIdEnCoursModification.HasValue) cmd.Parameters.AddWithValue("@id", utilisateurIdEnCoursModification.Value);

                cmd.ExecuteNonQuery();
            }

            // Resets the form to insert mode: the id is cleared and the button caption restored.
            // It then reloads the grid so the new or changed row appears.
            txtNomUtilisateur.Clear(); txtMotDePasse.Clear(); cbRole.SelectedIndex = -1;
            utilisateurIdEnCoursModification = null; btnAjouter.Content = "Ajouter Utilisateur";
            ChargerUtilisateurs();
            MessageBox.Show("Opération effectuée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnModifier_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected.
            UtilisateurModel? selected = dgUtilisateurs.SelectedItem as UtilisateurModel;
            if (selected != null)
            {
                txtNomUtilisateur.Text = selected.Nom;
                txtMotDePasse.Clear(); // Mettez vide par sécurité pour ne pas afficher le mdp actuel en clair

                // Matches either a ComboBoxItem by its Content or a plain string item by its text.
                // If no item matches, the previous role selection stays.
                foreach (var item in cbRole.Items)
                {
                    if (item is ComboBoxItem comboItem)
                    {
                        if (comboItem.Content?.ToString() == selected.Role) { cbRole.SelectedItem = comboItem; break; }
                    }
                    if (item?.ToString() == selected.Role)
                    {
                        cbRole.SelectedItem = item;
                        break;
                    }
                }

                // Only the id and the button caption change here. Nothing is written until the
                // save button is clicked.
                utilisateurIdEnCoursModification = selected.Id;
                btnAjouter.Content = "Mettre à jour";
            }
        }

        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            UtilisateurModel? selected = dgUtilisateurs.SelectedItem as UtilisateurModel;
            if (selected != null)
            {
                if (MessageBox.Show($"Supprimer l'utilisateur '{selected.Nom}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    using (SqliteConnection conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        SqliteCommand cmd = new SqliteCommand("DELETE FROM Utilisateurs WHERE Id = @id", conn);
                        cmd.Parameters.AddWithValue("@id", selected.Id);
                        cmd.ExecuteNonQuery();

                        // Lors de la suppression d'un utilisateur, vérifier s'il reste des administrateurs.
                        // Sinon, désactiver automatiquement le mot de passe de démarrage.
                        string checkSql = "SELECT COUNT(*) FROM Utilisateurs WHERE Role = 'Administrateur';";
                        SqliteCommand checkCmd = new SqliteCommand(checkSql, conn);
                        long nbAdmins = (long)checkCmd.ExecuteScalar();
                        if (nbAdmins == 0)
                        {
                            string sqlDesactiver = "UPDATE ParametresDepot SET ActiverControleCompte = 0;";
                            new SqliteCommand(sqlDesactiver, conn).ExecuteNonQuery();
                            chkActiverControleCompte.IsChecked = false;
                        }
                    }
                    // The reload runs after the connection block is disposed.
                    ChargerUtilisateurs();
                }
            }
        }
        private void BtnActualiserSessions_Click(object sender, RoutedEventArgs e)
        {
            ChargerSessions();
        }

        private void BtnModeUsine_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("ATTENTION : Voulez-vous effacer TOUTES les données (Produits, Clients, Fournisseurs, Pousseurs/Livreurs, Paramètres du Dépôt, Ventes, Caisse, Utilisateurs, etc.) pour une remise à zéro complète ?", "Confirmation Mode Usine", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // The following steps run in order: re-create the tables, reload both grids,
                    // and clear the checkbox. This leaves the view matching the emptied database.
                    DatabaseHelper.ReinitialiserModeUsineTotal();
                    VerifierEtMettreAJourTables();
                    ChargerUtilisateurs();
                    ChargerSessions();
                    chkActiverControleCompte.IsChecked = false;
                    MessageBox.Show("Réinitialisation Mode Usine terminée avec succès !\n\nToutes les données ont été intégralement effacées. Vous allez maintenant pouvoir reconfigurer le dépôt à neuf.", "Mode Usine Réussi", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Rouvrir la fenêtre de Configuration du Dépôt
                    var ancienDash = System.Windows.Application.Current.Windows.OfType<DashboardWindow>().FirstOrDefault();
                    ConfigurationDepotWindow configWindow = new ConfigurationDepotWindow();
                    // ShowDialog blocks until the configuration window closes. So the check below
                    // sees every window opened in the meantime.
                    configWindow.ShowDialog();

                    // When ancienDash is null, any open dashboard counts as new.
                    bool newDashOpen = System.Windows.Application.Current.Windows.OfType<DashboardWindow>().Any(w => w != ancienDash);
                    // A dashboard is created here only if none other than the old one is open.
                    // This ensures one is showing after the old one is closed below.
                    if (!newDashOpen)
                    {
                        DashboardWindow dash = new DashboardWindow();
                        dash.Show();
                    }
                    ancienDash?.Close();
                }
                catch (Exception ex)
                {
                    // A failure at any step skips the remaining ones, including the dashboard
                    // swap. Only the message is shown.
                    MessageBox.Show("Erreur lors de la réinitialisation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
