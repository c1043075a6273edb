/*
 * Read-only detail windows that load rows from the current depot's base through
 * DatabaseHelper.GetConnection. DetailAchatWindow takes an AchatHistoriqueModel built elsewhere,
 * shows its supplier, date and total in the header and fills a grid with that purchase's lines;
 * DetailsClotureWindow fills a grid with the sales archived for one cash closure. Each window
 * loads its ObservableCollection once in the constructor and then binds it to the grid.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public class AchatHistoriqueModel
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Fournisseur { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }
        public string DetailsProduits { get; set; } = string.Empty;

        /// <summary>
        /// N0 uses the current culture's group separator and no decimals, so 15000 shows as "15,000
        /// FCFA" under en-US; zero and negative totals both show as "0 FCFA".
        /// </summary>
        public string MontantTotalStr => MontantTotal > 0 ? MontantTotal.ToString("N0") + " FCFA" : "0 FCFA";
    }

    public class LigneDetailAchatModel
    {
        public string NomProduit { get; set; } = string.Empty;
        public decimal Quantite { get; set; }
        public decimal TarifUnitaire { get; set; }
        public decimal MontantTotal { get; set; }

        /// <summary>
        /// Same rule as the amounts: no decimals, and anything not positive shows as 0, so a
        /// fractional quantity is rounded for display.
        /// </summary>
        public string QuantiteStr => Quantite > 0 ? Quantite.ToString("N0") : "0";
        public string TarifUnitaireStr => TarifUnitaire > 0 ? TarifUnitaire.ToString("N0") + " FCFA" : "0 FCFA";
        public string MontantTotalStr => MontantTotal > 0 ? MontantTotal.ToString("N0") + " FCFA" : "0 FCFA";
    }

    public partial class DetailAchatWindow : Window
    {
        /// <summary>
        /// The purchase Id, matched against LignesCommande.CommandeId when the lines are loaded.
        /// </summary>
        private int _commandeId;
        public ObservableCollection<LigneDetailAchatModel> ListeLignesDetail { get; set; } = new ObservableCollection<LigneDetailAchatModel>();

        /// <summary>
        /// The header is filled from the model passed in, not reread from the base; the lines are
        /// loaded before the collection is bound to the grid.
        /// </summary>
        public DetailAchatWindow(AchatHistoriqueModel achat)
        {
            InitializeComponent();
            _commandeId = achat.Id;
            
            txtFournisseur.Text = "Fournisseur : " + achat.Fournisseur;
            txtDate.Text = "Date : " + achat.Date;
            txtMontantGlobal.Text = "Montant Global : " + achat.MontantTotalStr;
            
            ChargerLignesDetail();
            dgDetails.ItemsSource = ListeLignesDetail;
        }

        /// <summary>
        /// The inner join drops lines whose product no longer exists, such as after
        /// ViderCatalogueDepotActuel; a NULL name becomes Produit and NULL amounts become 0, and no
        /// matching rows leaves the grid empty.
        /// </summary>
        private void ChargerLignesDetail()
        {
            ListeLignesDetail.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                var cmdDet = new SqliteCommand(@"
                    SELECT p.Nom, lc.Quantite, lc.PrixUnitaire, lc.Montant 
                    FROM LignesCommande lc 
                    JOIN Produits p ON lc.ProduitId = p.Id 
                    WHERE lc.CommandeId = @cid", conn);
                cmdDet.Parameters.AddWithValue("@cid", _commandeId);
                
                using (var reader = cmdDet.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeLignesDetail.Add(new LigneDetailAchatModel
                        {
                            NomProduit = reader.IsDBNull(0) ? "Produit" : reader.GetString(0),
                            Quantite = reader.IsDBNull(1) ? 0 : reader.GetDecimal(1),
                            TarifUnitaire = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2),
                            MontantTotal = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3)
                        });
                    }
                }
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// One row of DetailsCloturesVentes, filled by DetailsClotureWindow.
    /// </summary>
    public class VenteArchiveModel
    {
        public string Client { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }
        public string ModePaiement { get; set; } = string.Empty;
        public decimal PayeEffectif { get; set; }
        public decimal ResteDu { get; set; }
        public decimal WaveEffectif { get; set; }
    }

    public partial class DetailsClotureWindow : Window
    {
        public ObservableCollection<VenteArchiveModel> ListeVentesArchives { get; set; } = new ObservableCollection<VenteArchiveModel>();

        /// <summary>
        /// dateCloture is used only in the title and heading text; clotureId alone selects the
        /// rows.
        /// </summary>
        public DetailsClotureWindow(int clotureId, string dateCloture)
        {
            InitializeComponent();
            this.Title = "Détails du Bilan de Caisse - " + dateCloture;
            txtTitreBilan.Text = "Historique figé des ventes pour la clôture du " + dateCloture;
            ChargerVentesArchives(clotureId);
            dgDetailsCloture.ItemsSource = ListeVentesArchives;
        }

        /// <summary>
        /// ModePaiement is the only column checked for NULL, shown as NON DÉFINI; the other columns
        /// are read directly, and a NULL in them makes GetString or GetDecimal throw while the
        /// window is being built.
        /// </summary>
        private void ChargerVentesArchives(int clotureId)
        {
            ListeVentesArchives.Clear();
            using (var conn = DatabaseHelper.GetConnection())
            {
                conn.Open();
                var cmd = new SqliteCommand(@"
                    SELECT Client, MontantTotal, ModePaiement, PayeEffectif, ResteDu, WaveEffectif 
                    FROM DetailsCloturesVentes 
                    WHERE ClotureId = @cid", conn);
                cmd.Parameters.AddWithValue("@cid", clotureId);
                
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ListeVentesArchives.Add(new VenteArchiveModel
                        {
                            Client = reader.GetString(0),
                            MontantTotal = reader.GetDecimal(1),
                            ModePaiement = reader.IsDBNull(2) ? "NON DÉFINI" : reader.GetString(2),
                            PayeEffectif = reader.GetDecimal(3),
                            ResteDu = reader.GetDecimal(4),
                            WaveEffectif = reader.GetDecimal(5)
                        });
                    }
                }
            }
        }
    }
}
