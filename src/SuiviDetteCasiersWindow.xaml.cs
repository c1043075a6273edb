/*
 * Tracks what is still owed to suppliers on credit orders: the unpaid amount per order, and the
 * crates still to be returned per supplier and crate type. On construction it makes sure the
 * payment and return tables exist, loads both lists from SQLite, wraps each list in a filtered
 * collection view bound to its grid, and then computes the global totals. A single search box
 * re-filters both views. The payment, return and deletion handlers write to the database, then
 * reload both lists and recompute the totals, so the grids show stored rows rather than local
 * edits. The two history buttons build read-only windows in code from the full payment and return
 * logs.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class SuiviDetteCasiersWindow : UserControl
    {
        /// <summary>
        /// Views over ListeDettes and ListeCasiers that carry the search filter. They stay null
        /// until the constructor has done its first load, which is why ChargerDonnees and the
        /// search handler reach them through null-conditional calls.
        /// </summary>
        private ICollectionView? _vueDettes;
        private ICollectionView? _vueCasiers;

        /// <summary>
        /// Holds every loaded row, including rows the search hides. The grids see only the rows
        /// that pass the filter through the views, while CalculerTotauxGlobaux sums these full
        /// lists.
        /// </summary>
        public ObservableCollection<DetteFournisseurModel> ListeDettes { get; set; } = new ObservableCollection<DetteFournisseurModel>();
        public ObservableCollection<SuiviCasiersParTypeModel> ListeCasiers { get; set; } = new ObservableCollection<SuiviCasiersParTypeModel>();

        /// <summary>
        /// The order of steps matters. The tables are checked first because the load queries
        /// VersementsCredits and RetoursCasiers. The views are created after the first load, so the
        /// Refresh calls at the end of ChargerDonnees do nothing on this pass. The totals come
        /// last, once both lists are filled.
        /// </summary>
        public SuiviDetteCasiersWindow()
        {
            InitializeComponent();
            VerifierTables();
            ChargerDonnees();

            // Initialisation de la grille des dettes dynamique avec un filtre de recherche
            _vueDettes = CollectionViewSource.GetDefaultView(ListeDettes);
            // The view calls this predicate for each item when the view is refreshed, so the
            // filter reads the current search text each time.
            _vueDettes.Filter = FiltrerDettes;
            dgDettes.ItemsSource = _vueDettes;

            // Initialisation de la grille des casiers dynamique avec un filtre de recherche
            _vueCasiers = CollectionViewSource.GetDefaultView(ListeCasiers);
            _vueCasiers.Filter = FiltrerCasiers;
            dgCasiers.ItemsSource = _vueCasiers;

            CalculerTotauxGlobaux();
        }

        /// <summary>
        /// One search box drives both grids. Refreshing re-runs each filter over every item in its
        /// list, and the global totals are left unchanged.
        /// </summary>
        private void TxtRechercheDetteCasier_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vueDettes?.Refresh();
            _vueCasiers?.Refresh();
        }

        /// <summary>
        /// Rejects anything that is not a debt row. An empty or whitespace-only search keeps every
        /// row. Otherwise a row matches when the text is a case-insensitive substring of the
        /// supplier, the date, or either amount formatted as a rounded integer with no group
        /// separators. For example, a remaining amount of 150000.6 becomes "150001", which matches
        /// "1500" but not "150 000".
        /// </summary>
        private bool FiltrerDettes(object item)
        {
            if (!(item is DetteFournisseurModel dette)) return false;

            string filtre = txtRechercheDetteCasier?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filtre)) return true;

            // Filtrer par nom de fournisseur, date ou montant
            return (dette.Fournisseur?.Contains(filtre, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (dette.DateReception?.Contains(filtre, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   dette.ResteDu.ToString("0", CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase) ||
                   dette.MontantCredit.ToString("0", CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works like FiltrerDettes but checks the supplier, the crate type, and the crates due
        /// formatted with up to two decimals and a dot. For example, 12.5 becomes "12.5" and 3
        /// becomes "3", so searching "12" matches the first of these.
        /// </summary>
        private bool FiltrerCasiers(object item)
        {
            if (!(item is SuiviCasiersParTypeModel casier)) return false;

            string filtre = txtRechercheDetteCasier?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filtre)) return true;

            // Filtrer par nom de fournisseur ou type de casier
            return (casier.Fournisseur?.Contains(filtre, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (casier.TypeCasier?.Contains(filtre, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   casier.CasiersDus.ToString("0.##", CultureInfo.InvariantCulture).Contains(filtre, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the payment and return logs if they are missing. Both are keyed only by plain
        /// integer ids, with no declared foreign keys, and the rest of this class joins on those
        /// ids.
        /// </summary>
        private void VerifierTables()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Création des tables si elles n'existent pas
                new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS VersementsCredits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CommandeId INTEGER,
                        MontantVerse DECIMAL,
                        DateVersement TEXT,
                        RecuPar TEXT DEFAULT ''
                    );", conn).ExecuteNonQuery();

                new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS RetoursCasiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurId INTEGER,
                        TypeCasier TEXT,
                        NombreCasiersRendus REAL,
                        DateRetour TEXT,
                        RecuPar TEXT DEFAULT ''
                    );", conn).ExecuteNonQuery();

                // These add RecuPar to a table that lacks it. When the column already exists
                // SQLite rejects the ALTER, and the empty catch ignores that, so the method can
                // run on every start.
                try { new SqliteCommand("ALTER TABLE VersementsCredits ADD COLUMN RecuPar TEXT DEFAULT '';", conn).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE RetoursCasiers ADD COLUMN RecuPar TEXT DEFAULT '';", conn).ExecuteNonQuery(); } catch { }
            }
        }

        /// <summary>
        /// Rebuilds both lists from scratch on each call, so it is safe to call after any write.
        /// The handlers pair it with CalculerTotauxGlobaux, because that method does not run on its
        /// own when the lists change.
        /// </summary>
        private void ChargerDonnees()
        {
            ListeDettes.Clear();
            ListeCasiers.Clear();

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Charger les dettes fournisseurs (Commandes à crédit)
                string querySql = @"
                    SELECT c.Id, COALESCE(c.Date, ''), COALESCE(f.Nom, 'Inconnu'), c.MontantTotal,
                           COALESCE((SELECT SUM(v.MontantVerse) FROM VersementsCredits v WHERE v.CommandeId = c.Id), 0) as TotalVersé
                    FROM Commandes c
                    LEFT JOIN Fournisseurs f ON c.FournisseurId = f.Id
                    WHERE c.EstACredit = 1 
                    GROUP BY c.Id, c.Date, f.Nom, c.MontantTotal
                    HAVING (c.MontantTotal - COALESCE((SELECT SUM(v.MontantVerse) FROM VersementsCredits v WHERE v.CommandeId = c.Id), 0)) > 0
                    ORDER BY c.Id DESC";

                // Returns one row per credit order with its total and the sum of its payments (0
                // when there are none). HAVING drops orders with nothing left to pay: a 100000
                // order with payments of 60000 and 40000 gives 0 and is excluded. A NULL
                // MontantTotal makes that expression NULL, so such orders are dropped too. The
                // newest order ids come first.
                using (var cmd = new SqliteCommand(querySql, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns 1 and 2 are COALESCEd, so GetString does not meet a NULL
                            // there, and the HAVING clause keeps NULL totals out of column 3.
                            // Convert.ToDecimal over GetValue accepts the amount whether SQLite
                            // returns it as an integer or a real.
                            ListeDettes.Add(new DetteFournisseurModel
                            {
                                Id = reader.GetInt32(0),
                                DateReception = reader.GetString(1),
                                Fournisseur = reader.GetString(2),
                                MontantCredit = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                                MontantVerse = Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }

                // Charger le solde des casiers par Fournisseur et Type de Casier ; une ligne sans type
                // compte comme STANDARD, le type sous lequel ses retours sont enregistrés.
                string queryCasiers = @"
                    SELECT f.Id, COALESCE(f.Nom, 'Inconnu'), COALESCE(lc.TypeCasier, 'STANDARD') as TypeC,
                           COALESCE(SUM(lc.Quantite), 0) as Reçus,
                           COALESCE((SELECT SUM(r.NombreCasiersRendus) FROM RetoursCasiers r WHERE r.FournisseurId = f.Id AND r.TypeCasier = COALESCE(lc.TypeCasier, 'STANDARD')), 0) as Rendus
                    FROM LignesCommande lc
                    JOIN Commandes c ON lc.CommandeId = c.Id
                    JOIN Fournisseurs f ON c.FournisseurId = f.Id
                    WHERE c.EstACredit = 1
                    GROUP BY f.Id, TypeC";

                // Sums LignesCommande.Quantite over credit orders only, grouped by supplier and
                // crate type, with lines that have no type counted as STANDARD. Returns are
                // matched on the same supplier and the same resolved type. For example, 20 untyped
                // and 10 "33cl" crates with 5 STANDARD returns give two rows: STANDARD 20 received
                // and 5 returned, and 33cl 10 received and 0 returned. A return whose type matches
                // no received line does not appear.
                using (var cmd = new SqliteCommand(queryCasiers, conn))
                {
                    // Any failure here is swallowed without a message. The rows read before the
                    // failure stay in ListeCasiers, and the debt list loaded above is kept.
                    try
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Both sums are already COALESCEd to 0 in SQL. The DBNull checks
                                // keep a NULL read from reaching Convert.ToDecimal.
                                decimal recus = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture);
                                decimal rendus = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture);

                                ListeCasiers.Add(new SuiviCasiersParTypeModel
                                {
                                    FournisseurId = reader.GetInt32(0),
                                    Fournisseur = reader.GetString(1),
                                    TypeCasier = reader.GetString(2),
                                    CasiersRecus = recus,
                                    CasiersRendus = rendus
                                });
                            }
                        }
                    }
                    catch
                    {
                        // Lecture tolérante des casiers
                    }
                }
            }
            // After a reload triggered by a button, this re-applies the current search text to the
            // new rows.
            _vueDettes?.Refresh();
            _vueCasiers?.Refresh();
        }

        /// <summary>
        /// Sums ResteDu and CasiersDus over the full lists, ignoring the search filter. The money
        /// total uses the current culture's N0 grouping. The crates total uses the invariant "0.##"
        /// format, so 12.5 is shown as "12.5 Casiers au total".
        /// </summary>
        private void CalculerTotauxGlobaux()
        {
            decimal totalDette = 0;
            foreach (var d in ListeDettes) totalDette += d.ResteDu;
            txtTotalDetteGlobal.Text = $"{totalDette:N0} FCFA";

            decimal totalCasiers = 0;
            foreach (var c in ListeCasiers) totalCasiers += c.CasiersDus;
            txtTotalCasiersGlobal.Text = totalCasiers.ToString("0.##", CultureInfo.InvariantCulture) + " Casiers au total";
        }

        /// <summary>
        /// Records a payment against the selected order, or warns when no row is selected. The
        /// dialog receives the supplier and the remaining amount as they were at the last load.
        /// </summary>
        private void BtnVerser_Click(object sender, RoutedEventArgs e)
        {
            if (dgDettes.SelectedItem is DetteFournisseurModel dette)
            {
                SaisieVersementDialog dialog = new SaisieVersementDialog(dette.Fournisseur, dette.ResteDu);
                if (dialog.ShowDialog() == true)
                {
                    // The amount is checked again here, after the dialog closes, against the
                    // remaining amount of the loaded row. An amount above it writes nothing.
                    if (dialog.Montant > dette.ResteDu)
                    {
                        MessageBox.Show("Le montant versé ne peut pas être supérieur au reste dû !", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The timestamp uses local time in a zero-padded year-first format, so these
                    // text values sort in chronological order.
                    string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        string sql = "INSERT INTO VersementsCredits (CommandeId, MontantVerse, DateVersement, RecuPar) VALUES (@id, @montant, @date, @recu)";
                        using (var cmd = new SqliteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@id", dette.Id);
                            // Cast to double so the amount is bound as a SQLite REAL and not as
                            // the text form Microsoft.Data.Sqlite uses for decimal. SUM in the
                            // load query then adds it as a number.
                            cmd.Parameters.AddWithValue("@montant", (double)dialog.Montant);
                            cmd.Parameters.AddWithValue("@date", dateStr);
                            cmd.Parameters.AddWithValue("@recu", dialog.RecuPar);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // After the reload, an order whose payments now cover its total drops out of
                    // the grid because of the HAVING clause.
                    ChargerDonnees();
                    CalculerTotauxGlobaux();
                    MessageBox.Show("Versement enregistré avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner une ligne de crédit dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds a window in code with a read-only grid whose columns bind to
        /// HistoriqueVersementItem properties by name. The list is loaded once before the window
        /// opens and is not refreshed while it stays open.
        /// </summary>
        private void BtnHistoriqueVersements_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Window { Title = "Historique Permanent des Versements", Width = 900, Height = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
            DataGrid dg = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(15), Background = Brushes.Transparent };
            dg.Columns.Add(new DataGridTextColumn { Header = "Date & Heure", Binding = new Binding("DateHeure"), Width = 160 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Fournisseur", Binding = new Binding("Fournisseur"), Width = 200 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Montant Versé (FCFA)", Binding = new Binding("MontantVerse") { StringFormat = "{0:N0}" }, Width = 160 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Réceptionné par", Binding = new Binding("RecuPar"), Width = 220 });

            ObservableCollection<HistoriqueVersementItem> list = new ObservableCollection<HistoriqueVersementItem>();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The inner join on Commandes hides any payment whose order no longer exists, and
                // the left join shows a missing supplier as 'Inconnu'. RecuPar falls back to
                // 'Inconnu' only when it is NULL; the column default of '' shows as blank. The
                // newest payments come first.
                string sql = @"
                    SELECT COALESCE(v.DateVersement, ''), COALESCE(f.Nom, 'Inconnu'), v.MontantVerse, COALESCE(v.RecuPar, 'Inconnu') 
                    FROM VersementsCredits v
                    JOIN Commandes c ON v.CommandeId = c.Id
                    LEFT JOIN Fournisseurs f ON c.FournisseurId = f.Id
                    ORDER BY v.Id DESC";
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new HistoriqueVersementItem
                            {
                                DateHeure = reader.GetString(0),
                                Fournisseur = reader.GetString(1),
                                MontantVerse = Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                                RecuPar = reader.GetString(3)
                            });
                        }
                    }
                }
            }
            dg.ItemsSource = list;
            win.Content = dg;
            win.ShowDialog();
        }

        /// <summary>
        /// After confirmation, deletes the selected credit order and its payments. The message
        /// shows the original order amount, not the remaining amount. Any database error is
        /// reported in a message box, and in that case the lists are not reloaded.
        /// </summary>
        private void BtnSupprimerDette_Click(object sender, RoutedEventArgs e)
        {
            if (dgDettes.SelectedItem is DetteFournisseurModel dette)
            {
                if (MessageBox.Show($"Voulez-vous vraiment supprimer cet enregistrement pour {dette.Fournisseur} ({dette.MontantCredit:N0} FCFA) ?", "Confirmation de suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try
                    {
                        using (var conn = DatabaseHelper.GetConnection())
                        {
                            conn.Open();
                            // The payments are removed first, so that no VersementsCredits rows
                            // are left keyed to the deleted order id.
                            using (var cmdV = new SqliteCommand("DELETE FROM VersementsCredits WHERE CommandeId = @id", conn))
                            {
                                cmdV.Parameters.AddWithValue("@id", dette.Id);
                                cmdV.ExecuteNonQuery();
                            }
                            // Only the Commandes row is deleted. Its LignesCommande rows stay in
                            // the table, but the crate query reaches them through an inner join on
                            // Commandes, so those crates stop counting as received.
                            using (var cmdC = new SqliteCommand("DELETE FROM Commandes WHERE Id = @id", conn))
                            {
                                cmdC.Parameters.AddWithValue("@id", dette.Id);
                                cmdC.ExecuteNonQuery();
                            }
                        }
                        ChargerDonnees();
                        CalculerTotauxGlobaux();
                        MessageBox.Show("Enregistrement supprimé avec succès.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur lors de la suppression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner une ligne dans le tableau à supprimer.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Records crates returned for the selected supplier and type, or warns when no row is
        /// selected. The count entered must not exceed CasiersDus as loaded.
        /// </summary>
        private void BtnRetourCasiers_Click(object sender, RoutedEventArgs e)
        {
            if (dgCasiers.SelectedItem is SuiviCasiersParTypeModel casier)
            {
                SaisieRetourDialog dialog = new SaisieRetourDialog(casier.Fournisseur, casier.TypeCasier, casier.CasiersDus);
                if (dialog.ShowDialog() == true)
                {
                    if (dialog.Nombre > casier.CasiersDus)
                    {
                        MessageBox.Show("Vous ne pouvez pas rendre plus de casiers de ce type que ce que vous devez !", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    using (var conn = DatabaseHelper.GetConnection())
                    {
                        conn.Open();
                        string sql = "INSERT INTO RetoursCasiers (FournisseurId, TypeCasier, NombreCasiersRendus, DateRetour, RecuPar) VALUES (@fId, @type, @nb, @date, @recu)";
                        using (var cmd = new SqliteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@fId", casier.FournisseurId);
                            // The row's resolved type is stored as it is (STANDARD for untyped
                            // lines), which is exactly the value the crate query's return subquery
                            // compares against. This return therefore counts toward this row's
                            // Rendus after the reload.
                            cmd.Parameters.AddWithValue("@type", casier.TypeCasier);
                            cmd.Parameters.AddWithValue("@nb", (double)dialog.Nombre);
                            cmd.Parameters.AddWithValue("@date", dateStr);
                            cmd.Parameters.AddWithValue("@recu", dialog.RecuPar);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    ChargerDonnees();
                    CalculerTotauxGlobaux();
                    MessageBox.Show("Restitution de casiers enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un type de casier dans le tableau.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Works like the payment history but lists crate returns, with a type column and counts
        /// shown with up to two decimals.
        /// </summary>
        private void BtnHistoriqueRetours_Click(object sender, RoutedEventArgs e)
        {
            Window win = new Window { Title = "Historique Permanent des Retours de Casiers", Width = 950, Height = 450, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
            DataGrid dg = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(15), Background = Brushes.Transparent };
            dg.Columns.Add(new DataGridTextColumn { Header = "Date & Heure", Binding = new Binding("DateHeure"), Width = 160 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Fournisseur", Binding = new Binding("Fournisseur"), Width = 180 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Type de Casier", Binding = new Binding("TypeCasier"), Width = 160 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Nombre Rendu", Binding = new Binding("NombreRendu") { StringFormat = "{0:0.##}" }, Width = 120 });
            dg.Columns.Add(new DataGridTextColumn { Header = "Réceptionné par", Binding = new Binding("RecuPar"), Width = 220 });

            ObservableCollection<HistoriqueRetourItem> list = new ObservableCollection<HistoriqueRetourItem>();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // The left join keeps returns whose supplier row is missing and shows them as
                // 'Inconnu'. A NULL type is shown as blank. The newest returns come first.
                string sql = @"
                    SELECT COALESCE(r.DateRetour, ''), COALESCE(f.Nom, 'Inconnu'), COALESCE(r.TypeCasier, ''), r.NombreCasiersRendus, COALESCE(r.RecuPar, 'Inconnu') 
                    FROM RetoursCasiers r
                    LEFT JOIN Fournisseurs f ON r.FournisseurId = f.Id
                    ORDER BY r.Id DESC";
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL count is shown as 0 rather than being passed to
                            // Convert.ToDecimal.
                            list.Add(new HistoriqueRetourItem
                            {
                                DateHeure = reader.GetString(0),
                                Fournisseur = reader.GetString(1),
                                TypeCasier = reader.GetString(2),
                                NombreRendu = !reader.IsDBNull(3) ? Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture) : 0m,
                                RecuPar = reader.GetString(4)
                            });
                        }
                    }
                }
            }
            dg.ItemsSource = list;
            win.Content = dg;
            win.ShowDialog();
        }
    }
}
