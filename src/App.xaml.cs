/*
 * Runs the startup sequence. It sets up the database, then checks the licence, starting a 15-day
 * trial on first run and showing the licence screen in a dialog if the licence has expired. It
 * runs the setup wizard when no configured depot row exists, and finally opens the login window or
 * the dashboard. ShutdownMode stays explicit during these modal dialogs and switches to
 * last-window-close just before the main window opens. On exit it runs the automatic till closing
 * and ignores any error from it.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the start dialogs below, shown while no other window exists, must not end the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            DatabaseHelper.InitialiserDatabase(false);
            
            // Vérification ou création de la date d'expiration de licence (15 jours d'essai)
            bool licenceValide = true;
            try
            {
                DateTime dateExp = DatabaseHelper.ObtenirDateExpiration();
                // MinValue is taken to mean no date is stored yet, that is, the first launch; the
                // 15-day trial starts today.
                if (dateExp == DateTime.MinValue)
                {
                    DatabaseHelper.EnregistrerNouvelleDateExpiration(DateTime.Today.AddDays(15));
                    licenceValide = true;
                }
                else if (DatabaseHelper.VerifierSiLicenceExpiree())
                {
                    licenceValide = false;
                }
                else
                {
                    licenceValide = true;
                }
            }
            catch
            {
                // Any error while reading the licence lets startup continue as if the licence were
                // valid.
                licenceValide = true;
            }

            if (!licenceValide)
            {
                Window win = new Window
                {
                    Title = "Gestion de la Licence - Digit'TI",
                    Width = 900,
                    Height = 700,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    Content = new AbonnementWindow()
                };
                // Modal; startup resumes when the dialog closes, and the licence is not checked
                // again here.
                win.ShowDialog();
            }
            
            // Vérification si l'assistant de démarrage est nécessaire (Nouvelle installation ou fichier corrompu/supprimé)
            bool assistantFini = false;
            try
            {
                using (SqliteConnection conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    using (SqliteCommand cmd = new SqliteCommand("SELECT COUNT(1) FROM ParametresDepot WHERE EstConfigure = 1", conn))
                    {
                        // SQLite returns COUNT as a long. A missing table or any other error goes
                        // to the catch below, which leads to the wizard.
                        long count = (long)cmd.ExecuteScalar()!;
                        if (count > 0) assistantFini = true;
                    }
                }
            }
            catch { assistantFini = false; }

            if (!assistantFini)
            {
                ConfigurationDepotWindow config = new ConfigurationDepotWindow();
                config.ShowDialog();
            }

            // Switched back before the main window opens, so that closing the last window ends the
            // application.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // If one of the modal steps above has already opened one of these windows, startup
            // stops here so no second copy is created.
            bool dashboardDeJaOuvert = Application.Current.Windows.OfType<DashboardWindow>().Any();
            bool mainWindowActive = Application.Current.Windows.OfType<MainWindow>().Any();
            
            if (dashboardDeJaOuvert || mainWindowActive)
            {
                return;
            }

            // Déterminer la fenêtre de démarrage en fonction du contrôle de sécurité d'accès
            if (RenvoNor.MainWindow.EstControleCompteActive())
            {
                MainWindow connexion = new MainWindow(true);
                connexion.Show();
            }
            else
            {
                // Compte admin par défaut
                DashboardWindow.RoleUtilisateurConnecte = "Administrateur";
                DashboardWindow.NomUtilisateurConnecte = "Administrateur";
                DashboardWindow dash = new DashboardWindow();
                dash.Show();
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Errors are swallowed so that shutdown always finishes.
                CaisseWindow.ClotureAutomatiqueDeSecurite();
            }
            catch { }
            base.OnExit(e);
        }
    }
}
