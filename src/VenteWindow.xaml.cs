/*
 * Runs a sales entry screen backed by SQLite. It loads clients, delivery people and every product
 * into observable collections, and shows each product as an editable sale line through a filtered
 * view. A running total is kept as quantities are typed. Validation checks the total and the
 * stock, then writes the sale, its lines, the stock decrements and a cash transaction in one
 * database transaction. After a successful sale the products are reloaded and the form is reset.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class VenteWindow : UserControl
    {
        /// <summary>
        /// Default view over ListeLignes, shared by the filter, the search box refresh and product
        /// reloads; it stays null until the end of the constructor.
        /// </summary>
        private ICollectionView _vueVentes;

        public ObservableCollection<ClientVenteModel> ListeClients { get; set; } = new();
        public ObservableCollection<LivreurVenteModel> ListeLivreurs { get; set; } = new();
        /// <summary>
        /// Holds one line per product row, whatever its quantity; lines left at zero quantity are
        /// skipped when the sale is saved.
        /// </summary>
        public ObservableCollection<LigneVenteModel> ListeLignes { get; set; } = new();

        public VenteWindow()
        {
            InitializeComponent();
            // The save falls back to today's date if the user clears the picker.
            dpDateVente.SelectedDate = DateTime.Today;
            
            // These loads run before _vueVentes is assigned, so the Refresh inside ChargerProduits
            // is skipped through its null check here.
            ChargerClients();
            ChargerLivreurs();
            ChargerProduits();

            // Initialisation des ComboBox
            cbClients.ItemsSource = ListeClients;
            cbLivreurs.ItemsSource = ListeLivreurs;

            // Construction de la vue filtrée des produits
            _vueVentes = CollectionViewSource.GetDefaultView(ListeLignes);
            // The filter is attached before the grid receives the view, so the first display is
            // already filtered.
            _vueVentes.Filter = FiltrerVentes;
            dgVente.ItemsSource = _vueVentes;
        }

        private bool FiltrerVentes(object item)
        {
            // Anything that is not a sale line is hidden.
            if (item is not LigneVenteModel l) return false;

            // A missing search box or missing text counts as an empty search, which shows every
            // line.
            string rech = txtRechercheVente?.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(rech)) return true;
            // Substring match that ignores case, e.g. "riz" matches "Riz blanc"; NomProduit is
            // never null here because the query coalesces it to an empty string.
            return l.NomProduit.Contains(rech, StringComparison.OrdinalIgnoreCase);
        }

        private void TxtRechercheVente_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs the filter on each line. Hidden lines keep their typed quantities, and they
            // still count in the total and in the saved sale.
            _vueVentes?.Refresh(); // Rafraîchissement du filtre
        }

        private void ChargerClients()
        {
            // Clearing first keeps repeated loads from duplicating entries; any error is
            // swallowed, which leaves the list empty or only partly filled.
            ListeClients.Clear();
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();
                // Creating the table first lets the SELECT succeed on a fresh database.
                new SqliteCommand("CREATE TABLE IF NOT EXISTS Clients (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT, Telephone TEXT, Adresse TEXT);", conn).ExecuteNonQuery();

                // COALESCE turns a NULL name into an empty string, so GetString does not fail on
                // it.
                using var reader = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Clients", conn).ExecuteReader();
                while (reader.Read()) ListeClients.Add(new ClientVenteModel { Id = reader.GetInt32(0), Nom = reader.GetString(1) });
            }
            catch { }
        }

        private void ChargerLivreurs()
        {
            ListeLivreurs.Clear();
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();
                // Same create-then-read pattern as the clients.
                new SqliteCommand("CREATE TABLE IF NOT EXISTS Livreurs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT NOT NULL, Telephone TEXT);", conn).ExecuteNonQuery();

                using var reader = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Livreurs", conn).ExecuteReader();
                while (reader.Read()) ListeLivreurs.Add(new LivreurVenteModel { Id = reader.GetInt32(0), Nom = reader.GetString(1) });
            }
            catch { }
        }

        private void ChargerProduits()
        {
            // The Produits table is not created here, so if it is missing the error reaches the
            // message box below.
            ListeLignes.Clear();
            try
            {
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();
                // Stock and price are read with GetValue and Convert, so integer or real column
                // values both become decimals; NULLs become 0.
                using var reader = new SqliteCommand("SELECT Id, COALESCE(Nom, ''), COALESCE(Stock, 0), COALESCE(PrixVente, 0) FROM Produits", conn).ExecuteReader();
                while (reader.Read())
                {
                    ListeLignes.Add(new LigneVenteModel
                    {
                        ProduitId = reader.GetInt32(0),
                        NomProduit = reader.GetString(1),
                        Stock = Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                        PrixVente = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)
                    });
                }
                // Re-applies the search filter after a reload; this has no effect during
                // construction, when the view is still null.
                _vueVentes?.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du chargement des produits : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Gestionnaire épuré pour la quantité dans le TextBox
        private void TxtQuantite_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The TextBox sits in a grid row, so its DataContext is the line it edits; the grand
            // total is recalculated on every keystroke.
            if (sender is TextBox txt && txt.DataContext is LigneVenteModel ligne)
            {
                ligne.QuantiteStr = txt.Text;
                CalculerTotalGeneral();
            }
        }

        private void CalculerTotalGeneral()
        {
            decimal total = 0;
            // Sums every line, including lines hidden by the search.
            foreach (var l in ListeLignes) total += l.Montant;
            
            // The display is skipped while the total field is null.
            if (txtMontantTotal != null)
            {
                // "N0" rounds to whole units in the current culture, e.g. 12500.6 shows as "12,501
                // FCFA" under an English culture.
                txtMontantTotal.Text = total.ToString("N0") + " FCFA";
            }
        }

        private void BtnValider_Click(object sender, RoutedEventArgs e)
        {
            // Free text typed into the box is kept as the client name unless an existing client is
            // selected.
            string clientNom = cbClients.Text;
            if (cbClients.SelectedItem is ClientVenteModel c) clientNom = c.Nom;
            if (string.IsNullOrWhiteSpace(clientNom))
            { MessageBox.Show("Veuillez sélectionner ou saisir un client.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The delivery person is optional and may stay empty.
            string livreurNom = cbLivreurs.Text;
            if (cbLivreurs.SelectedItem is LivreurVenteModel l) livreurNom = l.Nom;

            decimal montantTotal = 0;
            foreach (var ligne in ListeLignes) montantTotal += ligne.Montant;

            // Rejects a sale where every quantity is zero or the amounts sum to zero or less.
            if (montantTotal <= 0)
            { MessageBox.Show("Saisissez au moins une quantité valide pour vendre.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Every line is checked against the stock loaded at the last reload before anything is
            // written, so one short line cancels the whole sale.
            foreach (var ligne in ListeLignes)
            {
                decimal qte = ligne.QuantiteDecimale;
                if (qte > ligne.Stock)
                {
                    MessageBox.Show($"Stock insuffisant pour {ligne.NomProduit}. (Stock actuel : {ligne.Stock})", "Erreur de Stock", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The connection is opened only after all checks have passed.
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            using (var cmdTables = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Ventes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Client TEXT NOT NULL,
                        Livreur TEXT,
                        Date TEXT NOT NULL,
                        MontantTotal REAL NOT NULL,
                        ModePaiement TEXT,
                        MontantPartiel REAL
                    );
                    CREATE TABLE IF NOT EXISTS LignesVente (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        VenteId INTEGER NOT NULL,
                        ProduitId INTEGER NOT NULL,
                        Quantite REAL NOT NULL,
                        PrixUnitaire REAL NOT NULL,
                        Montant REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Transactions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Type TEXT NOT NULL,          
                        Montant REAL NOT NULL,
                        Date TEXT NOT NULL,
                        Libelle TEXT
                    );", conn))
            {
                // The tables are created outside the transaction that follows.
                cmdTables.ExecuteNonQuery();
            }
            // The sale, its lines, the stock updates and the transaction record are committed
            // together or not at all.
            using var transaction = conn.BeginTransaction();
            try
            {
                // The payment mode is fixed to 'PAYÉ' and MontantPartiel is left NULL;
                // last_insert_rowid() returns the new sale's Id as the scalar result.
                string sqlVente = "INSERT INTO Ventes (Client, Livreur, Date, MontantTotal, ModePaiement) VALUES (@client, @livreur, @date, @total, 'PAYÉ'); SELECT last_insert_rowid();";
                long venteId;
                using (var cmd = new SqliteCommand(sqlVente, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@client", clientNom);
                    cmd.Parameters.AddWithValue("@livreur", livreurNom ?? "");
                    cmd.Parameters.AddWithValue("@date", dpDateVente.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"));
                    // The decimal amounts become doubles to match the REAL columns.
                    cmd.Parameters.AddWithValue("@total", (double)montantTotal);
                    venteId = (long)cmd.ExecuteScalar();
                }

                foreach (var ligne in ListeLignes)
                {
                    decimal qte = ligne.QuantiteDecimale;
                    // Only lines with a positive quantity are saved and deducted from stock.
                    if (qte > 0)
                    {
                        using (var cmdLigne = new SqliteCommand("INSERT INTO LignesVente (VenteId, ProduitId, Quantite, PrixUnitaire, Montant) VALUES (@vid, @pid, @q, @pu, @m);", conn, transaction))
                        {
                            cmdLigne.Parameters.AddWithValue("@vid", venteId);
                            cmdLigne.Parameters.AddWithValue("@pid", ligne.ProduitId);
                            cmdLigne.Parameters.AddWithValue("@q", (double)qte);
                            cmdLigne.Parameters.AddWithValue("@pu", (double)ligne.PrixVente);
                            cmdLigne.Parameters.AddWithValue("@m", (double)ligne.Montant);
                            cmdLigne.ExecuteNonQuery();
                        }
                        // Subtracts from the value stored in the database, not from the stock
                        // loaded into the line.
                        using (var cmdStock = new SqliteCommand("UPDATE Produits SET Stock = Stock - @q WHERE Id = @pid", conn, transaction))
                        {
                            cmdStock.Parameters.AddWithValue("@q", (double)qte);
                            cmdStock.Parameters.AddWithValue("@pid", ligne.ProduitId);
                            cmdStock.ExecuteNonQuery();
                        }
                    }
                }

                // Inscription dans la table Transactions
                string sqlTrans = "INSERT INTO Transactions (Type, Montant, Date, Libelle) VALUES ('VENTE', @montant, @date, @libelle)";
                using (var cmdTrans = new SqliteCommand(sqlTrans, conn, transaction))
                {
                    cmdTrans.Parameters.AddWithValue("@montant", (double)montantTotal);
                    // Uses the current time, whereas the sale itself uses the picker's date.
                    cmdTrans.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdTrans.Parameters.AddWithValue("@libelle", "Vente Client : " + clientNom);
                    cmdTrans.ExecuteNonQuery();
                }

                transaction.Commit();
                MessageBox.Show("Vente enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Undoes every write of this sale. The return keeps the user's entries on screen
                // so the sale can be retried.
                transaction.Rollback();
                MessageBox.Show("Erreur lors de l'enregistrement de la vente : " + ex.Message, "Erreur SQLite", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Actions de nettoyage propres en fin de process réussi
            txtRechercheVente?.Clear();
            // Clearing the search first shows every line again. The reload then builds new line
            // objects, so typed quantities are reset and the stock values include this sale.
            ChargerProduits();
            
            // Clears both the selection and the typed text of each combo box, so the next sale
            // starts empty.
            cbClients.SelectedIndex = -1;
            cbClients.Text = "";
            cbLivreurs.SelectedIndex = -1;
            cbLivreurs.Text = "";
            // Recomputes the displayed total from the freshly loaded lines.
            CalculerTotalGeneral();
        }
    }
}
