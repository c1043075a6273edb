/*
 * Holds plain row models for supplier debts, crate balances per type and payment and return
 * history, plus a modal dialog that records a payment. The dialog builds its whole layout in code
 * and shows the supplier name and the remaining balance passed in. On confirmation it parses the
 * amount, stores it and the receiver's name in read-only properties, and sets DialogResult so a
 * ShowDialog caller gets true and can read them. The computed balances subtract on each read, so
 * they stay in step with the settable amounts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenvoNor
{
    public class DetteFournisseurModel
    {
        public int Id { get; set; }
        public string Fournisseur { get; set; } = string.Empty;
        public string DateReception { get; set; } = string.Empty;
        public decimal MontantCredit { get; set; }
        public decimal MontantVerse { get; set; }
        /// <summary>
        /// Recomputed on each read; e.g. a credit of 50000 with 20000 paid gives 30000, and a
        /// payment above the credit comes out negative.
        /// </summary>
        public decimal ResteDu => MontantCredit - MontantVerse;
    }

    public class SuiviCasiersParTypeModel
    {
        public int FournisseurId { get; set; }
        public string Fournisseur { get; set; } = string.Empty;
        public string TypeCasier { get; set; } = string.Empty;
        public decimal CasiersRecus { get; set; }
        public decimal CasiersRendus { get; set; }
        /// <summary>
        /// Same subtraction for crates: 40 received and 25 returned leaves 15 owed.
        /// </summary>
        public decimal CasiersDus => CasiersRecus - CasiersRendus;
    }

    public class HistoriqueVersementItem
    {
        public string DateHeure { get; set; } = string.Empty;
        public string Fournisseur { get; set; } = string.Empty;
        public decimal MontantVerse { get; set; }
        public string RecuPar { get; set; } = string.Empty;
    }

    public class HistoriqueRetourItem
    {
        public string DateHeure { get; set; } = string.Empty;
        public string Fournisseur { get; set; } = string.Empty;
        public string TypeCasier { get; set; } = string.Empty;
        public decimal NombreRendu { get; set; }
        public string RecuPar { get; set; } = string.Empty;
    }

    public class SaisieVersementDialog : Window
    {
        private TextBox txtMontant;
        private TextBox txtRecuPar;

        /// <summary>
        /// Keeps its default 0 if the window closes without a valid confirmation.
        /// </summary>
        public decimal Montant { get; private set; }
        public string RecuPar { get; private set; } = string.Empty;

        public SaisieVersementDialog(string fournisseur, decimal resteDu)
        {
            Title = "Enregistrer un Versement";
            Width = 450;
            Height = 330;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.White;

            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "Fournisseur : " + fournisseur, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 5) });
            // resteDu is used only for this label, formatted with no decimals.
            panel.Children.Add(new TextBlock { Text = $"Reste dû : {resteDu:N0} FCFA", Foreground = Brushes.Red, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 15) });
            panel.Children.Add(new TextBlock { Text = "Montant du Versement (FCFA) :", FontWeight = FontWeights.SemiBold, FontSize = 12 });
            txtMontant = new TextBox { Height = 38, Margin = new Thickness(0, 4, 0, 12), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
            panel.Children.Add(txtMontant);

            panel.Children.Add(new TextBlock { Text = "Réceptionné par (Nom) :", FontWeight = FontWeights.SemiBold, FontSize = 12 });
            txtRecuPar = new TextBox { Height = 38, Margin = new Thickness(0, 4, 0, 15), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
            panel.Children.Add(txtRecuPar);

            Button btnConfirmer = new Button
            {
                Content = "Valider et Enregistrer",
                Height = 42,
                Background = (Brush)new BrushConverter().ConvertFrom("#10B981"),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnConfirmer.Click += (s, e) =>
            {
                // Commas become dots before parsing with the invariant culture, so "2500,75" and
                // "2500.75" both give 2500.75; zero, negatives and text keep the dialog open with
                // a warning.
                if (decimal.TryParse(txtMontant.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal montant) && montant > 0)
                {
                    Montant = montant;
                    // A blank receiver name is stored as "Inconnu".
                    RecuPar = string.IsNullOrWhiteSpace(txtRecuPar.Text) ? "Inconnu" : txtRecuPar.Text.Trim();
                    // Setting DialogResult closes the window and makes ShowDialog return true.
                    DialogResult = true;
                }
                else
                {
                    MessageBox.Show("Veuillez entrer un montant valide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            panel.Children.Add(btnConfirmer);

            Content = panel;
        }
    }
}
