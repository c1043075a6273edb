/*
 * Lists the sales that still have money owing and records payments against them in an SQLite
 * database. On construction it makes sure the payment history table exists, fills ListeCredits
 * from the Ventes table, then wraps that collection in a filtered view bound to the grid, so
 * typing in the search box only re-filters and never re-queries. A row's settle button opens a
 * modal built in code, whose validation passes the amount to ExecuterReglement; that method writes
 * a history row and updates the sale in one transaction. After a commit the list is reloaded from
 * the database, so fully paid sales drop out of it.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;

namespace RenvoNor
{
    public partial class CreditsWindow : UserControl
    {
        /// <summary>
        /// Stays null until the end of the constructor, which is why ChargerCredits and the search
        /// handler reach it through ?. and skip the refresh during the first load.
        /// </summary>
        private ICollectionView? _vueCredits;
        /// <summary>
        /// The grid is bound to the view over this collection rather than to the collection itself,
        /// so only items accepted by FiltrerCredits are displayed.
        /// </summary>
        public ObservableCollection<CreditClientModel> ListeCredits { get; set; } = new ObservableCollection<CreditClientModel>();

        public CreditsWindow()
        {
            InitializeComponent();
            // The table has to exist before any payment is recorded, because ExecuterReglement
            // inserts into it without checking.
            VerifierEtCreerTableHistoriqueReglements();
            ChargerCredits();

            // The view is created only after the first load, so that initial load runs no
            // filtering.
            _vueCredits = CollectionViewSource.GetDefaultView(ListeCredits);
            _vueCredits.Filter = FiltrerCredits;
            dgCredits.ItemsSource = _vueCredits;
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes this a no-op on every opening after the first. Any
        /// exception is caught and dropped, so the window still opens; a missing table would then
        /// surface as an error when a payment is saved.
        /// </summary>
        private void VerifierEtCreerTableHistoriqueReglements()
        {
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();
                string sql = @"
                        CREATE TABLE IF NOT EXISTS HistoriqueReglementsCredits (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            VenteId INTEGER,
                            Client TEXT,
                            MontantVerse REAL,
                            DateHeure TEXT
                        );";
                using var cmd = new SqliteCommand(sql, conn);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        private bool FiltrerCredits(object item)
        {
            if (item is not CreditClientModel credit) return false;
            // Surrounding spaces are trimmed, and an empty search accepts every credit.
            string filtre = txtRechercheCredit?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filtre)) return true;
            return (credit.Client?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true) ||
                   (credit.Date?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true) ||
                   (credit.ModePaiement?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true) ||
                   (credit.ResteDu.ToString("0", CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase)) ||
                   (credit.MontantTotal.ToString("0", CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtRechercheCredit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh runs FiltrerCredits again on every item, once for each keystroke.
            _vueCredits?.Refresh();
        }

        private void ChargerCredits()
        {
            // The list is emptied before the query runs, so if the query fails the grid keeps only
            // the rows read before the error.
            ListeCredits.Clear();

            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();

                // Only the three unpaid or part-paid modes are read, newest sale first. The
                // COALESCE calls mean GetString never meets NULL: a missing client shows as the
                // counter client, and a missing partial amount counts as 0.
                string sql = @"
                        SELECT Id, COALESCE(Date, ''), COALESCE(Client, 'Client comptoir'), 
                               MontantTotal, COALESCE(ModePaiement, ''), COALESCE(MontantPartiel, 0)
                        FROM Ventes
                        WHERE ModePaiement IN ('NON PAYÉ', 'PAYÉ À MOITIER', 'PAYÉ À MOITIER SUR WAVE')
                        ORDER BY Id DESC";

                using var cmd = new SqliteCommand(sql, conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    string date = reader.GetString(1);
                    string client = reader.GetString(2);
                    // GetValue followed by Convert accepts the amount whether SQLite stored it as
                    // INTEGER or REAL.
                    decimal total = !reader.IsDBNull(3) 
                        ? Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture) 
                        : 0m;
                    string modePaiement = reader.GetString(4);
                    decimal partiel = !reader.IsDBNull(5) 
                        ? Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture) 
                        : 0m;

                    // A fully unpaid sale owes its whole total whatever MontantPartiel holds.
                    // Otherwise the paid part is subtracted, with a floor at zero. For example,
                    // total 50000 and partiel 20000 gives 30000, while partiel 60000 gives 0 and
                    // the row is skipped.
                    decimal resteDu = modePaiement == "NON PAYÉ" ? total : (total > partiel ? total - partiel : 0m);

                    if (resteDu > 0)
                    {
                        ListeCredits.Add(new CreditClientModel
                        {
                            Id = id,
                            Date = date,
                            Client = client,
                            MontantTotal = total,
                            ModePaiement = modePaiement,
                            MontantPartiel = partiel,
                            ResteDu = resteDu
                        });
                    }
                }
                _vueCredits?.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du chargement des crédits : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOuvrirHistorique_Click(object sender, RoutedEventArgs e)
        {
            var fenetreHistorique = new HistoriqueReglementsWindow();
            // The dialog is modal, and the credit list is not reloaded when it closes.
            fenetreHistorique.ShowDialog();
        }

        private void BtnReglerCredit_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a grid row, so its DataContext is the CreditClientModel of
            // that row.
            if ((sender as FrameworkElement)?.DataContext is CreditClientModel credit)
            {
                var popup = new Window
                {
                    Title = $"Règlement - Client : {credit.Client}",
                    Width = 420,
                    Height = 260,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"))
                };

                StackPanel panelContenu = new StackPanel { Margin = new Thickness(25) };

                panelContenu.Children.Add(new TextBlock { Text = $"Reste Dû : {credit.ResteDu:N0} FCFA", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")), Margin = new Thickness(0, 0, 0, 15) });
                panelContenu.Children.Add(new TextBlock { Text = "Montant versé par le client (Acompte ou Total) :", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#374151")), Margin = new Thickness(0, 0, 0, 5) });

                // The box is pre-filled with the full amount owed, with its decimals, so validating
                // it settles the credit exactly.
                TextBox txtMontantVerse = new TextBox { Text = credit.ResteDu.ToString(CultureInfo.InvariantCulture), Height = 40, FontSize = 15, FontWeight = FontWeights.Bold, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0) };
                panelContenu.Children.Add(txtMontantVerse);

                StackPanel panelBoutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
                // IsCancel lets Escape close the popup, and IsDefault on Valider lets Enter submit
                // it.
                Button btnAnnuler = new Button { Content = "Annuler", Width = 100, Height = 38, Margin = new Thickness(0, 0, 10, 0), IsCancel = true };
                btnAnnuler.Click += (s, args) => popup.Close();

                Button btnValider = new Button { Content = "Valider", Width = 120, Height = 38, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")), Foreground = Brushes.White, FontWeight = FontWeights.Bold, IsDefault = true };
                
                btnValider.Click += (s, args) =>
                {
                    // A comma is replaced by a dot before parsing with the invariant culture, so
                    // "1500,50" and "1500.50" both parse as 1500.5.
                    string montantSaisi = txtMontantVerse.Text.Trim().Replace(',', '.');
                    if (decimal.TryParse(montantSaisi, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal montant) && montant > 0)
                    {
                        // Amounts of zero or less and amounts above the remaining debt are
                        // refused, and the popup stays open so the user can correct the entry.
                        if (montant > credit.ResteDu)
                        {
                            MessageBox.Show("Le montant versé ne peut pas être supérieur au reste dû.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // The popup closes before the database work, so the success or error box
                        // from ExecuterReglement appears over the credits window.
                        popup.Close();
                        ExecuterReglement(credit, montant);
                    }
                    else
                    {
                        MessageBox.Show("Veuillez saisir un montant valide.", "Erreur de format", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };

                panelBoutons.Children.Add(btnAnnuler);
                panelBoutons.Children.Add(btnValider);
                panelContenu.Children.Add(panelBoutons);
                popup.Content = panelContenu;
                popup.ShowDialog();
            }
        }

        private void ExecuterReglement(CreditClientModel credit, decimal montantVerse)
        {
            try
            {
                // Local time is captured once, so the history row and the confirmation message
                // show the same timestamp.
                string dateHeureComptable = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();
                using var transaction = conn.BeginTransaction();
                try
                {
                    string sqlHistorique = "INSERT INTO HistoriqueReglementsCredits (VenteId, Client, MontantVerse, DateHeure) VALUES (@vid, @client, @montant, @date)";
                    using (var cmdHist = new SqliteCommand(sqlHistorique, conn, transaction))
                    {
                        cmdHist.Parameters.AddWithValue("@vid", credit.Id);
                        cmdHist.Parameters.AddWithValue("@client", credit.Client);
                        // Decimals are passed as double to match the REAL columns.
                        cmdHist.Parameters.AddWithValue("@montant", (double)montantVerse);
                        cmdHist.Parameters.AddWithValue("@date", dateHeureComptable);
                        cmdHist.ExecuteNonQuery();
                    }

                    // Validation caps the payment at ResteDu, so reaching this branch means the
                    // debt is cleared exactly. Either new mode falls outside the three modes that
                    // ChargerCredits reads, so the sale leaves the list.
                    if (montantVerse >= credit.ResteDu)
                    {
                        // A Wave sale moves to its own settled mode and keeps its MontantPartiel.
                        // Every other sale becomes PAYÉ, and its partial amount is cleared.
                        if (credit.ModePaiement == "PAYÉ À MOITIER SUR WAVE")
                        {
                            string sqlUpdate = "UPDATE Ventes SET ModePaiement = 'PAYÉ UNE PARTIE SUR WAVE' WHERE Id = @id";
                            using var cmdUp = new SqliteCommand(sqlUpdate, conn, transaction);
                            cmdUp.Parameters.AddWithValue("@id", credit.Id);
                            cmdUp.ExecuteNonQuery();
                        }
                        else
                        {
                            string sqlUpdate = "UPDATE Ventes SET ModePaiement = 'PAYÉ', MontantPartiel = NULL WHERE Id = @id";
                            using var cmdUp = new SqliteCommand(sqlUpdate, conn, transaction);
                            cmdUp.Parameters.AddWithValue("@id", credit.Id);
                            cmdUp.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // The payment adds to what was already paid. For example, a NON PAYÉ sale
                        // with total 50000 and partiel 0 that receives 20000 is stored as PAYÉ À
                        // MOITIER with partiel 20000, so the next load shows 30000 still owing.
                        decimal nouveauPartiel = credit.MontantPartiel + montantVerse;
                        string nouveauMode = (credit.ModePaiement == "PAYÉ À MOITIER SUR WAVE") ? "PAYÉ À MOITIER SUR WAVE" : "PAYÉ À MOITIER";

                        string sqlUpdate = "UPDATE Ventes SET ModePaiement = @mode, MontantPartiel = @partiel WHERE Id = @id";
                        using var cmdUp = new SqliteCommand(sqlUpdate, conn, transaction);
                        cmdUp.Parameters.AddWithValue("@mode", nouveauMode);
                        cmdUp.Parameters.AddWithValue("@partiel", (double)nouveauPartiel);
                        cmdUp.Parameters.AddWithValue("@id", credit.Id);
                        cmdUp.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch
                {
                    // Rolling back removes the history row too, so a payment is never logged
                    // without its sale being updated. The rethrow sends the error to the outer
                    // message box.
                    transaction.Rollback();
                    throw;
                }

                // The reload happens only after a successful commit. It rebuilds the list from the
                // database instead of editing the row in place.
                ChargerCredits();
                MessageBox.Show($"Règlement de {montantVerse:N0} FCFA enregistré avec succès le {dateHeureComptable} !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'enregistrement du règlement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
