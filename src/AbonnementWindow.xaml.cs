/*
 * Runs the licence screen. It reads an identifier for this machine, shows the stored expiry date
 * and the days left, and checks a typed activation key against a key derived from that identifier.
 * The constructor puts the identifier in txtNumMachine, and the activation handler reads it back
 * from there, so the key is always checked against the identifier on screen. A matching key moves
 * the stored expiry 30 days forward and refreshes the status panel. If the control sits inside a
 * DashboardWindow, it also asks that window to unlock. The other buttons copy the identifier or
 * open a payment page or a WhatsApp chat through the shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using Microsoft.Win32;

namespace RenvoNor
{
    public partial class AbonnementWindow : UserControl
    {
        public AbonnementWindow()
        {
            InitializeComponent();
            // The identifier must be in the text box before any activation, because
            // BtnActiver_Click reads txtNumMachine and does not call GetMachineId again.
            txtNumMachine.Text = GetMachineId();
            MettreAJourStatutLicence();
        }

        /// <summary>
        /// Uses the MachineGuid value under HKLM\SOFTWARE\Microsoft\Cryptography when it exists and
        /// is not empty. Otherwise it uses the computer name. The result is trimmed so that
        /// surrounding spaces cannot change the key derived from it.
        /// </summary>
        private string GetMachineId()
        {
            try
            {
                string machineGuid = string.Empty;
                using (RegistryKey? rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machineGuid = rk?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
                }
                if (string.IsNullOrEmpty(machineGuid))
                {
                    machineGuid = Environment.MachineName;
                }
                return machineGuid.Trim();
            }
            catch
            {
                // Reached only when reading the registry throws; the catch block has no trim step.
                return Environment.MachineName ?? "DIGIT-DEPOT-PC";
            }
        }

        /// <summary>
        /// Repaints the status panel from the stored expiry date: green with a day count when the
        /// date is today or later, red with an expired label when it is earlier.
        /// </summary>
        private void MettreAJourStatutLicence()
        {
            DateTime dateExp = DatabaseHelper.ObtenirDateExpiration();
            DateTime today = DateTime.Today;
            TimeSpan diff = dateExp - today;
            // Whole-day difference. For example, an expiry of 10 March seen on 7 March gives 3. An
            // expiry equal to today gives 0, which still counts as active.
            int joursRestants = diff.Days;

            txtDateExpiration.Text = $"Expire le : {dateExp:dd/MM/yyyy}";
            if (joursRestants >= 0)
            {
                txtJoursRestants.Text = $"{joursRestants} Jours restants";
                txtStatutTitre.Text = "Licence Active";
                borderStatut.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D1FAE5"));
                borderStatut.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981"));
            }
            else
            {
                txtJoursRestants.Text = "Licence Expirée";
                txtStatutTitre.Text = "Licence Expirée";
                borderStatut.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEE2E2"));
                borderStatut.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
            }
        }

        /// <summary>
        /// Derives the key expected for a machine identifier: a fixed suffix is appended, the text
        /// is hashed with MD5, and the first 16 uppercase hex characters are grouped in fours. For
        /// example, hex starting 0123456789ABCDEF gives 0123-4567-89AB-CDEF. The same identifier
        /// always gives the same key.
        /// </summary>
        private string GenererCleAttendue(string idMachine)
        {
            string secretSel = idMachine + "SECRET_SALT_PLACEHOLDER";
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns any non-ASCII character of the identifier into '?' before
                // hashing.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(secretSel);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                // BitConverter writes pairs split by dashes. Removing the dashes leaves 32 hex
                // characters, of which the first 16 are kept.
                string hex = BitConverter.ToString(hashBytes).Replace("-", "").ToUpper().Substring(0, 16);
                return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
            }
        }

        private void BtnActiver_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed and uppercased so that a correct key typed in lowercase or with spaces still
            // matches the uppercase expected key.
            string cleSaisie = txtCleActivation.Text.Trim().ToUpper();
            string idMachine = txtNumMachine.Text.Trim();

            if (string.IsNullOrEmpty(cleSaisie))
            {
                MessageBox.Show("Veuillez saisir une clé d'activation valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string cleAttendue = GenererCleAttendue(idMachine);

            // Exact comparison including the dashes, so a correct key typed without dashes is
            // rejected.
            if (cleSaisie == cleAttendue)
            {
                // Extension de licence de 30 jours !
                DateTime dateActuelleExpiration = DatabaseHelper.ObtenirDateExpiration();
                // Extends from the later of the current expiry and today. A licence with 10 days
                // left ends up with 40 days left. An expired licence gets 30 days from today, so
                // unused days are kept and lapsed days are not credited.
                DateTime dateReference = dateActuelleExpiration > DateTime.Today ? dateActuelleExpiration : DateTime.Today;
                DateTime nouvelleDateExpiration = dateReference.AddDays(30);

                DatabaseHelper.EnregistrerNouvelleDateExpiration(nouvelleDateExpiration);
                // Reloads from the database so the panel shows the value that was saved.
                MettreAJourStatutLicence();
                txtCleActivation.Text = "";
                MessageBox.Show($"Licence activée avec succès ! Nouvelle date d'expiration : {nouvelleDateExpiration:dd/MM/yyyy}", "Félicitations", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // Déverrouiller l'application
                if (Window.GetWindow(this) is DashboardWindow dash)
                {
                    // Runs only when this control is hosted in a DashboardWindow. Inside the plain
                    // window that App builds at startup, no unlock call is made.
                    dash.DeverrouillerApplication();
                }
            }
            else
            {
                MessageBox.Show("Cette clé d'activation est incorrecte pour cette machine.", "Erreur d'activation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing when the identifier box is empty.
        /// </summary>
        private void BtnCopierMachine_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtNumMachine.Text))
            {
                Clipboard.SetText(txtNumMachine.Text);
                MessageBox.Show("Identifiant machine copié dans le presse-papier !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnPayerChariow_Click(object sender, RoutedEventArgs e)
        {
            string urlChariow = "https://boutique-abonnement.example/produit-abonnement";
            try
            {
                // UseShellExecute lets the shell open the address in the default browser. Any
                // failure is shown in a message box instead of being thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = urlChariow,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'ouvrir le lien : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string numeroTel = "2250000000000";
                string idMachine = txtNumMachine.Text;
                string message = $"Bonjour Digit'TI, je souhaite renouveler mon abonnement pour l'application Dépôt.\nMon ID Machine est : {idMachine}";
                // Escaped so that the line break, accents and spaces of the message survive in the
                // query string.
                string urlEncodee = Uri.EscapeDataString(message);
                string urlWhatsApp = $"https://wa.me/{numeroTel}?text={urlEncodee}";

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = urlWhatsApp,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Impossible d'ouvrir WhatsApp : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
