/*
 * Shows the credit-payment history in a read-only grid with a live text filter. The constructor
 * loads every row of HistoriqueReglementsCredits into ListeReglements. It then wraps that
 * collection in its default collection view, attaches FiltrerReglements and binds the grid to the
 * view. After that, each keystroke in the search box only re-runs the filter over rows already in
 * memory.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenvoNor
{
    /// <summary>
    /// One payment row. MontantVerseStr is the amount as displayed, with the current culture's
    /// group separators and a fixed FCFA suffix.
    /// </summary>
    public class ReglementHistoriqueModel
    {
        public int Id { get; set; }
        public int VenteId { get; set; }
        public string Client { get; set; } = string.Empty;
        public decimal MontantVerse { get; set; }
        public string DateHeure { get; set; } = string.Empty;

        public string MontantVerseStr => $"{MontantVerse:N0} FCFA";
    }

    public partial class HistoriqueReglementsWindow : Window
    {
        public ObservableCollection<ReglementHistoriqueModel> ListeReglements { get; set; } = new ObservableCollection<ReglementHistoriqueModel>();
        private ICollectionView _vueReglements;

        public HistoriqueReglementsWindow()
        {
            InitializeComponent();
            // Loading runs before _vueReglements is assigned, which is why ChargerHistorique
            // refreshes through a null check; the view created next reads the filled collection
            // directly.
            ChargerHistorique();

            _vueReglements = CollectionViewSource.GetDefaultView(ListeReglements);
            _vueReglements.Filter = FiltrerReglements;
            dgHistoriqueReglements.ItemsSource = _vueReglements;
        }

        private void ChargerHistorique()
        {
            ListeReglements.Clear();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    // COALESCE turns a null Client or DateHeure into an empty string so GetString
                    // never meets a null; the highest Id comes first.
                    string query = "SELECT Id, VenteId, COALESCE(Client, ''), MontantVerse, COALESCE(DateHeure, '') FROM HistoriqueReglementsCredits ORDER BY Id DESC";
                    using (var cmd = new SqliteCommand(query, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // MontantVerse goes through Convert.ToDecimal with the invariant
                                // culture, so an integer, real or text amount is read the same
                                // way.
                                ListeReglements.Add(new ReglementHistoriqueModel
                                {
                                    Id = reader.GetInt32(0),
                                    VenteId = reader.GetInt32(1),
                                    Client = reader.GetString(2),
                                    MontantVerse = Convert.ToDecimal(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture),
                                    DateHeure = reader.GetString(4)
                                });
                            }
                        }
                    }
                }
                _vueReglements?.Refresh();
            }
            catch (Exception ex)
            {
                // Any failure while opening, reading or converting keeps the rows added before it
                // and shows the message instead of throwing.
                MessageBox.Show("Erreur lors du chargement de l'historique : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool FiltrerReglements(object item)
        {
            if (item is not ReglementHistoriqueModel m)
                return false;

            var filtre = this.txtRechercheHistorique?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filtre))
                return true;

            // The amount is matched on its plain invariant digits. For example, 15000 gives
            // "15000", so typing 15000 finds it even though the grid shows separators. A null
            // field counts as no match.
            return (m.Client?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    m.DateHeure?.Contains(filtre, StringComparison.OrdinalIgnoreCase) == true ||
                    m.MontantVerse.ToString("0", System.Globalization.CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtRechercheHistorique_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vueReglements?.Refresh();
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
