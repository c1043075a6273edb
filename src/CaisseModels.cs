/*
 * Data models for the till screens. VenteCaisseModel is a bindable sale row: setting ModePaiement
 * recolours the row, and Recalculer splits MontantTotal into cash, Wave and amount still owed,
 * based on the mode and MontantPartiel. The setters never call Recalculer, so callers must call it
 * after changing the mode, the partial amount or the total. The other classes are plain property
 * holders for closings, purchases, transactions and invoice preview lines.
 */
using System;

namespace RenvoNor
{
    public class VenteCaisseModel : System.ComponentModel.INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }

        /// <summary>
        /// Starts as null because it has no initializer. Recalculer treats null like an empty
        /// string, and MettreAJourCouleur gives it the default colour.
        /// </summary>
        private string _modePaiement;
        public string ModePaiement
        {
            get { return _modePaiement; }
            set
            {
                // Assigning the same value raises no event and does not recolour the row.
                if (_modePaiement != value)
                {
                    _modePaiement = value;
                    OnPropertyChanged("ModePaiement");
                    MettreAJourCouleur();
                }
            }
        }

        private decimal? _montantPartiel;
        public decimal? MontantPartiel
        {
            get { return _montantPartiel; }
            set
            {
                if (_montantPartiel != value)
                {
                    _montantPartiel = value;
                    OnPropertyChanged("MontantPartiel");
                }
            }
        }

        /// <summary>
        /// Kept for any mode that MettreAJourCouleur does not recognise.
        /// </summary>
        private string _couleurPaiement = "#111827"; // Noir bleuté professionnel par défaut
        public string CouleurPaiement
        {
            get { return _couleurPaiement; }
            private set
            {
                _couleurPaiement = value;
                OnPropertyChanged("CouleurPaiement");
            }
        }

        public string DetailsProduits { get; set; } = string.Empty;

        // Propriétés calculées pour les statistiques
        private decimal _resteDu;
        /// <summary>
        /// Unlike ModePaiement, these three setters raise PropertyChanged on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        public decimal ResteDu
        {
            get { return _resteDu; }
            set { _resteDu = value; OnPropertyChanged("ResteDu"); }
        }

        private decimal _payeEffectif;
        public decimal PayeEffectif
        {
            get { return _payeEffectif; }
            set { _payeEffectif = value; OnPropertyChanged("PayeEffectif"); }
        }

        private decimal _waveEffectif;
        public decimal WaveEffectif
        {
            get { return _waveEffectif; }
            set { _waveEffectif = value; OnPropertyChanged("WaveEffectif"); }
        }

        /// <summary>
        /// The strings must match exactly, including accents and case; any other text gets the
        /// default dark colour. A partial Wave payment shows green because the rest is counted as
        /// cash paid.
        /// </summary>
        public void MettreAJourCouleur()
        {
            if (_modePaiement == "PAYÉ" || _modePaiement == "PAYÉ UNE PARTIE SUR WAVE")
            {
                CouleurPaiement = "#10B981"; // Vert Émeraude pro (Payé total ou partiel via Wave)
            }
            else if (_modePaiement == "NON PAYÉ" || _modePaiement == "PAYÉ À MOITIER" || _modePaiement == "PAYÉ À MOITIER SUR WAVE")
            {
                CouleurPaiement = "#EF4444"; // Rouge Corail pro (Crédit / Partiel impayé)
            }
            else if (_modePaiement == "PAYÉ SUR WAVE")
            {
                CouleurPaiement = "#3B82F6"; // Bleu Electrique pro (Payé Wave)
            }
            else
            {
                CouleurPaiement = "#111827";
            }
        }

        /// <summary>
        /// Examples with a total of 10000 and a partial amount of 4000: "PAYÉ À MOITIER" gives cash
        /// 4000 and owed 6000, "PAYÉ À MOITIER SUR WAVE" gives Wave 4000 and owed 6000, and "PAYÉ
        /// UNE PARTIE SUR WAVE" gives Wave 4000, cash 6000 and owed 0. An unrecognised mode leaves
        /// all three at 0.
        /// </summary>
        public void Recalculer()
        {
            decimal espece = 0;
            decimal wave = 0;
            decimal reste = 0;
            // A missing partial amount counts as zero.
            decimal partiel = _montantPartiel ?? 0;

            // With no mode, the whole total is owed.
            if (string.IsNullOrEmpty(_modePaiement))
            {
                PayeEffectif = 0;
                WaveEffectif = 0;
                ResteDu = MontantTotal;
                return;
            }

            if (_modePaiement == "PAYÉ")
            {
                espece = MontantTotal;
            }
            else if (_modePaiement == "NON PAYÉ")
            {
                // "NON PAYÉ" with a positive partial amount gives the same split as "PAYÉ À
                // MOITIER".
                if (partiel > 0)
                {
                    espece = partiel;
                    // A partial amount above the total sets the owed amount to 0 but still counts
                    // the full partial amount as cash. For example, a total of 5000 with 7000 paid
                    // gives cash 7000 and owed 0.
                    reste = MontantTotal > partiel ? MontantTotal - partiel : 0;
                }
                else
                {
                    reste = MontantTotal;
                }
            }
            else if (_modePaiement == "PAYÉ À MOITIER")
            {
                espece = partiel;
                reste = MontantTotal > partiel ? MontantTotal - partiel : 0;
            }
            else if (_modePaiement == "PAYÉ À MOITIER SUR WAVE")
            {
                wave = partiel;
                reste = MontantTotal > partiel ? MontantTotal - partiel : 0;
            }
            else if (_modePaiement == "PAYÉ SUR WAVE")
            {
                wave = MontantTotal;
            }
            else if (_modePaiement == "PAYÉ UNE PARTIE SUR WAVE")
            {
                wave = partiel;
                // The Wave part is taken as given and the rest of the total counts as cash; a Wave
                // part above the total gives cash 0.
                espece = MontantTotal > partiel ? MontantTotal - partiel : 0;
            }

            PayeEffectif = espece;
            WaveEffectif = wave;
            ResteDu = reste;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; the names are written as literals, so
        /// renaming a property means updating its string too.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public class ClotureCaisseModel
    {
        public int Id { get; set; }
        public string DateCloture { get; set; } = string.Empty;
        public decimal TotalPaye { get; set; }
        public decimal TotalCredit { get; set; }
        public decimal TotalWave { get; set; }
        public decimal ChiffreAffaires { get; set; }
        public decimal TotalAchats { get; set; }
        public decimal BeneficeEstime { get; set; }
    }

    public class AchatCaisseModel
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Fournisseur { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }
        public string DetailsProduits { get; set; } = string.Empty;
    }

    public class TransactionModel
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public decimal Montant { get; set; }
        public string Libelle { get; set; } = string.Empty;
    }
    public class DetailApercuCaisseModel
    {
        public string Produit { get; set; } = string.Empty;
        public decimal Quantite { get; set; }
        public decimal PrixUnitaire { get; set; }
        public decimal TotalLigne { get; set; }
        /// <summary>
        /// Uses the invariant culture with up to two decimals, so 2.5 shows as "2.5" and 3 as "3".
        /// The two amount strings below use the current culture's N0 format, with digit grouping
        /// and the value rounded to whole units.
        /// </summary>
        public string QuantiteStr { get { return Quantite.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); } }
        public string PrixUnitaireStr { get { return $"{PrixUnitaire:N0} FCFA"; } }
        public string TotalLigneStr { get { return $"{TotalLigne:N0} FCFA"; } }
    }
}
