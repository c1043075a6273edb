/*
 * Models one editable order line for a WPF grid, with a stock display and a line amount. Setting
 * PrixUnitaire or QuantiteStr recomputes Montant as the parsed quantity times the unit price, and
 * the Montant setter then updates MontantStr. The stock setters raise change notices for the
 * computed StockActuelStr and CouleurStock so that bound cells redraw.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace RenvoNor
{
    public class LigneCommandeModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // Propriétés backing
        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;

        private decimal _stockActuel;
        private decimal _stockAlerte;
        private decimal _prixUnitaire;
        private decimal _montant;

        public decimal StockActuel
        {
            get => _stockActuel;
            set
            {
                _stockActuel = value;
                // The computed properties have no setters of their own, so their change notices
                // are raised here.
                OnPropertyChanged(nameof(StockActuel));
                OnPropertyChanged(nameof(StockActuelStr));
                OnPropertyChanged(nameof(CouleurStock));
            }
        }

        public decimal StockAlerte
        {
            get => _stockAlerte;
            set
            {
                _stockAlerte = value;
                OnPropertyChanged(nameof(StockAlerte));
                OnPropertyChanged(nameof(CouleurStock));
            }
        }

        // Affichage formaté du stock actuel
        public string StockActuelStr => StockActuel % 1 == 0 ? StockActuel.ToString("N0") : StockActuel.ToString("0.##");

        // Couleur dynamique selon le niveau de stock
        public Brush CouleurStock
        {
            get
            {
                // Red when stock is zero or below, or at or under the alert level; for example
                // stock 5 with alert 5 is red, and stock 6 is green. A new brush is created on
                // each read.
                if (StockActuel <= 0 || StockActuel <= StockAlerte)
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")); // Rouge
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")); // Vert
            }
        }

        public decimal PrixUnitaire
        {
            get => _prixUnitaire;
            set
            {
                _prixUnitaire = value;
                OnPropertyChanged(nameof(PrixUnitaire));
                OnPropertyChanged(nameof(PrixUnitaireStr));
                RecalculerMontant();
            }
        }

        /// <summary>
        /// A zero or negative price shows as blank instead of '0'. N0 rounds to whole units with
        /// group separators, so 1234.6 gives '1,235' under an English culture.
        /// </summary>
        public string PrixUnitaireStr => PrixUnitaire > 0 ? PrixUnitaire.ToString("N0") : string.Empty;

        private string _quantiteStr = string.Empty;
        public string QuantiteStr
        {
            get => _quantiteStr;
            set
            {
                // The raw text is kept exactly as typed; it is parsed only in QuantiteDecimale.
                _quantiteStr = value;
                OnPropertyChanged(nameof(QuantiteStr));
                RecalculerMontant();
            }
        }

        /// <summary>Parse la quantité saisie en décimal (support ',' comme '.').</summary>
        public decimal QuantiteDecimale
        {
            get
            {
                // Blank, unparsable or negative input counts as 0, so Montant becomes 0 and
                // MontantStr empty instead of raising an error, and the order total leaves out the
                // line that the save leaves out.
                if (string.IsNullOrWhiteSpace(_quantiteStr)) return 0m;
                // The comma becomes a dot before invariant parsing, so '2,5' and '2.5' both give
                // 2.5. NumberStyles.Any also allows a thousands separator, so '1,000' becomes
                // '1.000' and parses as 1.
                var normalized = _quantiteStr.Trim().Replace(',', '.');
                return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;
            }
        }

        private void RecalculerMontant()
        {
            // Example: quantity '2,5' at a unit price of 1000 gives a Montant of 2500.
            Montant = QuantiteDecimale * PrixUnitaire;
        }

        public decimal Montant
        {
            get => _montant;
            set
            {
                _montant = value;
                OnPropertyChanged(nameof(Montant));
                // Keeps MontantStr in step with Montant; a zero amount, such as one from an empty
                // quantity, shows as blank.
                MontantStr = value > 0 ? value.ToString("N0") : string.Empty;
            }
        }

        private string _montantStr = string.Empty;
        public string MontantStr
        {
            get => _montantStr;
            set
            {
                _montantStr = value;
                OnPropertyChanged(nameof(MontantStr));
            }
        }
    }
}
