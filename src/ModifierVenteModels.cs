/*
 * Holds an editable sale line and a product choice for data binding. LigneModifiableModel keeps
 * Montant equal to quantity times PrixVente: setting Quantite or QuantiteStr recomputes Montant.
 * Each setter raises change notifications for the dependent display strings so bound views update.
 */
using Microsoft.Data.Sqlite;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RenvoNor
{
    public class LigneModifiableModel : INotifyPropertyChanged
    {
        private decimal _quantite;
        private decimal _montant;

        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;
        
        public decimal Quantite 
        { 
            get => _quantite; 
            set 
            { 
                _quantite = value; 
                OnPropertyChanged(nameof(Quantite));
                OnPropertyChanged(nameof(QuantiteStr));
                // PrixVente raises no notification and does not recompute Montant, so it must be
                // set before Quantite. For example, PrixVente 1500 and then Quantite 2 gives
                // Montant 3000.
                Montant = value * PrixVente;
            } 
        }

        public string QuantiteStr
        {
            get => Quantite.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // A comma is read as a decimal point, so "2,5" becomes 2.5, and null is read as 0.
                // Unparsable text leaves the quantity unchanged. This setter raises Quantite but
                // not QuantiteStr.
                if (decimal.TryParse(value?.Replace(',', '.') ?? "0", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var q))
                {
                    _quantite = q;
                    OnPropertyChanged(nameof(Quantite));
                    Montant = q * PrixVente;
                }
            }
        }
        
        public decimal PrixVente { get; set; }
        public string PrixVenteStr => PrixVente.ToString("0") + " FCFA";

        public decimal Montant 
        { 
            get => _montant; 
            set 
            { 
                _montant = value; 
                OnPropertyChanged(nameof(Montant));
                OnPropertyChanged(nameof(MontantStr));
            } 
        }
        
        /// <summary>
        /// Shown with no decimals and no group separators; for example, 3000 shows as "3000 FCFA".
        /// </summary>
        public string MontantStr => Montant.ToString("0") + " FCFA";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class ProduitChoixModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public decimal PrixVente { get; set; }
    }
}
