/*
 * Keeps a list of clients in a SQLite Clients table and shows it in a WPF control. The constructor
 * makes sure the table exists, loads every row into ListeClients, and wraps that collection in a
 * filtered default view bound to the grid. Typing in the search box only refreshes the view, which
 * re-runs the in-memory filter without querying the database. One button both adds and updates:
 * idEnCours chooses which, set by BtnModifier_Click and cleared by ViderChampsClient. Each save or
 * delete opens its own connection and then reloads the whole list from the table.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenvoNor
{
    public partial class ClientsWindow : UserControl
    {
        /// <summary>
        /// Filtered view over ListeClients; it is null until the constructor assigns it, which is
        /// why Refresh is called through the null-conditional operator.
        /// </summary>
        private ICollectionView? _vueClients;
        /// <summary>
        /// Id of the client loaded into the form for editing; null means add mode. It selects both
        /// the duplicate-check SQL and the save SQL in BtnAjouter_Click.
        /// </summary>
        private int? idEnCours = null;

        public System.Collections.ObjectModel.ObservableCollection<ClientModel> ListeClients { get; set; } = new System.Collections.ObjectModel.ObservableCollection<ClientModel>();

        public ClientsWindow()
        {
            InitializeComponent();
            // The table must exist before ChargerDonnees selects from it, so this call has to come
            // first.
            VerifierTable();
            // Runs before _vueClients is assigned, so its closing Refresh is skipped here; the
            // view built below already sees the loaded items.
            ChargerDonnees();

            // GetDefaultView returns the view WPF keeps for this collection, so the filter set
            // here also applies after later Clear and Add calls on ListeClients.
            _vueClients = CollectionViewSource.GetDefaultView(ListeClients);
            _vueClients.Filter = FiltrerClients;
            dgClients.ItemsSource = _vueClients;
        }

        /// <summary>
        /// Keeps a client when the trimmed search text is empty or appears, ignoring case, in the
        /// name, phone or address; for example 'rue' matches the address 'Rue Haute'. Items that
        /// are not ClientModel are hidden.
        /// </summary>
        private bool FiltrerClients(object item)
        {
            if (item is not ClientModel c) return false;
            // A null box or null text counts as an empty search, which shows every row.
            var terme = txtRechercheClient?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(terme)) return true;
            return (c.Nom?.Contains(terme, StringComparison.OrdinalIgnoreCase) == true ||
                    c.Telephone?.Contains(terme, StringComparison.OrdinalIgnoreCase) == true ||
                    c.Adresse?.Contains(terme, StringComparison.OrdinalIgnoreCase) == true);
        }

        private void TxtRechercheClient_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-applies FiltrerClients to the rows already in memory on each text change.
            _vueClients?.Refresh();
        }

        /// <summary>
        /// IF NOT EXISTS makes repeat calls do nothing, so the control can run this every time it
        /// is built. Id is AUTOINCREMENT, so SQLite assigns it on insert.
        /// </summary>
        private void VerifierTable()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                string sql = @"
                    CREATE TABLE IF NOT EXISTS Clients (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                        Nom TEXT, 
                        Telephone TEXT, 
                        Adresse TEXT
                    );";
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces ListeClients with every row in Clients. COALESCE turns NULL columns into '', so
        /// GetString reads a string and the model keeps its non-null fields.
        /// </summary>
        private void ChargerDonnees()
        {
            // Clearing first stops a reload from adding the rows a second time.
            ListeClients.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("SELECT Id, COALESCE(Nom, ''), COALESCE(Telephone, ''), COALESCE(Adresse, '') FROM Clients", conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeClients.Add(new ClientModel
                            {
                                Id = reader.GetInt32(0),
                                Nom = reader.GetString(1),
                                Telephone = reader.GetString(2),
                                Adresse = reader.GetString(3)
                            });
                        }
                    }
                }
            }
            _vueClients?.Refresh();
        }

        /// <summary>
        /// Returns the form to add mode: it empties the inputs, drops idEnCours and restores the
        /// button label that BtnModifier_Click replaced.
        /// </summary>
        private void ViderChampsClient()
        {
            txtNom.Clear();
            txtTel.Clear();
            txtAdresse.Clear();
            idEnCours = null;
            btnAjouter.Content = "+ Ajouter";
        }

        /// <summary>
        /// Inserts a new client when idEnCours is null and otherwise updates that client. Only the
        /// name is required; phone and address may be empty. Before saving, it looks for another
        /// client with the same name and asks the user to confirm.
        /// </summary>
        private void BtnAjouter_Click(object sender, RoutedEventArgs e)
        {
            var nom = txtNom.Text.Trim();
            var tel = txtTel.Text.Trim();
            var adr = txtAdresse.Text.Trim();

            // nom is already trimmed, so this rejects both empty and all-space names.
            if (string.IsNullOrWhiteSpace(nom))
            {
                MessageBox.Show("Veuillez renseigner au moins le Nom du client.", "Champ obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNom.Focus();
                return;
            }

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // The stored name is trimmed and lowercased, and the input is already trimmed, so
                // a stored ' Dupont' matches a typed 'dupont'. In update mode the edited row is
                // excluded, so saving a client under its own name gives no warning.
                string sqlCheck = idEnCours == null
                    ? "SELECT Nom, COALESCE(Telephone, ''), COALESCE(Adresse, '') FROM Clients WHERE LOWER(TRIM(Nom)) = LOWER(@n) LIMIT 1"
                    : "SELECT Nom, COALESCE(Telephone, ''), COALESCE(Adresse, '') FROM Clients WHERE LOWER(TRIM(Nom)) = LOWER(@n) AND Id != @id LIMIT 1";

                using (var cmdCheck = new Microsoft.Data.Sqlite.SqliteCommand(sqlCheck, conn))
                {
                    cmdCheck.Parameters.AddWithValue("@n", nom);
                    if (idEnCours != null)
                    {
                        cmdCheck.Parameters.AddWithValue("@id", idEnCours.Value);
                    }

                    using (var reader = cmdCheck.ExecuteReader())
                    {
                        // Only the first match is read because of LIMIT 1; answering Yes goes on
                        // to the save.
                        if (reader.Read())
                        {
                            string nomEnReg = reader.GetString(0);
                            string telEnReg = reader.GetString(1);
                            string adrEnReg = reader.GetString(2);

                            var resultatAvertissement = MessageBox.Show(
                                $"⚠️ Attention : Un client portant le nom '{nomEnReg}' existe déjà dans votre liste !\n\n" +
                                $"• Téléphone enregistré : {(string.IsNullOrWhiteSpace(telEnReg) ? "Non renseigné" : telEnReg)}\n" +
                                $"• Adresse enregistrée : {(string.IsNullOrWhiteSpace(adrEnReg) ? "Non renseignée" : adrEnReg)}\n\n" +
                                $"Ce même client est sur le point d'être enregistré une 2ème fois.\n" +
                                $"Si c'est volontaire, cliquez sur 'Oui' pour confirmer.",
                                "Avertissement : Client déjà existant",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning
                            );

                            if (resultatAvertissement == MessageBoxResult.No)
                            {
                                // No also leaves edit mode, so an update in progress is thrown
                                // away along with the input.
                                ViderChampsClient();
                                return;
                            }
                        }
                    }
                }

                // Captured before ViderChampsClient resets idEnCours, so the success message below
                // can still tell an update from an insert.
                bool isUpdate = idEnCours != null;

                string sqlSave = idEnCours == null
                    ? "INSERT INTO Clients (Nom, Telephone, Adresse) VALUES (@n, @t, @a)"
                    : "UPDATE Clients SET Nom=@n, Telephone=@t, Adresse=@a WHERE Id=@id";

                using (var cmdSave = new Microsoft.Data.Sqlite.SqliteCommand(sqlSave, conn))
                {
                    cmdSave.Parameters.AddWithValue("@n", nom);
                    cmdSave.Parameters.AddWithValue("@t", tel);
                    cmdSave.Parameters.AddWithValue("@a", adr);
                    // @id is added only for UPDATE; for INSERT the Id is left to AUTOINCREMENT. If
                    // the edited row no longer exists, the UPDATE changes no rows and raises no
                    // error.
                    if (idEnCours != null) cmdSave.Parameters.AddWithValue("@id", idEnCours.Value);
                    cmdSave.ExecuteNonQuery();
                }

                // The form is cleared before the reload, and the reload refreshes the view, so the
                // saved row is matched against the current search text.
                ViderChampsClient();
                ChargerDonnees();
                MessageBox.Show(isUpdate ? "Client mis à jour avec succès !" : "Client '" + nom + "' enregistré avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Copies the selected client into the form and switches the shared button to update mode;
        /// nothing is written until BtnAjouter_Click runs.
        /// </summary>
        private void BtnModifier_Click(object sender, RoutedEventArgs e)
        {
            if (dgClients.SelectedItem is ClientModel s)
            {
                txtNom.Text = s.Nom;
                txtTel.Text = s.Telephone;
                txtAdresse.Text = s.Adresse;
                idEnCours = s.Id;
                btnAjouter.Content = "Mettre à jour";
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un client à modifier dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes the selected grid row only after a Yes answer and then reloads the list; with no
        /// selection it shows a warning and changes nothing.
        /// </summary>
        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            if (dgClients.SelectedItem is ClientModel s)
            {
                // The row is deleted by Id; if it is the one being edited, the form is cleared so
                // no update is sent for a deleted client.
                if (MessageBox.Show("Voulez-vous vraiment supprimer le client '" + s.Nom + "' ?", "Confirmation de suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        using (var cmd = new Microsoft.Data.Sqlite.SqliteCommand("DELETE FROM Clients WHERE Id = @id", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", s.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    if (idEnCours == s.Id) ViderChampsClient();
                    ChargerDonnees();
                    MessageBox.Show("Client supprimé avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un client à supprimer dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
