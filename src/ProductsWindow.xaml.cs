/*
 * A WPF user control that manages the Produits table in SQLite. On construction it makes sure the
 * table and its later columns exist, loads every row into an observable collection, and binds a
 * filtered view of that collection to the grid. One form handles both adding and editing. A
 * nullable id field decides whether saving inserts or updates. Both paths reject a duplicate name,
 * write the row, clear the form and reload the list. Deleting removes the product's supplier
 * prices before the product itself.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class ProductsWindow : UserControl
    {
        /// <summary>
        /// In-memory copy of the table. ChargerProduits clears and refills it on every reload, and
        /// the grid sees it only through _vueProduits, so the search filter applies.
        /// </summary>
        public ObservableCollection<ProduitModel> ListeProduits { get; set; } = new ObservableCollection<ProduitModel>();

        /// <summary>
        /// Null until the end of the constructor. ChargerProduits runs before it is assigned, which
        /// is why every use goes through the null-conditional operator.
        /// </summary>
        private ICollectionView? _vueProduits;
        /// <summary>
        /// Null means the form is in add mode. An id means the next save updates that row. It is
        /// set by BtnModifier_Click and cleared after a successful save, or when that same product
        /// is deleted.
        /// </summary>
        private int? produitIdEnCoursModification = null;

        public ProductsWindow()
        {
            InitializeComponent();

            // The order matters: the table and its extra columns must exist before the SELECT in
            // ChargerProduits names them. Loading happens before the view exists, so the Refresh
            // at the end of that load is skipped here.
            VerifierEtMettreAJourTableProduits();
            ChargerProduits();

            _vueProduits = CollectionViewSource.GetDefaultView(ListeProduits);
            // The predicate reads the search box on every evaluation, so changing the text only
            // needs a Refresh to take effect.
            _vueProduits.Filter = FiltrerProduits;
            dgProduits.ItemsSource = _vueProduits;
        }

        private bool FiltrerProduits(object item)
        {
            if (!(item is ProduitModel produit)) return false;
            // An empty or whitespace-only search shows every product.
            string recherche = txtRechercheProduit?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(recherche)) return true;

            // The match is a case-insensitive substring test on either field. For example, "coca"
            // matches a name "Coca 33cl" or a crate type "CocaB24". Both fields are never null
            // here, because ChargerProduits fills them with empty strings when absent.
            return produit.Nom.Contains(recherche, StringComparison.OrdinalIgnoreCase) ||
                   produit.TypeCasier.Contains(recherche, StringComparison.OrdinalIgnoreCase);
        }

        private void TxtRechercheProduit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs FiltrerProduits over the whole collection against the current search text.
            _vueProduits?.Refresh();
        }

        private void VerifierEtMettreAJourTableProduits()
        {
            using (SqliteConnection connection = DatabaseHelper.GetConnection())
            {
                connection.Open();
                // Creates the table with all columns when the database has none yet.
                using (var cmd = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Produits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        Stock REAL NOT NULL,
                        StockAlerte REAL DEFAULT 5,
                        PrixVente REAL NOT NULL,
                        TypeCasier TEXT DEFAULT '',
                        QuantiteParCasier INTEGER DEFAULT 1
                    );
                ", connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // These statements add the columns to an existing Produits table that lacks them.
                // When a column already exists, SQLite rejects the ALTER and the empty catch
                // swallows the error, so each line is harmless to run on every start.
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN TypeCasier TEXT DEFAULT '';", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN StockAlerte REAL DEFAULT 5;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN QuantiteParCasier INTEGER DEFAULT 1;", connection).ExecuteNonQuery(); } catch { }
            }
        }

        private void ChargerProduits()
        {
            ListeProduits.Clear();
            using (SqliteConnection connection = DatabaseHelper.GetConnection())
            {
                connection.Open();
                // COALESCE turns NULLs in the two optional columns into "" and 1, the same values
                // as their column defaults.
                string query = "SELECT Id, Nom, Stock, StockAlerte, PrixVente, COALESCE(TypeCasier, ''), COALESCE(QuantiteParCasier, 1) FROM Produits";
                using (var cmd = new SqliteCommand(query, connection))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // REAL columns are read as doubles and converted to decimal with the
                            // invariant culture. A NULL alert level becomes 5, matching the column
                            // default. A stored crate type "AUCUN / STANDARD" is shown as an empty
                            // string.
                            ListeProduits.Add(new ProduitModel
                            {
                                Id = reader.GetInt32(0),
                                Nom = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                Stock = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                                StockAlerte = reader.IsDBNull(3) ? 5m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                                PrixVente = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
                                TypeCasier = reader.IsDBNull(5) ? "" : (reader.GetString(5) == "AUCUN / STANDARD" ? "" : reader.GetString(5)),
                                QuantiteParCasier = reader.IsDBNull(6) ? 1 : reader.GetInt32(6)
                            });
                        }
                    }
                }
            }
            // Re-applies the search filter to the freshly loaded rows.
            _vueProduits?.Refresh();
        }

        private void BtnAjouterProduit_Click(object sender, RoutedEventArgs e)
        {
            string nom = txtNomProduit.Text.Trim();
            // Commas become dots so the invariant-culture parse accepts either separator: "2,5"
            // and "2.5" both give 2.5.
            string stockTexte = txtStockInitial.Text.Trim().Replace(',', '.');
            string alerteTexte = txtStockAlerte.Text.Trim().Replace(',', '.');
            string prixTexte = txtPrixVente.Text.Trim().Replace(',', '.');
            string typeCasier = txtTypeCasier.Text.Trim();
            string qteParCasierTexte = txtQuantiteParCasier.Text.Trim();

            // The crate type is the only optional field. It may be saved empty.
            if (string.IsNullOrWhiteSpace(nom) || string.IsNullOrWhiteSpace(stockTexte) || string.IsNullOrWhiteSpace(alerteTexte) || string.IsNullOrWhiteSpace(prixTexte) || string.IsNullOrWhiteSpace(qteParCasierTexte))
            {
                MessageBox.Show("⚠️ Veuillez remplir tous les champs (Nom, Stocks, Prix et Quantité).", "Champs manquants", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The quantity per crate uses a plain integer parse, so "2.5" or "2,5" is rejected as
            // an invalid format.
            if (!decimal.TryParse(stockTexte, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal stockInitial) ||
                !decimal.TryParse(alerteTexte, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal stockAlerte) ||
                !decimal.TryParse(prixTexte, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal prixVente) ||
                !int.TryParse(qteParCasierTexte, out int quantiteParCasier))
            {
                MessageBox.Show("Veuillez saisir des valeurs numériques valides.", "Format invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A stock or alert level of zero is accepted. The price and quantity per crate must be
            // strictly positive.
            if (stockInitial < 0 || stockAlerte < 0 || prixVente <= 0 || quantiteParCasier <= 0)
            {
                MessageBox.Show("Les stocks ne peuvent pas être négatifs. Le prix et la quantité par emballage doivent être > 0.", "Valeur invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using (SqliteConnection connection = DatabaseHelper.GetConnection())
            {
                connection.Open();

                // The stored name is trimmed and lowercased and compared with the lowercased
                // input, which was already trimmed above. In edit mode the product's own row is
                // excluded, so saving it under its current name is not reported as a duplicate.
                string verifDoublon = produitIdEnCoursModification == null ? 
                    "SELECT COUNT(*) FROM Produits WHERE LOWER(TRIM(Nom)) = LOWER(@nom)" : 
                    "SELECT COUNT(*) FROM Produits WHERE LOWER(TRIM(Nom)) = LOWER(@nom) AND Id != @id";

                using (var checkCmd = new SqliteCommand(verifDoublon, connection))
                {
                    checkCmd.Parameters.AddWithValue("@nom", nom);
                    if (produitIdEnCoursModification != null) checkCmd.Parameters.AddWithValue("@id", produitIdEnCoursModification.Value);
                    
                    // COUNT(*) comes back as a 64-bit integer, which is why the result is unboxed
                    // as long.
                    if ((long)(checkCmd.ExecuteScalar() ?? 0L) > 0)
                    {
                        MessageBox.Show($"Le produit '{nom}' existe déjà !", "Doublon détecté", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Captured before the edit id is reset below, so the success message still knows
                // whether this was an insert or an update.
                bool estAjout = produitIdEnCoursModification == null;
                string query = estAjout 
                    ? "INSERT INTO Produits (Nom, Stock, StockAlerte, PrixVente, TypeCasier, QuantiteParCasier) VALUES (@nom, @stock, @alerte, @prix, @casier, @qteCasier)"
                    : "UPDATE Produits SET Nom = @nom, Stock = @stock, StockAlerte = @alerte, PrixVente = @prix, TypeCasier = @casier, QuantiteParCasier = @qteCasier WHERE Id = @id";

                using (var cmd = new SqliteCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@nom", nom);
                    // Decimals are stored as doubles to match the REAL columns.
                    cmd.Parameters.AddWithValue("@stock", (double)stockInitial);
                    cmd.Parameters.AddWithValue("@alerte", (double)stockAlerte);
                    cmd.Parameters.AddWithValue("@prix", (double)prixVente);
                    cmd.Parameters.AddWithValue("@casier", typeCasier);
                    cmd.Parameters.AddWithValue("@qteCasier", quantiteParCasier);
                    // Only the UPDATE statement references @id.
                    if (!estAjout) cmd.Parameters.AddWithValue("@id", produitIdEnCoursModification!.Value);

                    cmd.ExecuteNonQuery();
                }

                // After a successful write, the form is emptied and returned to add mode, then the
                // grid is reloaded from the database. If any check fails, the method returns
                // earlier and the entered values stay in the form.
                txtNomProduit.Clear(); txtStockInitial.Clear(); txtStockAlerte.Clear(); txtPrixVente.Clear(); txtTypeCasier.Clear(); txtQuantiteParCasier.Clear();
                produitIdEnCoursModification = null;
                btnAjouter.Content = "+ Enregistrer le Produit";
                ChargerProduits();

                if (estAjout) MessageBox.Show($"Produit '{nom}' ajouté avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                else MessageBox.Show("Produit mis à jour avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnModifier_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens if no grid row is selected.
            if (dgProduits.SelectedItem is ProduitModel p)
            {
                txtNomProduit.Text = p.Nom;
                // Values are shown with all their decimals, so saving the form unchanged writes
                // back the stored stock, alert level and price.
                txtStockInitial.Text = p.Stock.ToString(CultureInfo.InvariantCulture);
                txtStockAlerte.Text = p.StockAlerte.ToString(CultureInfo.InvariantCulture);
                txtPrixVente.Text = p.PrixVente.ToString(CultureInfo.InvariantCulture);
                txtTypeCasier.Text = p.TypeCasier;
                txtQuantiteParCasier.Text = p.QuantiteParCasier.ToString();
                // Only switches the form to edit mode. Nothing is written until the save button is
                // clicked.
                produitIdEnCoursModification = p.Id;
                btnAjouter.Content = "Mettre à jour le Produit";
            }
        }

        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            if (dgProduits.SelectedItem is ProduitModel p)
            {
                // The row is deleted only after an explicit Yes.
                if (MessageBox.Show($"Voulez-vous vraiment supprimer '{p.Nom}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    using (SqliteConnection connection = DatabaseHelper.GetConnection())
                    {
                        connection.Open();
                        // Supplier prices for the product are removed first. Any error here is
                        // ignored, so the product deletion still runs if that table is absent.
                        try
                        {
                            using (var cmdTarifs = new SqliteCommand("DELETE FROM TarifsFournisseurs WHERE ProduitId = @id", connection))
                            {
                                cmdTarifs.Parameters.AddWithValue("@id", p.Id);
                                cmdTarifs.ExecuteNonQuery();
                            }
                        }
                        catch { }

                        using (var cmd = new SqliteCommand("DELETE FROM Produits WHERE Id = @id", connection))
                        {
                            cmd.Parameters.AddWithValue("@id", p.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Deleting the product being edited also ends its edit, so no update is sent
                    // for a deleted row.
                    if (produitIdEnCoursModification == p.Id)
                    {
                        txtNomProduit.Clear(); txtStockInitial.Clear(); txtStockAlerte.Clear(); txtPrixVente.Clear(); txtTypeCasier.Clear(); txtQuantiteParCasier.Clear();
                        produitIdEnCoursModification = null;
                        btnAjouter.Content = "+ Enregistrer le Produit";
                    }
                    // Reloads from the database so the grid no longer shows the deleted row.
                    ChargerProduits();
                    MessageBox.Show("Produit supprimé !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }

    /// <summary>
    /// Plain data row tied to a sale by VenteId. For each of nine crate kinds it carries a text
    /// property and a decimal property. No logic lives here.
    /// </summary>
    public class CasierClientLigne
    {
        public int VenteId { get; set; }
        public string NomClient { get; set; } = string.Empty;
        public string B12_Saisie { get; set; } = string.Empty;
        public decimal B12_Du { get; set; }
        public string B24_Saisie { get; set; } = string.Empty;
        public decimal B24_Du { get; set; }
        public string B12GM_Saisie { get; set; } = string.Empty;
        public decimal B12GM_Du { get; set; }
        public string B20_Saisie { get; set; } = string.Empty;
        public decimal B20_Du { get; set; }
        public string CocaB16_Saisie { get; set; } = string.Empty;
        public decimal CocaB16_Du { get; set; }
        public string CocaB24_Saisie { get; set; } = string.Empty;
        public decimal CocaB24_Du { get; set; }
        public string IvoireB12_Saisie { get; set; } = string.Empty;
        public decimal IvoireB12_Du { get; set; }
        public string HeinekenVert_Saisie { get; set; } = string.Empty;
        public decimal HeinekenVert_Du { get; set; }
        public string DespeOrange_Saisie { get; set; } = string.Empty;
        public decimal DespeOrange_Du { get; set; }
    }

    /// <summary>
    /// Plain record of a client's crate return. The date is held as a string, not a DateTime.
    /// </summary>
    public class HistoriqueRetourClientModel
    {
        public decimal Quantite { get; set; }
        public string DateRetour { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string TypeCasier { get; set; } = string.Empty;
    }
}
