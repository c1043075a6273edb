/*
 * Tracks the crates that customers owe back after sales and records their returns in SQLite. On
 * construction it makes sure the RetoursCasiersClients table exists and loads the dues per sale
 * from the sale lines. It then subtracts the recorded returns and fills three views: an editable
 * grid with one line per sale, a history list, and a customer-by-crate-type summary built as a
 * DataTable. One search box filters all three views. Validating writes every entered quantity in
 * one transaction, rejecting the whole batch if any entry exceeds its due, then reloads everything
 * so the dues reflect the new returns.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenvoNor
{
    public partial class RetoursCasiersClientWindow : UserControl
    {
        /// <summary>
        /// Grid rows, one per sale, each with a due and an entry field per crate column; they are
        /// replaced with fresh objects on each reload.
        /// </summary>
        public ObservableCollection<CasierClientLigne> ListeSaisie { get; set; } = new ObservableCollection<CasierClientLigne>();
        public ObservableCollection<HistoriqueRetourClientModel> ListeHistorique { get; set; } = new ObservableCollection<HistoriqueRetourClientModel>();

        /// <summary>
        /// Filtered views over the two collections; they are created after the first load, so code
        /// that can run earlier reaches them through ?.
        /// </summary>
        private ICollectionView _vueSaisie;
        private ICollectionView _vueHistorique;
        /// <summary>
        /// Summary view, rebuilt by each ChargerDonnees over a new DataTable whose columns depend
        /// on the crate types found.
        /// </summary>
        private DataView _vueBilan;

        public RetoursCasiersClientWindow()
        {
            InitializeComponent();
            this.dgBilanClients.AutoGeneratingColumn += DgBilanClients_AutoGeneratingColumn;
            // The table must exist before ChargerDonnees queries it.
            VerifierTable();
            ChargerDonnees();

            _vueSaisie = CollectionViewSource.GetDefaultView(ListeSaisie);
            _vueSaisie.Filter = FiltrerSaisie;
            dgSaisieRetours.ItemsSource = _vueSaisie;

            _vueHistorique = CollectionViewSource.GetDefaultView(ListeHistorique);
            _vueHistorique.Filter = FiltrerHistorique;
            dgHistorique.ItemsSource = _vueHistorique;
        }

        /// <summary>
        /// Reruns all three filters against the same search text.
        /// </summary>
        private void TxtRechercheRetours_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vueSaisie?.Refresh();
            _vueHistorique?.Refresh();
            AppliquerFiltreBilan();
        }

        private bool FiltrerSaisie(object item)
        {
            if (!(item is CasierClientLigne ligne)) return false;
            string filter = txtRechercheRetours?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filter)) return true;
            // Sales lines match on the customer name only, ignoring case.
            return ligne.NomClient?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true;
        }

        private bool FiltrerHistorique(object item)
        {
            if (!(item is HistoriqueRetourClientModel h)) return false;
            string filter = txtRechercheRetours?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filter)) return true;
            
            // History matches on customer, crate type, date text, or the quantity written with up
            // to two decimals, so searching "2.5" finds a quantity of 2.50.
            return h.Client?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
                   h.TypeCasier?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
                   h.DateRetour?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
                   h.Quantite.ToString("0.##", CultureInfo.InvariantCulture).Contains(filter, StringComparison.OrdinalIgnoreCase);
        }

        private void AppliquerFiltreBilan()
        {
            if (_vueBilan == null) return;
            string filter = txtRechercheRetours?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(filter))
            {
                // An empty RowFilter shows every customer.
                _vueBilan.RowFilter = string.Empty;
            }
            else
            {
                // Filtre par nom du Client dans le bilan ; *, %, [ et ] sont mis entre crochets pour
                // être cherchés tels quels par LIKE.
                string f = string.Concat(filter.Select(c => "*%[]".Contains(c) ? $"[{c}]" : c.ToString())).Replace("'", "''");
                _vueBilan.RowFilter = $"Client LIKE '%{f}%'";
            }
        }

        private void DgBilanClients_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column.MinWidth = 130;

            // Columns come from the summary DataTable: Client is left-aligned and wider, and every
            // other column is a crate type holding a decimal.
            if (e.PropertyName == "Client")
            {
                e.Column.Header = "Client";
                e.Column.Width = new DataGridLength(1.8, DataGridLengthUnitType.Star);
                if (e.Column is DataGridTextColumn textCol)
                {
                    Style style = new Style(typeof(TextBlock));
                    style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
                    style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
                    style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(10, 0, 0, 0)));
                    textCol.ElementStyle = style;
                }
            }
            else 
            {
                if (e.Column is DataGridTextColumn textCol)
                {
                    // Rebinds through the row's indexer by column name and shows at most two
                    // decimals, e.g. 12.50 displays as 12.5 and 3.00 as 3.
                    textCol.Binding = new Binding($"[{e.PropertyName}]") { StringFormat = "{0:0.##}" };
                    Style style = new Style(typeof(TextBlock));
                    style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
                    style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
                    textCol.ElementStyle = style;
                }
                e.Column.Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
            }
        }

        private void VerifierTable()
        {
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                // Created only if absent, so running this on every open keeps the existing
                // returns.
                string sql = @"
                    CREATE TABLE IF NOT EXISTS RetoursCasiersClients (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        VenteId INTEGER,
                        Client TEXT,
                        TypeCasier TEXT,
                        Quantite DECIMAL,
                        DateRetour TEXT
                    );";
                using (var cmd = new SqliteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private void ChargerDonnees()
        {
            // Clearing first lets this run again after a save without duplicating rows.
            ListeSaisie.Clear();
            ListeHistorique.Clear();

            // lignesDict keys grid lines by sale id; bilanData maps customer to summary label to
            // quantity; typesCasiersSet gathers the labels that become summary columns.
            var lignesDict = new Dictionary<int, CasierClientLigne>();
            var bilanData = new Dictionary<string, Dictionary<string, decimal>>();
            var typesCasiersSet = new HashSet<string>();

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();

                // 1. Charger les quantités dues des Ventes (casiers clients)
                string sqlDu = @"
                    SELECT v.Id, COALESCE(v.Client, 'Client comptoir'), COALESCE(p.TypeCasier, 'B12'), SUM(lv.Quantite)
                    FROM Ventes v
                    JOIN LignesVente lv ON v.Id = lv.VenteId
                    JOIN Produits p ON lv.ProduitId = p.Id
                    GROUP BY v.Id, v.Client, p.TypeCasier";

                using (var cmdDu = new SqliteCommand(sqlDu, conn))
                using (var readerDu = cmdDu.ExecuteReader())
                {
                    while (readerDu.Read())
                    {
                        int vId = readerDu.GetInt32(0);
                        string client = readerDu.GetString(1);
                        string type = readerDu.GetString(2);

                        // Covers an empty stored type, which COALESCE does not replace; such a
                        // type then counts as B12.
                        if (string.IsNullOrWhiteSpace(type))
                            type = "B12";

                        decimal qteDue = Convert.ToDecimal(readerDu.GetValue(3), CultureInfo.InvariantCulture);

                        // Remplir l'onglet Saisie des Retours (Détail par Vente)
                        if (!lignesDict.ContainsKey(vId))
                        {
                            lignesDict[vId] = new CasierClientLigne { VenteId = vId, NomClient = client };
                        }
                        // Raw types fold into fixed columns, so rows for "B12" and "b12 gm" on one
                        // sale land in B12_Du and B12GM_Du; IVOIRE VERT adds nothing to the line.
                        AjouterQuantite(lignesDict[vId], type, qteDue);

                        // Remplir le Bilan Croisé des Clients, sous le libellé des retours
                        type = LibelleCasier(type);
                        if (!bilanData.ContainsKey(client))
                            bilanData[client] = new Dictionary<string, decimal>();
                        if (!bilanData[client].ContainsKey(type))
                            bilanData[client][type] = 0;

                        // Quantities from every sale of the same customer add up, so a customer
                        // owing 3 B12 on one sale and 4 on another shows 7.
                        bilanData[client][type] += qteDue;
                        typesCasiersSet.Add(type);
                    }
                }

                // 2. Déduire les quantités déjà retournées dans RetoursCasiersClients
                string sqlRetDeduc = "SELECT VenteId, COALESCE(Client, ''), COALESCE(TypeCasier, ''), SUM(Quantite) FROM RetoursCasiersClients GROUP BY VenteId, Client, TypeCasier";
                using (var cmdDeduc = new SqliteCommand(sqlRetDeduc, conn))
                using (var readerDeduc = cmdDeduc.ExecuteReader())
                {
                    while (readerDeduc.Read())
                    {
                        int vId = readerDeduc.GetInt32(0);
                        string client = readerDeduc.GetString(1);
                        string type = readerDeduc.GetString(2);
                        decimal qteRet = Convert.ToDecimal(readerDeduc.GetValue(3), CultureInfo.InvariantCulture);

                        // Returns for a sale missing from the dues query are skipped for the grid;
                        // stored labels route back through AjouterQuantite to the column they came
                        // from, e.g. "CASIER HEINEKEN VERT" to HeinekenVert_Du.
                        if (lignesDict.ContainsKey(vId))
                        {
                            AjouterQuantite(lignesDict[vId], type, -qteRet);
                        }
                        // The bilan is keyed by the fixed labels that BtnValiderRetours_Click
                        // stores, so each return is deducted from its own column.
                        if (bilanData.ContainsKey(client) && bilanData[client].ContainsKey(type))
                        {
                            bilanData[client][type] -= qteRet;
                        }
                    }
                }

                // 3. Charger l'Historique des Retours Clients
                string sqlHis = "SELECT COALESCE(DateRetour, ''), COALESCE(Client, ''), COALESCE(TypeCasier, ''), Quantite FROM RetoursCasiersClients ORDER BY Id DESC";
                using (var cmdHis = new SqliteCommand(sqlHis, conn))
                using (var readerHis = cmdHis.ExecuteReader())
                {
                    while (readerHis.Read())
                    {
                        ListeHistorique.Add(new HistoriqueRetourClientModel
                        {
                            DateRetour = readerHis.GetString(0),
                            Client = readerHis.GetString(1),
                            TypeCasier = readerHis.GetString(2),
                            Quantite = Convert.ToDecimal(readerHis.GetValue(3), CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            // 4. Construire ListeSaisie
            foreach (var vl in lignesDict.Values)
            {
                ListeSaisie.Add(vl);
            }

            // 5. Construire le DataTable du Bilan
            DataTable dt = new DataTable();
            dt.Columns.Add("Client", typeof(string));

            // Crate labels become columns in sorted order after the Client column, and only labels
            // seen in sales get a column.
            var sortedTypes = typesCasiersSet.OrderBy(tc => tc).ToList();
            foreach (var type in sortedTypes)
            {
                dt.Columns.Add(type, typeof(decimal));
            }

            foreach (var kvp in bilanData)
            {
                string nomClient = kvp.Key;
                var typeQuantites = kvp.Value;
                DataRow dr = dt.NewRow();
                dr["Client"] = nomClient;
                foreach (var type in sortedTypes)
                {
                    // A customer with no sale of a given type gets 0 in that column rather than an
                    // empty cell.
                    decimal val = typeQuantites.ContainsKey(type) ? typeQuantites[type] : 0;
                    dr[type] = val;
                }
                dt.Rows.Add(dr);
            }

            _vueBilan = dt.DefaultView;
            // Applied before binding so that a reload keeps the current search.
            AppliquerFiltreBilan();
            dgBilanClients.ItemsSource = _vueBilan;
            // Null during the constructor's first call; afterwards the refresh reapplies the
            // filters to the reloaded lines.
            _vueSaisie?.Refresh();
            _vueHistorique?.Refresh();
        }

        private void AjouterQuantite(CasierClientLigne ligne, string typeCasier, decimal qte)
        {
            // Matching uses uppercase substrings, checked from most to least specific, so "B12 GM"
            // and "IVOIRE B12" are tested before plain "B12"; anything unrecognised falls into
            // B12_Du.
            string tc = typeCasier.ToUpper();
            // On exclut les casiers Ivoire vert
            if (tc.Contains("IVOIRE VERT")) return;

            if (tc.Contains("B12 GM")) ligne.B12GM_Du += qte;
            else if (tc.Contains("IVOIRE B12")) ligne.IvoireB12_Du += qte;
            else if (tc.Contains("B12")) ligne.B12_Du += qte;
            else if (tc.Contains("COCA B 24") || tc.Contains("B24"))
            {
                // The spaced "COCA B 24" does not contain "B24", so the outer test needs both
                // forms.
                if (tc.Contains("COCA B 24")) ligne.CocaB24_Du += qte;
                else ligne.B24_Du += qte;
            }
            else if (tc.Contains("B20")) ligne.B20_Du += qte;
            else if (tc.Contains("COCA B16")) ligne.CocaB16_Du += qte;
            else if (tc.Contains("HEINEKEN VERT")) ligne.HeinekenVert_Du += qte;
            else if (tc.Contains("DESPE") || tc.Contains("ORANGE")) ligne.DespeOrange_Du += qte;
            else ligne.B12_Du += qte;
        }

        /// <summary>
        /// The fixed label under which BtnValiderRetours_Click saves the returns of the column
        /// that AjouterQuantite puts this type in; "IVOIRE VERT" has no column and keeps its own.
        /// </summary>
        private static string LibelleCasier(string typeCasier)
        {
            string tc = typeCasier.ToUpper();
            if (tc.Contains("IVOIRE VERT")) return typeCasier;
            if (tc.Contains("B12 GM")) return "B12 GM";
            if (tc.Contains("IVOIRE B12")) return "IVOIRE B12";
            if (tc.Contains("B12")) return "B12";
            if (tc.Contains("COCA B 24")) return "COCA B 24";
            if (tc.Contains("B24")) return "B24";
            if (tc.Contains("B20")) return "B20";
            if (tc.Contains("COCA B16")) return "COCA B16";
            if (tc.Contains("HEINEKEN VERT")) return "CASIER HEINEKEN VERT";
            if (tc.Contains("DESPE") || tc.Contains("ORANGE")) return "CASIER DESPE RHINO ORANGE";
            // Unrecognised types default to B12, as in AjouterQuantite.
            return "B12";
        }

        private void BtnValiderRetours_Click(object sender, RoutedEventArgs e)
        {
            int totalRetours = 0;
            // One timestamp, to the minute, is shared by every row saved in this batch.
            string dateJour = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // Each line is tried in all nine columns, with the same labels
                        // LibelleCasier produces; each non-empty valid entry inserts one row.
                        foreach (var ligne in ListeSaisie)
                        {
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "B12", ligne.B12_Saisie, ligne.B12_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "B24", ligne.B24_Saisie, ligne.B24_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "B12 GM", ligne.B12GM_Saisie, ligne.B12GM_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "B20", ligne.B20_Saisie, ligne.B20_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "COCA B16", ligne.CocaB16_Saisie, ligne.CocaB16_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "COCA B 24", ligne.CocaB24_Saisie, ligne.CocaB24_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "IVOIRE B12", ligne.IvoireB12_Saisie, ligne.IvoireB12_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "CASIER HEINEKEN VERT", ligne.HeinekenVert_Saisie, ligne.HeinekenVert_Du, dateJour);
                            totalRetours += TraiterSaisie(conn, trans, ligne.VenteId, ligne.NomClient, "CASIER DESPE RHINO ORANGE", ligne.DespeOrange_Saisie, ligne.DespeOrange_Du, dateJour);
                        }

                        // Reached only if no entry exceeded its due; the commit also runs when
                        // nothing was inserted.
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // An over-due entry discards every insert of the batch, including valid
                        // ones on earlier lines, and leaves the grid entries as typed.
                        trans.Rollback();
                        MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }

            // totalRetours counts inserted rows, not crates: entries of 3 B12 and 1 B24 on one
            // line make 2.
            if (totalRetours > 0)
            {
                MessageBox.Show($"{totalRetours} retour(s) enregistré(s) avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                // The reload recomputes the dues from the database and replaces the grid lines.
                ChargerDonnees();
            }
            else
            {
                MessageBox.Show("Aucune quantité valide saisie. Veuillez vérifier (la saisie ne doit pas dépasser le Dû).", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private int TraiterSaisie(SqliteConnection conn, SqliteTransaction trans, int venteId, string client, string typeCasier, string saisie, decimal qteDue, string dateJour)
        {
            // Blank entries are skipped without error.
            if (string.IsNullOrWhiteSpace(saisie)) return 0;
            
            // A comma is read as the decimal point; text that does not parse, or is zero or
            // negative, is ignored and returns 0.
            if (decimal.TryParse(saisie.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qte) && qte > 0)
            {
                // qteDue is the due as loaded at the last reload; e.g. a due of 5 and an entry of
                // 6 throws, which the caller turns into a rollback.
                if (qte > qteDue)
                {
                    throw new Exception($"Quantité saisie pour {typeCasier} ({qte.ToString("0.##", CultureInfo.InvariantCulture)}) dépasse le reste dû ({qteDue.ToString("0.##", CultureInfo.InvariantCulture)}).");
                }

                string insertSql = "INSERT INTO RetoursCasiersClients (VenteId, Client, TypeCasier, Quantite, DateRetour) VALUES (@vId, @client, @type, @qte, @date)";
                using (var cmd = new SqliteCommand(insertSql, conn, trans))
                {
                    cmd.Parameters.AddWithValue("@vId", venteId);
                    cmd.Parameters.AddWithValue("@client", client);
                    cmd.Parameters.AddWithValue("@type", typeCasier);
                    // Passed as a double parameter for the DECIMAL column.
                    cmd.Parameters.AddWithValue("@qte", (double)qte);
                    cmd.Parameters.AddWithValue("@date", dateJour);
                    cmd.ExecuteNonQuery();
                }
                // One per inserted row, summed by the caller.
                return 1;
            }
            return 0;
        }
    }
}
