/*
 * Builds a supplier purchase order. Every product is listed as a line. Picking a supplier fills
 * unit prices from that supplier's tariffs, and typing quantities updates a running total.
 * ListeLignes is shared by three parts: the grid, through a filtered view driven by the search
 * box; the total computation; and the save. Saving runs in one SQLite transaction that writes the
 * order header, one row per line with a positive quantity, a stock increase per product and,
 * unless the purchase is on credit, a cash outflow entry. After a successful save the form reloads
 * its lines from the database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace RenvoNor
{
    public partial class CommandeWindow : UserControl
    {

        /// <summary>
        /// Supplier choices bound to cbFournisseurs, rebuilt from the Fournisseurs table by
        /// ChargerFournisseurs, with a NULL name read as empty text.
        /// </summary>
        public ObservableCollection<FournisseurCommandeModel> ListeFournisseurs { get; set; } = new ObservableCollection<FournisseurCommandeModel>();
        /// <summary>
        /// Holds one line per product in the Produits table, not only the ordered ones; lines left
        /// at zero quantity are skipped when saving.
        /// </summary>
        public ObservableCollection<LigneCommandeModel> ListeLignes { get; set; } = new ObservableCollection<LigneCommandeModel>();

        /// <summary>
        /// Filtered view over ListeLignes that dgCommande displays; it is null until the
        /// constructor builds it, which is why every call through it uses ?.
        /// </summary>
        private System.ComponentModel.ICollectionView? _vueCommandes;

        public CommandeWindow()
        {
            InitializeComponent();
            // The tables must exist before any load or save touches them, so the schema check runs
            // first.
            VerifierEtMettreAJourTablesCommandes();
            // Defaults the order date to today; the save also falls back to today if the picker is
            // cleared.
            dpDateCommande.SelectedDate = DateTime.Today;

            ChargerFournisseurs();

            // This runs before _vueCommandes exists, so its trailing Refresh is skipped here; the
            // view built below picks up the loaded lines directly.
            ChargerProduitsParDefaut();

            cbFournisseurs.ItemsSource = ListeFournisseurs;
            
            // Configurer le filtre de recherche sur le tableau
            _vueCommandes = System.Windows.Data.CollectionViewSource.GetDefaultView(ListeLignes);
            // The filter is evaluated for every line on each Refresh, which the search box
            // triggers on every keystroke.
            _vueCommandes.Filter = FiltrerCommandes;
            dgCommande.ItemsSource = _vueCommandes;
        }

        private bool FiltrerCommandes(object item)
        {
            // Items that are not order lines are hidden.
            if (item is not LigneCommandeModel c) return false;
            string critere = txtRechercheCommande?.Text?.Trim() ?? string.Empty;
            
            // An empty or whitespace-only search shows every line; otherwise the match is a
            // case-insensitive substring, so "eau" keeps "Eau minérale", and a line with a null
            // product name is hidden.
            if (string.IsNullOrEmpty(critere)) return true;
            return c.NomProduit?.Contains(critere, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        private void TxtRechercheCommande_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs FiltrerCommandes against the current search text for every line.
            _vueCommandes?.Refresh();
        }

        /// <summary>
        /// Creates the order header and order line tables when absent, then tries to add columns
        /// that older databases may lack, so it can run on every open.
        /// </summary>
        private void VerifierEtMettreAJourTablesCommandes()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                var cmdCommandes = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Commandes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurId INTEGER,
                        Date TEXT,
                        MontantTotal REAL,
                        EstACredit INTEGER DEFAULT 0
                    );
                ", conn);
                cmdCommandes.ExecuteNonQuery();

                try
                {
                    // On a table that already has the column, SQLite rejects the ALTER with a
                    // duplicate-column error, which the empty catch swallows; on an older table
                    // existing orders get EstACredit 0, so they read as not on credit.
                    new SqliteCommand("ALTER TABLE Commandes ADD COLUMN EstACredit INTEGER DEFAULT 0;", conn).ExecuteNonQuery();
                }
                catch { }

                var cmdLignes = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS LignesCommande (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CommandeId INTEGER,
                        ProduitId INTEGER,
                        Quantite REAL,
                        PrixUnitaire REAL,
                        Montant REAL,
                        TypeCasier TEXT DEFAULT 'STANDARD'
                    );
                ", conn);
                cmdLignes.ExecuteNonQuery();

                try
                {
                    // Same pattern: existing order lines get TypeCasier 'STANDARD'.
                    new SqliteCommand("ALTER TABLE LignesCommande ADD COLUMN TypeCasier TEXT DEFAULT 'STANDARD';", conn).ExecuteNonQuery();
                }
                catch { }
            }
        }

        private void ChargerFournisseurs()
        {
            // Clearing first keeps a reload from duplicating suppliers.
            ListeFournisseurs.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // COALESCE lets GetString read a NULL name as "" instead of failing.
                var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Fournisseurs", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeFournisseurs.Add(new FournisseurCommandeModel
                        {
                            Id = reader.GetInt32(0),
                            Nom = reader.GetString(1)
                        });
                    }
                }
            }
        }

        private void ChargerProduitsParDefaut()
        {
            // Lines are rebuilt as new objects, so any typed quantities and applied prices are
            // dropped; this is how the form resets after a save.
            ListeLignes.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // COALESCE turns NULL names and stock values into "" and 0; the stock values go
                // through Convert.ToDecimal because SQLite can return them as integer or real
                // depending on how they were stored.
                var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, ''), COALESCE(Stock, 0), COALESCE(StockAlerte, 0) FROM Produits", conn);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeLignes.Add(new LigneCommandeModel
                        {
                            ProduitId = reader.GetInt32(0),
                            NomProduit = reader.GetString(1),
                            StockActuel = Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                            StockAlerte = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)
                        });
                    }
                }
            }
            // Re-applies the search filter when this is called after construction.
            _vueCommandes?.Refresh();
        }

        private void CbFournisseurs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Charger les tarifs dynamiques liés au fournisseur sélectionné
            if (cbFournisseurs.SelectedValue is int fournisseurId)
            {
                // The lookup only runs when the selection holds an int; after a save SelectedIndex
                // is set to -1, which leaves SelectedValue null, so the reloaded prices are left
                // alone.
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    var cmd = new SqliteCommand("SELECT ProduitId, Tarif FROM TarifsFournisseurs WHERE FournisseurId = @fid", conn);
                    cmd.Parameters.AddWithValue("@fid", fournisseurId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Maps product id to this supplier's tariff; rows with a NULL product or
                        // tariff are skipped, and if a product has several rows the last one read
                        // wins.
                        var tarifsActuels = new Dictionary<int, decimal>();
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                            {
                                tarifsActuels[reader.GetInt32(0)] = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                            }
                        }

                        // Appliquer ces prix unitaires aux lignes du tableau instantanément
                        foreach (var l in ListeLignes)
                        {
                            // Products with no tariff for this supplier get a price of 0, so
                            // switching supplier never keeps the previous supplier's price.
                            l.PrixUnitaire = tarifsActuels.ContainsKey(l.ProduitId) ? tarifsActuels[l.ProduitId] : 0.00m;
                        }
                    }
                }
                // Line amounts depend on the new prices, so the total is recomputed.
                CalculerTotalGeneral();
            }
        }

        /// <summary>
        /// Handles each quantity box in the grid, whose DataContext is its row's line; it stores
        /// the raw text on that line, then recomputes the total.
        /// </summary>
        private void TxtQuantite_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is LigneCommandeModel ligne)
            {
                ligne.QuantiteStr = tb.Text;
                CalculerTotalGeneral();
            }
        }

        /// <summary>
        /// Sums Montant over every line, including lines hidden by the search filter, and shows it
        /// as a whole number with the current culture's group separators, followed by "FCFA".
        /// </summary>
        private void CalculerTotalGeneral()
        {
            decimal totalGeneral = 0.00m;
            foreach (var l in ListeLignes)
            {
                totalGeneral += l.Montant;
            }
            // N0 drops the decimals by rounding, so a total of 1234.6 shows as "1,235 FCFA" under
            // an English culture.
            txtMontantTotal.Text = totalGeneral.ToString("N0") + " FCFA";
        }

        private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            // The cast below needs a selected supplier, so saving stops here without one.
            if (cbFournisseurs.SelectedValue == null)
            {
                MessageBox.Show("Sélectionnez un fournisseur.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unboxes the selected value as the supplier's int id; the null check above ensures a
            // value is present.
            int fournisseurId = (int)cbFournisseurs.SelectedValue!;

            // Calcul du montant total
            decimal montantTotal = 0.00m;
            // The sum is recomputed here rather than read from the label, so the stored total
            // matches the lines at the moment of saving.
            foreach (var l in ListeLignes)
            {
                montantTotal += l.Montant;
            }

            // Rejects an order whose lines sum to zero or less, for example when quantities are
            // typed but the supplier has no tariffs, so every price is 0.
            if (montantTotal <= 0)
            {
                MessageBox.Show("Saisissez au moins une quantité valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An unset checkbox counts as a cash purchase.
            bool estAchatCredit = chkAchatCredit.IsChecked ?? false;

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // 💡 AUTO-CREATION SÉCURISÉE de la table Transactions (si elle n'existe pas)
                var cmdCreateTrans = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Transactions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Type TEXT NOT NULL,          
                        Montant REAL NOT NULL,
                        Date TEXT NOT NULL,
                        Libelle TEXT
                    );", conn);
                // This runs before the transaction below, so the Transactions table exists by the
                // time the cash entry may be written.
                cmdCreateTrans.ExecuteNonQuery();

                // Every write inside shares one transaction, so a failure rolls back the header,
                // the lines and the stock updates together.
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // The header insert and last_insert_rowid run in one command on the same
                        // connection, so the id returned is this header's id.
                        string sqlCmd = "INSERT INTO Commandes (FournisseurId, Date, MontantTotal, EstACredit) VALUES (@fid, @date, @total, @credit); SELECT last_insert_rowid();";
                        long newCmdId = 0;

                        using (var cmd = new SqliteCommand(sqlCmd, conn, trans))
                        {
                            cmd.Parameters.AddWithValue("@fid", fournisseurId);
                            // The date is stored as yyyy-MM-dd text and falls back to today when
                            // the picker has no date.
                            cmd.Parameters.AddWithValue("@date", dpDateCommande.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"));
                            // Amounts are passed as double because the columns are REAL.
                            cmd.Parameters.AddWithValue("@total", (double)montantTotal);
                            cmd.Parameters.AddWithValue("@credit", estAchatCredit ? 1 : 0);
                            // SQLite returns integer results as Int64, hence the cast to long.
                            newCmdId = (long)cmd.ExecuteScalar()!;
                        }

                        foreach (var l in ListeLignes)
                        {
                            decimal q = l.QuantiteDecimale;
                            // Lines with a zero or negative quantity are neither stored nor added
                            // to stock.
                            if (q > 0)
                            {
                                string typeCasier = "STANDARD";
                                // TypeCasier is copied from the product at save time; if the
                                // product row is missing, ExecuteScalar yields null and "STANDARD"
                                // is kept.
                                using (var cmdType = new SqliteCommand("SELECT COALESCE(TypeCasier, 'STANDARD') FROM Produits WHERE Id = @pid", conn, trans))
                                {
                                    cmdType.Parameters.AddWithValue("@pid", l.ProduitId);
                                    object? resType = cmdType.ExecuteScalar();
                                    if (resType != null) typeCasier = resType.ToString()!;
                                }

                                using (var cmdLigne = new SqliteCommand("INSERT INTO LignesCommande (CommandeId, ProduitId, Quantite, PrixUnitaire, Montant, TypeCasier) VALUES (@cid, @pid, @q, @pu, @m, @typeCasier);", conn, trans))
                                {
                                    cmdLigne.Parameters.AddWithValue("@cid", newCmdId);
                                    cmdLigne.Parameters.AddWithValue("@pid", l.ProduitId);
                                    cmdLigne.Parameters.AddWithValue("@q", (double)q);
                                    cmdLigne.Parameters.AddWithValue("@pu", (double)l.PrixUnitaire);
                                    cmdLigne.Parameters.AddWithValue("@m", (double)l.Montant);
                                    cmdLigne.Parameters.AddWithValue("@typeCasier", typeCasier);
                                    cmdLigne.ExecuteNonQuery();
                                }

                                // Augmenter le stock dynamiquement
                                using (var cmdStock = new SqliteCommand("UPDATE Produits SET Stock = Stock + @q WHERE Id = @pid", conn, trans))
                                {
                                    // The received quantity is added to the product's stock inside
                                    // the transaction, so a rollback also undoes it.
                                    cmdStock.Parameters.AddWithValue("@q", (double)q);
                                    cmdStock.Parameters.AddWithValue("@pid", l.ProduitId);
                                    cmdStock.ExecuteNonQuery();
                                }
                            }
                        }

                        // 💸 Enregistrer le déboursé de caisse dans la table Transactions (Sauf Achat à crédit)
                        if (!estAchatCredit)
                        {
                            // Only cash purchases reach this point; the full order total is logged
                            // as an ACHAT outflow.
                            using (var cmdLog = new SqliteCommand("INSERT INTO Transactions (Type, Montant, Date, Libelle) VALUES ('ACHAT', @montant, @date, @libelle)", conn, trans))
                            {
                                cmdLog.Parameters.AddWithValue("@montant", (double)montantTotal);
                                // Unlike the order, this entry uses the current date and time, not
                                // the date chosen in the picker.
                                cmdLog.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                // The label uses the combobox's displayed text, which is the shown
                                // supplier name.
                                cmdLog.Parameters.AddWithValue("@libelle", "Achat fournisseur : " + cbFournisseurs.Text);
                                cmdLog.ExecuteNonQuery();
                            }
                        }

                        // None of the writes above become visible to other connections before this
                        // commit.
                        trans.Commit();
                        MessageBox.Show(estAchatCredit 
                            ? "Commande à crédit enregistrée avec succès ! Retrouvez-la dans le Suivi des Crédits & Casiers." 
                            : "Commande enregistrée et débitée de la caisse avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // Undoes every insert and stock update made in this transaction.
                        trans.Rollback();
                        MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        // The form keeps the supplier and quantities, so the order can be saved again.
                        return;
                    }
                }
            }

            // Réinitialiser le formulaire
            if (txtRechercheCommande != null) txtRechercheCommande.Clear();
            // Rebuilds every line with the updated stock and with no quantities or prices.
            ChargerProduitsParDefaut();
            // Clearing the selection makes SelectedValue null, so the price-loading handler does
            // nothing.
            cbFournisseurs.SelectedIndex = -1;
            chkAchatCredit.IsChecked = false;
            // Refreshes the displayed total for the reloaded lines.
            CalculerTotalGeneral();
        }
    }
}
