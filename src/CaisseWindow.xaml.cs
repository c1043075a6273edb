/*
 * Runs the day's cash desk: it loads today's sales, purchases, cash transactions and the closure
 * history from the SQLite base into observable lists bound to grids, and keeps a totals panel in
 * step with the sales. Each sale's split into cash, Wave and owed comes from
 * VenteCaisseModel.Recalculer. Changing a sale's mode or partial amount recalculates the sale,
 * writes it back to Ventes and rebuilds the totals. A closure computes the same totals plus
 * today's purchases and stores them with a frozen copy of each sale in one transaction, either on
 * demand or silently through ClotureAutomatiqueDeSecurite. Every query opens its own connection
 * and selects today by the yyyy-MM-dd string of the local date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class CaisseWindow : UserControl
    {
        /// <summary>
        /// The six modes that VenteCaisseModel.Recalculer knows; the mode ComboBox of each sale
        /// offers exactly these.
        /// </summary>
        public static readonly string[] ModesPaiement =
        {
            "PAYÉ", "NON PAYÉ", "PAYÉ À MOITIER", "PAYÉ À MOITIER SUR WAVE", "PAYÉ SUR WAVE", "PAYÉ UNE PARTIE SUR WAVE"
        };

        private const string SqlLignesVente = @"
            SELECT p.Nom, lv.Quantite, lv.PrixUnitaire, lv.Montant
            FROM LignesVente lv
            JOIN Produits p ON lv.ProduitId = p.Id
            WHERE lv.VenteId = @id";

        /// <summary>
        /// Same shape as SqlLignesVente, so one reader loop serves sale lines and purchase lines
        /// alike.
        /// </summary>
        private const string SqlLignesCommande = @"
            SELECT p.Nom, lc.Quantite, lc.PrixUnitaire, lc.Montant
            FROM LignesCommande lc
            JOIN Produits p ON lc.ProduitId = p.Id
            WHERE lc.CommandeId = @id";

        /// <summary>
        /// ListeVentes is filled once, in the constructor; after that its sales change only in
        /// place, through the payment handlers.
        /// </summary>
        public ObservableCollection<VenteCaisseModel> ListeVentes { get; set; } = new ObservableCollection<VenteCaisseModel>();
        /// <summary>
        /// Holds the lines of the sale selected in the day's grid and is rebuilt on each selection.
        /// </summary>
        public ObservableCollection<DetailApercuCaisseModel> ListeApercu { get; set; } = new ObservableCollection<DetailApercuCaisseModel>();
        /// <summary>
        /// These lists are cleared and refilled in place by their Charger methods, so the grids
        /// bound to these same instances show each reload.
        /// </summary>
        public ObservableCollection<AchatCaisseModel> ListeAchats { get; set; } = new ObservableCollection<AchatCaisseModel>();
        public ObservableCollection<TransactionModel> ListeTransactions { get; set; } = new ObservableCollection<TransactionModel>();
        public ObservableCollection<ClotureCaisseModel> ListeClotures { get; set; } = new ObservableCollection<ClotureCaisseModel>();

        /// <summary>
        /// Filtered view over ListeVentes that the search box refreshes; it is null only until the
        /// constructor sets it.
        /// </summary>
        private ICollectionView? _vueVentes;

        /// <summary>
        /// The day as Ventes.Date and Commandes.Date hold it, and as Transactions.Date starts.
        /// </summary>
        private static string DateDuJour => DateTime.Today.ToString("yyyy-MM-dd");

        public CaisseWindow()
        {
            InitializeComponent();
            txtTitreCaisse.Text = $"Caisse du {DateTime.Today:dd/MM/yyyy}";

            // ChargerVentesDuJour returns a new list, so its items are added one by one to keep
            // the ListeVentes instance.
            foreach (var vente in ChargerVentesDuJour()) ListeVentes.Add(vente);
            ChargerAchats();
            ChargerTransactions();
            ChargerClotures();
            // The totals come after the sales are in ListeVentes, because AfficherTotaux sums that
            // list.
            AfficherTotaux();

            // The filter goes on the default view, and the grid is bound to the view rather than
            // the list, so a search narrows only the display while the totals still sum every
            // sale.
            _vueVentes = CollectionViewSource.GetDefaultView(ListeVentes);
            _vueVentes.Filter = FiltrerVentes;
            dgVentesJour.ItemsSource = _vueVentes;
            dgApercu.ItemsSource = ListeApercu;
            dgAchatsJour.ItemsSource = ListeAchats;
            dgTransactions.ItemsSource = ListeTransactions;
            dgClotures.ItemsSource = ListeClotures;
        }

        /// <summary>
        /// Keeps a sale whose client contains the trimmed search text, ignoring case: "ou" keeps
        /// "Boutique". An empty box keeps every sale, and the null-conditional reads allow a call
        /// before the search box exists.
        /// </summary>
        private bool FiltrerVentes(object item)
        {
            if (item is not VenteCaisseModel vente) return false;
            string recherche = txtRechercheVenteCaisse?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(recherche)) return true;
            return vente.Client.Contains(recherche, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-runs FiltrerVentes over every sale on each keystroke.
        /// </summary>
        private void TxtRechercheVenteCaisse_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vueVentes?.Refresh();
        }

        /// <summary>
        /// A null column reads as 0, and Convert accepts integer, real or text storage.
        /// </summary>
        private static decimal LireDecimal(SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lines of one sale or one purchase, depending on the query; the inner JOIN leaves out
        /// lines whose product was deleted.
        /// </summary>
        private static List<DetailApercuCaisseModel> ChargerLignes(SqliteConnection conn, string requete, int id)
        {
            var lignes = new List<DetailApercuCaisseModel>();
            // Uses the caller's connection, which must already be open; the caller keeps it and
            // disposes it.
            using (var cmd = new SqliteCommand(requete, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A null product name shows as "Produit", and the numeric columns go
                        // through LireDecimal, so a null quantity, price or amount reads as 0.
                        lignes.Add(new DetailApercuCaisseModel
                        {
                            Produit = reader.IsDBNull(0) ? "Produit" : reader.GetString(0),
                            Quantite = LireDecimal(reader, 1),
                            PrixUnitaire = LireDecimal(reader, 2),
                            TotalLigne = LireDecimal(reader, 3)
                        });
                    }
                }
            }
            return lignes;
        }

        /// <summary>
        /// For example "Bock x3, Flag x2.5".
        /// </summary>
        private static string ResumerLignes(List<DetailApercuCaisseModel> lignes)
        {
            // An empty list gives an empty string; QuantiteStr decides how each quantity is
            // printed.
            return string.Join(", ", lignes.Select(l => $"{l.Produit} x{l.QuantiteStr}"));
        }

        /// <summary>
        /// The day's sales with their products and their split into cash, Wave and owed, as
        /// Recalculer gives it from the stored mode and partial amount.
        /// </summary>
        private static List<VenteCaisseModel> ChargerVentesDuJour()
        {
            var ventes = new List<VenteCaisseModel>();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // COALESCE turns a missing client into an empty string, so GetString and the
                // filter's Contains never see null; sales come in Id order.
                using (var cmd = new SqliteCommand("SELECT Id, Date, COALESCE(Client, ''), MontantTotal, ModePaiement, MontantPartiel FROM Ventes WHERE Date = @date ORDER BY Id", conn))
                {
                    cmd.Parameters.AddWithValue("@date", DateDuJour);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null mode and a null partial amount stay null rather than being
                            // defaulted, so Recalculer sees exactly what is stored.
                            ventes.Add(new VenteCaisseModel
                            {
                                Id = reader.GetInt32(0),
                                Date = reader.GetString(1),
                                Client = reader.GetString(2),
                                MontantTotal = LireDecimal(reader, 3),
                                ModePaiement = reader.IsDBNull(4) ? null! : reader.GetString(4),
                                MontantPartiel = reader.IsDBNull(5) ? null : LireDecimal(reader, 5)
                            });
                        }
                    }
                }

                // The lines are read only after the sales reader is closed, on the same open
                // connection, with one more query per sale.
                foreach (var vente in ventes)
                {
                    vente.DetailsProduits = ResumerLignes(ChargerLignes(conn, SqlLignesVente, vente.Id));
                    // Recalculer runs once the stored mode and partial amount are set, and fills
                    // PayeEffectif, WaveEffectif and ResteDu, which the totals and the closure
                    // read.
                    vente.Recalculer();
                }
            }
            return ventes;
        }

        /// <summary>
        /// Totals of the day from the given sales, plus every purchase dated today; DateCloture is
        /// the current time.
        /// </summary>
        private static ClotureCaisseModel CalculerTotaux(IEnumerable<VenteCaisseModel> ventes)
        {
            decimal totalAchats;
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // COALESCE turns the SUM over no rows, which is null, into 0, so a day without
                // purchases converts to 0.
                using (var cmd = new SqliteCommand("SELECT COALESCE(SUM(MontantTotal), 0) FROM Commandes WHERE Date = @date", conn))
                {
                    cmd.Parameters.AddWithValue("@date", DateDuJour);
                    totalAchats = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }

            // The sales side sums splits that must already come from Recalculer, while purchases
            // are read from the base, not from ListeAchats. DateCloture is precise to the second,
            // and its first ten characters are the day that ClotureAutomatiqueDeSecurite matches.
            var totaux = new ClotureCaisseModel
            {
                DateCloture = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                TotalPaye = ventes.Sum(v => v.PayeEffectif),
                TotalWave = ventes.Sum(v => v.WaveEffectif),
                TotalCredit = ventes.Sum(v => v.ResteDu),
                ChiffreAffaires = ventes.Sum(v => v.MontantTotal),
                TotalAchats = totalAchats
            };
            // For example, sales of 25 000 and purchases of 18 000 give 7 000; when purchases
            // exceed sales the result is negative.
            totaux.BeneficeEstime = totaux.ChiffreAffaires - totaux.TotalAchats;
            return totaux;
        }

        /// <summary>
        /// Writes one HistoriqueClotures row and a frozen copy of each sale in one transaction; a
        /// failure rolls both back (the transaction is disposed uncommitted) and reaches the caller.
        /// </summary>
        private static void EnregistrerCloture(IEnumerable<VenteCaisseModel> ventes, ClotureCaisseModel totaux)
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    long clotureId;
                    // Both statements run in one command, and ExecuteScalar returns the rowid of
                    // the new closure, which links every detail row below to it.
                    using (var cmd = new SqliteCommand(@"
                        INSERT INTO HistoriqueClotures (DateCloture, TotalPaye, TotalCredit, TotalWave, ChiffreAffaires, TotalAchats, BeneficeEstime)
                        VALUES (@date, @paye, @credit, @wave, @ca, @achats, @benefice);
                        SELECT last_insert_rowid();", conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@date", totaux.DateCloture);
                        // Amounts are passed as double; reading them back goes through
                        // LireDecimal.
                        cmd.Parameters.AddWithValue("@paye", (double)totaux.TotalPaye);
                        cmd.Parameters.AddWithValue("@credit", (double)totaux.TotalCredit);
                        cmd.Parameters.AddWithValue("@wave", (double)totaux.TotalWave);
                        cmd.Parameters.AddWithValue("@ca", (double)totaux.ChiffreAffaires);
                        cmd.Parameters.AddWithValue("@achats", (double)totaux.TotalAchats);
                        cmd.Parameters.AddWithValue("@benefice", (double)totaux.BeneficeEstime);
                        clotureId = (long)cmd.ExecuteScalar()!;
                    }

                    // An empty sales list still commits a closure row with zero totals; only
                    // ClotureAutomatiqueDeSecurite refuses to close a day without sales.
                    foreach (var vente in ventes)
                    {
                        // Each detail row copies the computed split instead of referring to
                        // Ventes, so later payment changes leave an archived closure as it was.
                        using (var cmd = new SqliteCommand(@"
                            INSERT INTO DetailsCloturesVentes (ClotureId, Client, MontantTotal, ModePaiement, PayeEffectif, ResteDu, WaveEffectif)
                            VALUES (@cid, @client, @total, @mode, @paye, @reste, @wave);", conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@cid", clotureId);
                            cmd.Parameters.AddWithValue("@client", vente.Client);
                            cmd.Parameters.AddWithValue("@total", (double)vente.MontantTotal);
                            cmd.Parameters.AddWithValue("@mode", (object?)vente.ModePaiement ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@paye", (double)vente.PayeEffectif);
                            cmd.Parameters.AddWithValue("@reste", (double)vente.ResteDu);
                            cmd.Parameters.AddWithValue("@wave", (double)vente.WaveEffectif);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Called when the dashboard closes and when the application exits: records the day's
        /// closure, without any message, only when today has a sale and no closure yet. So the
        /// second call adds nothing. Errors are left to the callers.
        /// </summary>
        public static void ClotureAutomatiqueDeSecurite()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Any closure whose DateCloture starts with today's date counts, whether it was
                // manual or automatic.
                using (var cmd = new SqliteCommand("SELECT COUNT(*) FROM HistoriqueClotures WHERE substr(DateCloture, 1, 10) = @date", conn))
                {
                    cmd.Parameters.AddWithValue("@date", DateDuJour);
                    // One closure today is enough to stop, so a manual closure also prevents the
                    // automatic one.
                    if ((long)cmd.ExecuteScalar()! > 0) return;
                }
            }

            // Sales are reloaded from the base because this static method reads no window state.
            var ventes = ChargerVentesDuJour();
            if (ventes.Count > 0) EnregistrerCloture(ventes, CalculerTotaux(ventes));
        }

        private void AfficherTotaux()
        {
            // Replaces the panel's DataContext with a new ClotureCaisseModel on every call, built
            // from every sale in ListeVentes whatever the search filter; each call also queries
            // the base for today's purchases.
            panelTotaux.DataContext = CalculerTotaux(ListeVentes);
        }

        private void ChargerAchats()
        {
            ListeAchats.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // LEFT JOIN keeps a purchase whose supplier was deleted.
                using (var cmd = new SqliteCommand(@"
                    SELECT c.Id, c.Date, COALESCE(f.Nom, 'Fournisseur inconnu'), c.MontantTotal
                    FROM Commandes c
                    LEFT JOIN Fournisseurs f ON c.FournisseurId = f.Id
                    WHERE c.Date = @date
                    ORDER BY c.Id", conn))
                {
                    cmd.Parameters.AddWithValue("@date", DateDuJour);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeAchats.Add(new AchatCaisseModel
                            {
                                Id = reader.GetInt32(0),
                                Date = reader.GetString(1),
                                Fournisseur = reader.GetString(2),
                                MontantTotal = LireDecimal(reader, 3)
                            });
                        }
                    }
                }

                // As for sales, the lines are attached after the reader is closed, on the same
                // connection, with one query per purchase.
                foreach (var achat in ListeAchats)
                {
                    achat.DetailsProduits = ResumerLignes(ChargerLignes(conn, SqlLignesCommande, achat.Id));
                }
            }
        }

        private void ChargerTransactions()
        {
            ListeTransactions.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Transactions.Date carries a time after the day, so only its first ten characters
                // are compared with today.
                using (var cmd = new SqliteCommand("SELECT Id, Date, Type, Montant, COALESCE(Libelle, '') FROM Transactions WHERE substr(Date, 1, 10) = @date ORDER BY Id", conn))
                {
                    cmd.Parameters.AddWithValue("@date", DateDuJour);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeTransactions.Add(new TransactionModel
                            {
                                Id = reader.GetInt32(0),
                                Date = reader.GetString(1),
                                Type = reader.GetString(2),
                                Montant = LireDecimal(reader, 3),
                                Libelle = reader.GetString(4)
                            });
                        }
                    }
                }
            }
        }

        private void ChargerClotures()
        {
            ListeClotures.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Every closure ever recorded, not only today's, newest first by Id.
                using (var cmd = new SqliteCommand("SELECT Id, COALESCE(DateCloture, ''), TotalPaye, TotalCredit, TotalWave, ChiffreAffaires, TotalAchats, BeneficeEstime FROM HistoriqueClotures ORDER BY Id DESC", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeClotures.Add(new ClotureCaisseModel
                        {
                            Id = reader.GetInt32(0),
                            DateCloture = reader.GetString(1),
                            TotalPaye = LireDecimal(reader, 2),
                            TotalCredit = LireDecimal(reader, 3),
                            TotalWave = LireDecimal(reader, 4),
                            ChiffreAffaires = LireDecimal(reader, 5),
                            TotalAchats = LireDecimal(reader, 6),
                            BeneficeEstime = LireDecimal(reader, 7)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the split of one sale, writes its mode and partial amount back to Ventes
        /// (which the credits page reads) and refreshes the day's totals.
        /// </summary>
        private void EnregistrerPaiement(VenteCaisseModel vente)
        {
            // Recalculer runs before the write, so the grid shows the new split even if the UPDATE
            // fails. The error is shown rather than thrown, and the totals are refreshed either
            // way.
            vente.Recalculer();
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    using (var cmd = new SqliteCommand("UPDATE Ventes SET ModePaiement = @mode, MontantPartiel = @partiel WHERE Id = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@mode", (object?)vente.ModePaiement ?? DBNull.Value);
                        // A null partial amount is written as NULL, so the next load reads it back
                        // as no partial amount rather than 0.
                        cmd.Parameters.AddWithValue("@partiel", vente.MontantPartiel.HasValue ? (double)vente.MontantPartiel.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@id", vente.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'enregistrement du paiement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            AfficherTotaux();
        }

        /// <summary>
        /// The binding is OneWay, so the choice reaches the sale only here. Filling the cell
        /// raises this event too, with the stored mode, which is then left alone.
        /// </summary>
        private void CbModePaiement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without the comparison with the stored mode, merely displaying the grid would write
            // every sale back to the base.
            if (sender is ComboBox cb && cb.DataContext is VenteCaisseModel vente && cb.SelectedItem is string mode && mode != vente.ModePaiement)
            {
                vente.ModePaiement = mode;
                EnregistrerPaiement(vente);
            }
        }

        /// <summary>
        /// The binding is OneTime, so what is typed is never rewritten under the caret. A comma
        /// or a dot is read as the decimal point, as on the other pages; a blank box means no
        /// partial amount, and unreadable text changes nothing.
        /// </summary>
        private void TxtMontantPartiel_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb || tb.DataContext is not VenteCaisseModel vente) return;

            decimal? partiel = null;
            // For example "4000,5" becomes "4000.5" and parses as 4000.5, while "" sets the
            // partial amount to null.
            string texte = tb.Text.Trim().Replace(',', '.');
            if (!string.IsNullOrEmpty(texte))
            {
                // Returning here keeps the last readable amount while the entry is incomplete, for
                // example "abc".
                if (!decimal.TryParse(texte, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valeur)) return;
                partiel = valeur;
            }

            // Only a real change is saved, so retyping the same value writes nothing.
            if (partiel != vente.MontantPartiel)
            {
                vente.MontantPartiel = partiel;
                EnregistrerPaiement(vente);
            }
        }

        private void DgVentesJour_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode ComboBoxes' own SelectionChanged bubbles up to the grid; only the grid's counts.
            if (e.OriginalSource != dgVentesJour) return;
            // The preview is cleared first, so a deselection leaves it empty.
            ListeApercu.Clear();
            if (dgVentesJour.SelectedItem is not VenteCaisseModel vente) return;

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The lines are read from the base again on each selection; they are not kept from
                // loading.
                foreach (var ligne in ChargerLignes(conn, SqlLignesVente, vente.Id)) ListeApercu.Add(ligne);
            }
        }

        private void BtnNouvelleOperation_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by the window hosting this control; the list is reloaded after the
            // dialog closes, whatever the outcome.
            var fenetre = new TransactionWindow { Owner = Window.GetWindow(this) };
            fenetre.ShowDialog();
            ChargerTransactions();
        }

        private void BtnCloturer_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Voulez-vous clôturer la caisse du jour ?\n\nLe bilan et le détail des ventes seront archivés dans l'historique.", "Clôture de caisse", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Uses the sales as loaded and edited here and does not look for an earlier
                // closure today, so each confirmation adds another history row.
                EnregistrerCloture(ListeVentes, CalculerTotaux(ListeVentes));
                MessageBox.Show("Caisse clôturée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                // Only the history grid is reloaded; the day's sales stay editable after the
                // closure.
                ChargerClotures();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la clôture de la caisse : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DgClotures_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click with no row selected does nothing; the details window receives the
            // closure's Id and date.
            if (dgClotures.SelectedItem is ClotureCaisseModel cloture)
            {
                var fenetre = new DetailsClotureWindow(cloture.Id, cloture.DateCloture) { Owner = Window.GetWindow(this) };
                fenetre.ShowDialog();
            }
        }
    }
}
