/*
 * Builds a fixed-size modal WPF form in code that shows a supplier, a crate type and the quantity
 * owed, then asks how many crates are being returned and who received them. The button handler
 * checks the quantity. On success it stores the values in Nombre and RecuPar and closes the window
 * through DialogResult, so the caller reads those properties after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace RenvoNor
{
    public class SaisieRetourDialog : Window
    {
        private TextBox txtNombre;
        private TextBox txtRecuPar;

        /// <summary>
        /// Stays 0 until an entry is confirmed, and only positive values are ever stored.
        /// </summary>
        public decimal Nombre { get; private set; }
        public string RecuPar { get; private set; } = string.Empty;

        public SaisieRetourDialog(string fournisseur, string typeCasier, decimal casiersDus)
        {
            this.Title = $"Restitution de Casiers";
            this.Width = 450;
            this.Height = 330;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.ResizeMode = ResizeMode.NoResize;
            this.Background = Brushes.White;

            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = $"Fournisseur : {fournisseur} [{typeCasier}]", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0,0,0,5) });
            // The owed count is formatted invariantly with at most two decimals, so 12.50 shows as
            // 12.5.
            stack.Children.Add(new TextBlock { Text = "Casiers dus : " + casiersDus.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Foreground = Brushes.DarkOrange, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,15)});
            
            stack.Children.Add(new TextBlock { Text = "Nombre de Casiers à rendre :", FontWeight = FontWeights.SemiBold, FontSize = 12});
            txtNombre = new TextBox { Height = 38, Margin = new Thickness(0,4,0,12), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
            stack.Children.Add(txtNombre);

            stack.Children.Add(new TextBlock { Text = "Réceptionné par (Nom) :", FontWeight = FontWeights.SemiBold, FontSize = 12});
            txtRecuPar = new TextBox { Height = 38, Margin = new Thickness(0,4,0,15), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
            stack.Children.Add(txtRecuPar);

            var btn = new Button { Content = "Valider et Enregistrer", Height = 42, Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#D97706"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize=13, Cursor=System.Windows.Input.Cursors.Hand};
            btn.Click += (s, e) => {
                // Commas become dots before an invariant parse, so "2,5" yields 2.5. Zero,
                // negatives and text are rejected, and the dialog stays open.
                if (decimal.TryParse(txtNombre.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal nb) && nb > 0) {
                    Nombre = nb;
                    // A blank receiver name is recorded as "Inconnu".
                    RecuPar = string.IsNullOrWhiteSpace(txtRecuPar.Text) ? "Inconnu" : txtRecuPar.Text.Trim();
                    // Setting DialogResult closes the window and only works when the window was
                    // opened with ShowDialog.
                    this.DialogResult = true;
                } else {
                    MessageBox.Show("Veuillez entrer un nombre valide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            stack.Children.Add(btn);
            this.Content = stack;
        }
    }
}
