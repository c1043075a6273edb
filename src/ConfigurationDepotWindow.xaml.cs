/*
 * Edits the depot settings (name, address, phones, logo path), which are kept as a single row in
 * ParametresDepot. On open it ensures the table and its later columns exist, then fills the form
 * from the first row. Saving replaces the table's contents with one row that keeps the existing
 * account-control flag, moves or switches the active database file when the depot name changes,
 * and can open a WhatsApp share message. Errors are shown in message boxes rather than thrown to
 * the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace RenvoNor
{
    public partial class ConfigurationDepotWindow : Window
    {
        /// <summary>
        /// Full path of the chosen logo, or empty when none was chosen; txtCheminLogo shows only
        /// the file name, but this full path is what gets saved.
        /// </summary>
        private string cheminLogoSelectionne = string.Empty;

        public ConfigurationDepotWindow()
        {
            InitializeComponent();
            VerifierEtMettreAJourTable();
            ChargerDonneesExistantes();
        }

        /// <summary>
        /// Table creation and column additions run on each open; the inner catches absorb the error
        /// SQLite raises when a column already exists, while the outer catch reports connection or
        /// creation failures.
        /// </summary>
        private void VerifierEtMettreAJourTable()
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // Créer la table si elle n'existe pas du tout
                    var cmd = new SqliteCommand(@"
                        CREATE TABLE IF NOT EXISTS ParametresDepot (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            NomDepot TEXT,
                            Adresse TEXT,
                            Telephone TEXT,
                            Whatsapp TEXT,
                            CheminLogo TEXT,
                            EstConfigure INTEGER,
                            ActiverControleCompte INTEGER DEFAULT 0
                        );", conn);
                    cmd.ExecuteNonQuery();

                    // 💡 AUTO-MIGRATION SÉCURISÉE : Si la colonne Whatsapp n'existe pas encore, on l'ajoute proprement
                    try
                    {
                        // On older tables existing rows get Whatsapp as NULL, which the loader
                        // reads as empty text.
                        new SqliteCommand("ALTER TABLE ParametresDepot ADD COLUMN Whatsapp TEXT;", conn).ExecuteNonQuery();
                    }
                    catch { /* La colonne existe déjà */ }

                    // 💡 AUTO-MIGRATION SÉCURISÉE : Si la colonne ActiverControleCompte n'existe pas encore, on l'ajoute
                    try
                    {
                        // Existing rows get 0 for the new flag.
                        new SqliteCommand("ALTER TABLE ParametresDepot ADD COLUMN ActiverControleCompte INTEGER DEFAULT 0;", conn).ExecuteNonQuery();
                    }
                    catch { /* La colonne existe déjà */ }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur initialisation table paramètres : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChargerDonneesExistantes()
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // Only the first row is read; saving keeps the table at one row.
                    var cmd = new SqliteCommand("SELECT NomDepot, Adresse, Telephone, Whatsapp, CheminLogo FROM ParametresDepot LIMIT 1", conn);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            txtNomDepot.Text = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            txtAdresse.Text = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            txtTelephone.Text = reader.IsDBNull(2) ? "" : reader.GetString(2);
                            txtWhatsapp.Text = reader.IsDBNull(3) ? "" : reader.GetString(3);
                            // NULL columns become "", so the form never holds null text.
                            cheminLogoSelectionne = reader.IsDBNull(4) ? "" : reader.GetString(4);
                            if (!string.IsNullOrEmpty(cheminLogoSelectionne))
                            {
                                // Only the file name is displayed, so C:\Images\logo.png shows as
                                // logo.png.
                                txtCheminLogo.Text = Path.GetFileName(cheminLogoSelectionne);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du chargement des paramètres : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnParcourirLogo_Click(object sender, RoutedEventArgs e)
        {
            // Only PNG and JPEG files are offered.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            // ShowDialog returns bool?, so a cancelled or closed dialog leaves the previous logo
            // untouched.
            if (openFileDialog.ShowDialog() == true)
            {
                cheminLogoSelectionne = openFileDialog.FileName;
                txtCheminLogo.Text = Path.GetFileName(cheminLogoSelectionne);
            }
        }

        private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            string nom = txtNomDepot.Text.Trim();
            string adresse = txtAdresse.Text.Trim();
            string tel = txtTelephone.Text.Trim();
            string wa = txtWhatsapp.Text.Trim();

            // Only the name is required; the other fields may be saved empty.
            if (string.IsNullOrEmpty(nom))
            {
                MessageBox.Show("Veuillez renseigner au moins le nom du dépôt.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();

                    // Conserver la valeur actuelle du contrôle de compte
                    long controleCompte = 0;
                    // The flag is not on this form, so it is read before the delete below and
                    // written back; if the read fails it defaults to 0.
                    try
                    {
                        var getVal = new SqliteCommand("SELECT COALESCE(ActiverControleCompte, 0) FROM ParametresDepot LIMIT 1;", conn);
                        object? res = getVal.ExecuteScalar();
                        // Guards against both an empty table, which yields null, and a NULL column
                        // value.
                        if (res != null && res != DBNull.Value) controleCompte = Convert.ToInt64(res);
                    }
                    catch { }

                    // Deleting every row before inserting one keeps the table at a single row,
                    // whatever it held before.
                    var cmdDelete = new SqliteCommand("DELETE FROM ParametresDepot;", conn);
                    cmdDelete.ExecuteNonQuery();

                    // EstConfigure is always written as 1.
                    var cmdInsert = new SqliteCommand("INSERT INTO ParametresDepot (NomDepot, Adresse, Telephone, Whatsapp, CheminLogo, EstConfigure, ActiverControleCompte) VALUES (@nom, @adr, @tel, @wa, @logo, 1, @controle)", conn);
                    cmdInsert.Parameters.AddWithValue("@nom", nom);
                    cmdInsert.Parameters.AddWithValue("@adr", adresse);
                    cmdInsert.Parameters.AddWithValue("@tel", tel);
                    cmdInsert.Parameters.AddWithValue("@wa", wa);
                    cmdInsert.Parameters.AddWithValue("@logo", cheminLogoSelectionne);
                    cmdInsert.Parameters.AddWithValue("@controle", controleCompte);
                    cmdInsert.ExecuteNonQuery();
                }

                // Renommer le dépôt actif si son nom a changé : la base actuelle prend le nouveau
                // nom, sauf si une base de ce nom existe déjà, sur laquelle on bascule alors.
                if (DatabaseHelper.NomDepotActuel != nom.Replace(" ", "_").ToLowerInvariant())
                {
                    // The comparison lowers the name and turns spaces into underscores, so "Depot
                    // Nord" matches a current name of "depot_nord" and nothing is renamed.
                    string nouveauChemin = DatabaseHelper.GetDbFilePath(nom);
                    if (!File.Exists(nouveauChemin))
                    {
                        // Pooled connections keep the file open, so they are cleared before the move.
                        SqliteConnection.ClearAllPools();
                        // The file is moved before NomDepotActuel is reassigned below.
                        File.Move(DatabaseHelper.GetDbFilePath(), nouveauChemin);
                    }
                    // The raw name is assigned whether the file was moved or an existing database
                    // was found.
                    DatabaseHelper.NomDepotActuel = nom;
                }

                MessageBox.Show("Configuration enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);

                // 💬 PROPOSITION D'ENVOI WHATSAPP DU LIEN CLOUD
                if (!string.IsNullOrEmpty(wa))
                {
                    // Only asked when a WhatsApp number was entered; declining still saves and
                    // closes.
                    var reponse = MessageBox.Show("Voulez-vous ouvrir WhatsApp pour envoyer le lien de suivi sécurisé de votre dépôt ?", "Lien Cloud WhatsApp", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (reponse == MessageBoxResult.Yes)
                    {
                        EnvoyerLienCloudWhatsapp(nom, wa);
                    }
                }

                // Reports success to a ShowDialog caller before the window closes.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Failures in the insert, the file move or the later steps land here; the window
                // stays open so the user can retry.
                MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens WhatsApp's share page with a prefilled message holding the depot's tracking link.
        /// The number keeps only digits and '+', so "+1 (555) 01-23" becomes "+15550123", and the
        /// name and message are escaped with Uri.EscapeDataString. Failing to launch only shows a
        /// warning.
        /// </summary>
        private void EnvoyerLienCloudWhatsapp(string nomDepot, string numeroWhatsapp)
        {
            try
            {
                // Nettoyage du numéro
                string cleanNumber = new string(numeroWhatsapp.ToCharArray().Where(c => char.IsDigit(c) || c == '+').ToArray());
                
                // Lien de suivi cloud
                string lienCloud = $"https://suivi-depot.example/depot.php?nom={Uri.EscapeDataString(nomDepot)}&token=YOUR_ACCESS_TOKEN";

                // Message premium
                string message = $"Bonjour ! Voici votre espace de suivi sécurisé en temps réel pour *{nomDepot}* (Chiffre d'affaires, Achats, Dépenses) :\n\n{lienCloud}\n\n*Digit'TI - Solutions Digitales*";

                // Génération de l'URL WhatsApp
                string waUrl = $"https://api.whatsapp.com/send?phone={cleanNumber}&text={Uri.EscapeDataString(message)}";

                // UseShellExecute hands the URL to the system's default handler; without it, .NET
                // would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(waUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'ouvrir WhatsApp : " + ex.Message, "Erreur WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
