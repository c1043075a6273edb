using Microsoft.Data.Sqlite;
using System;
using System.Windows;

namespace RenvoNor
{
    public partial class MainWindow : Window
    {
        public MainWindow(bool forcerAffichageConnexion = false)
        {
            InitializeComponent();
            
            // Initialiser la base de données
            DatabaseHelper.InitialiserDatabase(false);

            // Ouvrir directement le tableau de bord si le contrôle des comptes n'est pas actif
            if (!forcerAffichageConnexion && !EstControleCompteActive())
            {
                OuvrirDashboardDirectement("Administrateur", "Administrateur");
            }
        }

        public static bool EstControleCompteActive()
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    
                    // Ajouter la colonne si elle n'existe pas
                    try
                    {
                        string sqlAddCol = "ALTER TABLE ParametresDepot ADD COLUMN ActiverControleCompte INTEGER DEFAULT 0;";
                        using (var cmdAddCol = new SqliteCommand(sqlAddCol, conn)) { cmdAddCol.ExecuteNonQuery(); }
                    }
                    catch { }

                    // Assurer l'existence de la table Utilisateurs
                    string sqlCreate = "CREATE TABLE IF NOT EXISTS Utilisateurs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT, MotDePasse TEXT, Role TEXT);";
                    using (var cmdCreate = new SqliteCommand(sqlCreate, conn)) { cmdCreate.ExecuteNonQuery(); }

                    // Vérifier l'état de la case à cocher dans les paramètres
                    long activer = 0;
                    string sqlGetParams = "SELECT COALESCE(ActiverControleCompte, 0) FROM ParametresDepot LIMIT 1;";
                    using (var cmdGetParams = new SqliteCommand(sqlGetParams, conn))
                    {
                        var val = cmdGetParams.ExecuteScalar();
                        if (val != null && val != DBNull.Value)
                        {
                            activer = Convert.ToInt64(val);
                        }
                    }

                    // Vérifier s'il existe des comptes très clairement actifs
                    string sqlCount = "SELECT COUNT(*) FROM Utilisateurs WHERE TRIM(COALESCE(Nom, '')) != '';";
                    long nbUtilisateurs = (long)new SqliteCommand(sqlCount, conn).ExecuteScalar();

                    // Le compte est ACTIF uniquement SI :
                    // 1. La case à cocher dans les paramètres est cochée (ActiverControleCompte = 1)
                    // 2. ET il existe des comptes utilisateurs concrets dans la base (> 0)
                    return (activer == 1 && nbUtilisateurs > 0L);
                }
            }
            catch
            {
                return false;
            }
        }

        private void OuvrirDashboardDirectement(string nomUtilisateur, string role)
        {
            DashboardWindow.SessionIdActuelle = (int)EnregistrerOuvertureSession(nomUtilisateur);
            DashboardWindow.RoleUtilisateurConnecte = role;
            DashboardWindow.NomUtilisateurConnecte = nomUtilisateur;

            DashboardWindow dashboard = new DashboardWindow();
            dashboard.Show();
            this.Close();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string user = txtUsername.Text.Trim();
            string pass = txtPassword.Password.Trim();

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                MessageBox.Show("Veuillez remplir tous les champs.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool loginValide = false;
            string roleTrouve = string.Empty;

            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();

                    // S'assurer que la table utilisateurs existe
                    string sqlCreate = "CREATE TABLE IF NOT EXISTS Utilisateurs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT, MotDePasse TEXT, Role TEXT);";
                    using (var cmdCreate = new SqliteCommand(sqlCreate, conn)) { cmdCreate.ExecuteNonQuery(); }

                    string sql = "SELECT Role FROM Utilisateurs WHERE LOWER(TRIM(Nom)) = LOWER(@nom) AND MotDePasse = @mdp LIMIT 1";
                    using (var cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@nom", user);
                        cmd.Parameters.AddWithValue("@mdp", pass);
                        object resultat = cmd.ExecuteScalar();

                        if (resultat != null && resultat != DBNull.Value)
                        {
                            loginValide = true;
                            roleTrouve = resultat.ToString() ?? "Caissier";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur de connexion à la base de données : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (loginValide)
            {
                OuvrirDashboardDirectement(user, roleTrouve);
            }
            else
            {
                MessageBox.Show("Identifiant ou mot de passe incorrect.", "Accès refusé", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private long EnregistrerOuvertureSession(string nomUtilisateur)
        {
            try
            {
                using (var conn = DatabaseHelper.GetConnection())
                {
                    conn.Open();
                    string sql = @"INSERT INTO Sessions (NomUtilisateur, DateConnexion, HeureConnexion) 
                                   VALUES (@user, @date, @heure);
                                   SELECT last_insert_rowid();";
                    
                    using (var cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@user", nomUtilisateur);
                        cmd.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@heure", DateTime.Now.ToString("HH:mm:ss"));
                        object lastIdObj = cmd.ExecuteScalar();
                        return (long)lastIdObj;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
