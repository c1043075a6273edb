/*
 * Records one income or expense entry in the Transactions SQLite table from the amount, type and
 * label fields. When the amount is valid, it creates the table if needed, inserts a row stamped
 * with the current local time, and closes the window. On a database error it shows the message and
 * stays open, so the user can retry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class TransactionWindow : Window
    {
        public TransactionWindow()
        {
            InitializeComponent();
        }

        private void BtnValider_Click(object sender, RoutedEventArgs e)
        {
            // Parses the amount with the current culture, so the decimal separator the user must
            // type depends on the machine's settings.
            if (string.IsNullOrWhiteSpace(txtMontant.Text) || !decimal.TryParse(txtMontant.Text, out decimal montant))
            {
                MessageBox.Show("Veuillez saisir un montant valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Takes the label of the selected combo item, or "DEPENSE" when nothing is selected.
            string type = (cbType.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "DEPENSE";
            string libelle = txtLibelle.Text;
            DateTime maintenant = DateTime.Now;

            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();

                // Création de la table transactions si elle n'existe pas
                string createTableSql = @"
                        CREATE TABLE IF NOT EXISTS Transactions (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Type TEXT NOT NULL,          
                            Montant REAL NOT NULL,
                            Date TEXT NOT NULL,
                            Libelle TEXT
                        );";
                // Runs on every save, so the insert below always has a table to write into.
                using (var cmdCreate = new SqliteCommand(createTableSql, conn))
                {
                    cmdCreate.ExecuteNonQuery();
                }

                string sql = @"INSERT INTO Transactions (Type, Montant, Date, Libelle) VALUES (@type, @montant, @date, @libelle)";
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@montant", montant);
                    // A fixed-width text date such as "2024-03-05 14:07:09" sorts in time order as
                    // a string.
                    cmd.Parameters.AddWithValue("@date", maintenant.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@libelle", libelle);

                    cmd.ExecuteNonQuery();
                }

                MessageBox.Show("Opération enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur SQLite", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAnnuler_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
