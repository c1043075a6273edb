/*
 * Lets the user pick a supplier and enter a purchase price for each product, stored in the
 * TarifsFournisseurs SQLite table. The constructor makes sure the table and its columns exist,
 * loads the suppliers and one row per product, then wraps the rows in a filtered view bound to the
 * grid. Choosing a supplier reloads that supplier's saved prices into the same ListeTarifs rows.
 * Saving first requires a positive price on every row and writes nothing if any row fails, then
 * updates or inserts one database row per product.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public class FournisseurItemModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
    }

    /// <summary>
    /// One grid row per product. The price is kept as editable text, and only TarifFournisseur
    /// raises change notifications, so the grid refreshes when a supplier switch rewrites the
    /// prices.
    /// </summary>
    public class ProduitTarifItemModel : INotifyPropertyChanged
    {
        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;

        private string _tarifFournisseur = string.Empty;
        public string TarifFournisseur
        {
            get => _tarifFournisseur;
            set
            {
                // Raises PropertyChanged only when the text actually differs, so assigning the
                // same value again does not notify the grid.
                if (_tarifFournisseur != value)
                {
                    _tarifFournisseur = value;
                    OnPropertyChanged(nameof(TarifFournisseur));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public partial class TarifsFournisseursWindow : UserControl
    {
        /// <summary>
        /// Filled once in the constructor; the product rows in ListeTarifs are reused for every
        /// supplier, and only their price text changes.
        /// </summary>
        public ObservableCollection<FournisseurItemModel> ListeFournisseurs { get; set; } = new ObservableCollection<FournisseurItemModel>();
        public ObservableCollection<ProduitTarifItemModel> ListeTarifs { get; set; } = new ObservableCollection<ProduitTarifItemModel>();

        /// <summary>
        /// Filtered view over ListeTarifs; it stays null until the constructor creates it after the
        /// first load.
        /// </summary>
        private ICollectionView? _vueTarifs;

        public TarifsFournisseursWindow()
        {
            InitializeComponent();
            
            // Vérification/Création de la table des tarifs si nécessaire
            VerifierTableTarifs();

            // ChargerProduits runs before _vueTarifs exists, so its Refresh call does nothing
            // here.
            ChargerFournisseurs();
            ChargerProduits();

            cbFournisseurs.ItemsSource = ListeFournisseurs;

            // Initialisation de la vue pour le filtrage en temps réel dynamique
            _vueTarifs = System.Windows.Data.CollectionViewSource.GetDefaultView(ListeTarifs);
            // The filter must be set before the grid is bound, so the first display is already
            // filtered.
            _vueTarifs.Filter = FiltrerTarifs;
            dgTarifs.ItemsSource = _vueTarifs;

            // Sélectionner le premier fournisseur par défaut s'il y en a
            if (ListeFournisseurs.Count > 0)
            {
                // Selecting an item changes the selection, and the selection change is what loads
                // that supplier's prices into the rows.
                cbFournisseurs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Keeps a row when the trimmed search text is empty, or when it appears, ignoring case, in
        /// the product name or the price text. For example, "riz" keeps "Riz parfumé", and "150"
        /// keeps a row priced "1500".
        /// </summary>
        private bool FiltrerTarifs(object item)
        {
            if (!(item is ProduitTarifItemModel tarif)) return false;

            var texte = txtRechercheTarif?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(texte)) return true;

            return (tarif.NomProduit?.Contains(texte, StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (tarif.TarifFournisseur?.Contains(texte, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// The view does not re-run its filter on its own when the text changes, so it is refreshed
        /// on every keystroke.
        /// </summary>
        private void TxtRechercheTarif_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vueTarifs?.Refresh();
        }

        private void VerifierTableTarifs()
        {
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            string sql = @"
                    CREATE TABLE IF NOT EXISTS TarifsFournisseurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurId INTEGER,
                        ProduitId INTEGER,
                        Tarif REAL
                    );";
            // Creates the table with all columns on a fresh database.
            var cmd = new SqliteCommand(sql, conn);
            cmd.ExecuteNonQuery();

            // Ajout automatique des colonnes si la table existait déjà avec une structure incomplète
            try { new SqliteCommand("ALTER TABLE TarifsFournisseurs ADD COLUMN FournisseurId INTEGER;", conn).ExecuteNonQuery(); } catch { /* Colonne déjà existante */ }
            try { new SqliteCommand("ALTER TABLE TarifsFournisseurs ADD COLUMN ProduitId INTEGER;", conn).ExecuteNonQuery(); } catch { /* Colonne déjà existante */ }
            try { new SqliteCommand("ALTER TABLE TarifsFournisseurs ADD COLUMN Tarif REAL;", conn).ExecuteNonQuery(); } catch { /* Colonne déjà existante */ }
        }

        private void ChargerFournisseurs()
        {
            ListeFournisseurs.Clear();
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            // COALESCE turns a null name into '', so GetString never reads a null.
            var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Fournisseurs", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ListeFournisseurs.Add(new FournisseurItemModel
                {
                    Id = reader.GetInt32(0),
                    Nom = reader.GetString(1)
                });
            }
        }

        private void ChargerProduits()
        {
            ListeTarifs.Clear();
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            var cmd = new SqliteCommand("SELECT Id, COALESCE(Nom, '') FROM Produits", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ListeTarifs.Add(new ProduitTarifItemModel
                {
                    ProduitId = reader.GetInt32(0),
                    NomProduit = reader.GetString(1),
                    TarifFournisseur = string.Empty
                });
            }
            // Reapplies the filter if the rows are reloaded after the view exists.
            _vueTarifs?.Refresh();
        }

        private void CbFournisseurs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing unless the combo's SelectedValue is an int, so a cleared selection
            // leaves the current prices as they are.
            if (cbFournisseurs.SelectedValue is int fournisseurId)
            {
                // Charger les tarifs spécifiques de CE fournisseur
                using var conn = DatabaseHelper.GetConnection();
                conn.Open();

                string sql = @"SELECT ProduitId, Tarif FROM TarifsFournisseurs WHERE FournisseurId = @fid";
                using var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@fid", fournisseurId);

                using var reader = cmd.ExecuteReader();
                var tarifsDict = new Dictionary<int, decimal>();

                while (reader.Read())
                {
                    // Rows whose product or price is null are skipped. When a product has several
                    // rows for this supplier, the last one read wins.
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    {
                        tarifsDict[reader.GetInt32(0)] = Convert.ToDecimal(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                // Mettre à jour le modèle de la liste
                foreach (var p in ListeTarifs)
                {
                    // A price of zero or less is shown as empty, the same as a missing price, so
                    // saving will ask for it again. For example, 2000 shows "2000" and 12.50 shows
                    // "12.5".
                    if (tarifsDict.ContainsKey(p.ProduitId) && tarifsDict[p.ProduitId] > 0)
                    {
                        decimal montant = tarifsDict[p.ProduitId];
                        p.TarifFournisseur = montant.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        p.TarifFournisseur = string.Empty;
                    }
                }
                _vueTarifs?.Refresh();
            }
        }

        private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same int SelectedValue test as the selection handler.
            if (!(cbFournisseurs.SelectedValue is int fournisseurId))
            {
                MessageBox.Show("Veuillez sélectionner un fournisseur.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ListeTarifs.Count == 0)
            {
                MessageBox.Show("Aucun produit n'est enregistré. Veuillez d'abord ajouter vos produits.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 🚀 SÉCURITÉ ET SAISIE OBLIGATOIRE : Vérifier que CHAQUE produit possède un tarif valide et supérieur à 0
            var produitsVides = new List<string>();
            var valeursValides = new Dictionary<int, decimal>();

            foreach (var t in ListeTarifs)
            {
                // A comma is turned into a dot so that "12,5" parses as 12.5 under the invariant
                // culture. Empty text, text that does not parse, and values of zero or less all
                // count as missing.
                var texte = (t.TarifFournisseur ?? string.Empty).Trim().Replace(',', '.');
                if (string.IsNullOrWhiteSpace(texte) ||
                    !decimal.TryParse(texte, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal valeur) ||
                    valeur <= 0)
                {
                    produitsVides.Add(t.NomProduit);
                }
                else
                {
                    valeursValides[t.ProduitId] = valeur;
                }
            }

            // One missing price blocks the whole save. The message lists every product name, one
            // per bullet line.
            if (produitsVides.Count > 0)
            {
                var listeVides = string.Join("\n• ", produitsVides);
                MessageBox.Show(
                    $"⚠️ Saisie obligatoire :\n\nVous devez obligatoirement renseigner un tarif fournisseur valide (> 0 FCFA) pour TOUS les produits de la liste.\n\nProduits non renseignés ({produitsVides.Count}) :\n• {listeVides}",
                    "Tarifs incomplets",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            using var conn = DatabaseHelper.GetConnection();
            conn.Open();

            foreach (var t in ListeTarifs)
            {
                // Every row passed the check above, so each ProduitId has an entry here.
                decimal montantValide = valeursValides[t.ProduitId];

                // Vérifier si l'enregistrement existe déjà pour ce couple Fournisseur/Produit
                string checkSql = "SELECT COUNT(*) FROM TarifsFournisseurs WHERE FournisseurId = @fid AND ProduitId = @pid";
                // Checks for an existing row for this supplier and product, then chooses UPDATE or
                // INSERT, so repeated saves do not add new rows for the same pair.
                int exists = 0;
                using (var checkCmd = new SqliteCommand(checkSql, conn))
                {
                    checkCmd.Parameters.AddWithValue("@fid", fournisseurId);
                    checkCmd.Parameters.AddWithValue("@pid", t.ProduitId);
                    exists = Convert.ToInt32(checkCmd.ExecuteScalar());
                }

                string saveSql = exists > 0
                    ? "UPDATE TarifsFournisseurs SET Tarif = @tarif WHERE FournisseurId = @fid AND ProduitId = @pid"
                    : "INSERT INTO TarifsFournisseurs (FournisseurId, ProduitId, Tarif) VALUES (@fid, @pid, @tarif)";

                using var saveCmd = new SqliteCommand(saveSql, conn);
                saveCmd.Parameters.AddWithValue("@fid", fournisseurId);
                saveCmd.Parameters.AddWithValue("@pid", t.ProduitId);
                // Sent as double to match the REAL column type.
                saveCmd.Parameters.AddWithValue("@tarif", (double)montantValide);
                saveCmd.ExecuteNonQuery();
            }

            MessageBox.Show("Tous les tarifs de ce fournisseur ont été enregistrés avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
