/*
 * Holds the data behind the sales entry screen: a client or delivery person as an Id and a name,
 * and an editable product line. The product line recomputes its amount whenever the price or the
 * typed quantity changes, and it raises a change notification for each displayed value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    // Classe locale pour stocker les Clients/Pousseurs dans la liste déroulante
    public class ClientVenteModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
    }

    public class LivreurVenteModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
    }

    // Classe locale pour stocker les lignes des produits remplis en cours dans le tableau
    public class LigneVenteModel : System.ComponentModel.INotifyPropertyChanged
    {
        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;
        public decimal Stock { get; set; }
        /// <summary>
        /// A stock of exactly 0, or a negative one, counts as out of stock.
        /// </summary>
        public bool EstEnRupture => Stock <= 0;

        private decimal _prixVente;

        public decimal PrixVente
        {
            get { return _prixVente; }
            // Setting the price notifies PrixVente and its text, then RecalculerMontant notifies
            // Montant and MontantStr in turn.
            set { _prixVente = value; OnPropertyChanged(nameof(PrixVente)); OnPropertyChanged(nameof(PrixVenteStr)); RecalculerMontant(); }
        }
        /// <summary>
        /// N0 gives a whole number with the current culture's group separators; a zero or negative
        /// price shows blank.
        /// </summary>
        public string PrixVenteStr => PrixVente > 0 ? PrixVente.ToString("N0") : string.Empty;

        private string _quantiteStr = string.Empty;
        public string QuantiteStr
        {
            get { return _quantiteStr; }
            // The text is kept exactly as typed; only QuantiteDecimale interprets it.
            set { _quantiteStr = value; OnPropertyChanged(nameof(QuantiteStr)); RecalculerMontant(); }
        }

        public decimal QuantiteDecimale
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_quantiteStr))
                    return 0;
                // For example "2,5" becomes "2.5" and reads as 2.5, while "abc" reads as 0.
                string nettoyee = _quantiteStr.Trim().Replace(',', '.');
                // Une quantité négative compte comme 0, comme la ligne qui ne sera pas enregistrée
                return decimal.TryParse(nettoyee, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val) && val > 0
                    ? val
                    : 0;
            }
        }

        private decimal _montant;
        private string _montantStr = string.Empty;

        private void RecalculerMontant()
        {
            Montant = QuantiteDecimale * PrixVente;
        }

        public decimal Montant
        {
            get { return _montant; }
            set
            {
                _montant = value;
                OnPropertyChanged(nameof(Montant));
                // MontantStr is set only here: quantity 3 at 500 gives 1500 as N0 text, and an
                // amount of 0 shows blank.
                MontantStr = value > 0 ? value.ToString("N0") : string.Empty;
            }
        }
        public string MontantStr
        {
            get { return _montantStr; }
            set { _montantStr = value; OnPropertyChanged(nameof(MontantStr)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
