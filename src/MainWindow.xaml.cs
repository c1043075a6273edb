/*
 * Runs the login screen and decides whether it is needed at all. The constructor initialises the
 * database and opens the dashboard at once as Administrateur, unless told to force the login or
 * EstControleCompteActive reports account control as on. A manual login looks the name up in
 * Utilisateurs, checks the password with VerifierMotDePasse and rehashes a password still stored
 * in clear. It then goes through OuvrirDashboardDirectement, which records a Sessions row and
 * stores the session id, role and name in static fields of DashboardWindow before showing it and
 * closing this window.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;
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
                // This path uses the fixed name and role Administrateur, and it still records a
                // session under that name.
                OuvrirDashboardDirectement("Administrateur", "Administrateur");
            }
        }

        /// <summary>
        /// Also makes sure the ActiverControleCompte column and the Utilisateurs table exist before
        /// reading them, so it can run against a database that lacks either.
        /// </summary>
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
                        // SQLite rejects ADD COLUMN once the column exists, so the empty catch
                        // turns that expected failure on every later call into a no-op.
                        string sqlAddCol = "ALTER TABLE ParametresDepot ADD COLUMN ActiverControleCompte INTEGER DEFAULT 0;";
                        using (var cmdAddCol = new SqliteCommand(sqlAddCol, conn)) { cmdAddCol.ExecuteNonQuery(); }
                    }
                    catch { }

                    // Assurer l'existence de la table Utilisateurs
                    string sqlCreate = "CREATE TABLE IF NOT EXISTS Utilisateurs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT, MotDePasse TEXT, Role TEXT);";
                    using (var cmdCreate = new SqliteCommand(sqlCreate, conn)) { cmdCreate.ExecuteNonQuery(); }

                    // Vérifier l'état de la case à cocher dans les paramètres
                    long activer = 0;
                    // With no ParametresDepot row, the scalar is null and activer stays 0, so
                    // control counts as off. Only the value 1 turns it on; any other number does
                    // not.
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
                    // Names that are null, empty or only spaces are not counted, so a table
                    // holding only such rows still leaves control off.
                    long nbUtilisateurs;
                    using (var cmdCount = new SqliteCommand(sqlCount, conn)) { nbUtilisateurs = (long)cmdCount.ExecuteScalar()!; }

                    // Le compte est ACTIF uniquement SI :
                    // 1. La case à cocher dans les paramètres est cochée (ActiverControleCompte = 1)
                    // 2. ET il existe des comptes utilisateurs concrets dans la base (> 0)
                    return (activer == 1 && nbUtilisateurs > 0L);
                }
            }
            catch
            {
                // Une base illisible ou verrouillée demande la connexion plutôt que d'ouvrir le tableau de bord sans contrôle.
                return true;
            }
        }

        /// <summary>
        /// Mot de passe haché avec un sel aléatoire (PBKDF2-SHA256), stocké sous la forme "PBKDF2$sel$hash" en Base64.
        /// </summary>
        public static string HacherMotDePasse(string motDePasse)
        {
            // The 16 random salt bytes make two hashes of the same password differ. The 100000
            // iterations, SHA-256 and 32-byte output must stay identical to those in
            // VerifierMotDePasse, or stored hashes stop matching.
            byte[] sel = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(motDePasse, sel, 100000, HashAlgorithmName.SHA256, 32);
            // Base64 never produces '$', so this separator always splits back into exactly three
            // parts.
            return $"PBKDF2${Convert.ToBase64String(sel)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// Un mot de passe enregistré avant le hachage est encore en clair et se compare tel quel.
        /// </summary>
        private static bool VerifierMotDePasse(string motDePasse, string stocke)
        {
            string[] parties = stocke.Split('$');
            // Only a value with exactly three '$'-separated parts and the PBKDF2 tag goes through
            // hashing; any other value is compared exactly, case included.
            if (parties.Length != 3 || parties[0] != "PBKDF2") return motDePasse == stocke;
            // The salt is read back from the stored value and the same parameters derive the hash
            // again. Malformed Base64 throws, and the caller's catch reports that as a database
            // error.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(motDePasse, Convert.FromBase64String(parties[1]), 100000, HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals compares without stopping at the first differing byte, and returns
            // false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parties[2]));
        }

        private void OuvrirDashboardDirectement(string nomUtilisateur, string role)
        {
            // EnregistrerOuvertureSession returns 0 when the insert fails, so the session id
            // becomes 0 rather than the opening failing; the long is narrowed to int.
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
            // The password is trimmed like the name, so leading or trailing spaces never count,
            // either at check time or when it is rehashed.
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

                    // Name matching ignores case and surrounding spaces on both sides, since user
                    // was trimmed above. Several users can share a name, so every matching row is
                    // tried.
                    string sql = "SELECT Id, Role, COALESCE(MotDePasse, '') FROM Utilisateurs WHERE LOWER(TRIM(Nom)) = LOWER(@nom)";
                    long idTrouve = 0;
                    string mdpStocke = string.Empty;
                    using (var cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@nom", user);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // The loop stops at the first row whose password verifies, so
                            // mdpStocke and idTrouve then belong to that row. A row with a null
                            // Role is never accepted, even with the right password.
                            while (!loginValide && reader.Read())
                            {
                                mdpStocke = reader.GetString(2);
                                if (!reader.IsDBNull(1) && VerifierMotDePasse(pass, mdpStocke))
                                {
                                    loginValide = true;
                                    idTrouve = reader.GetInt64(0);
                                    roleTrouve = reader.GetString(1);
                                }
                            }
                        }
                    }

                    // Un mot de passe encore en clair est remplacé par son hachage à sa première connexion réussie.
                    if (loginValide && !mdpStocke.StartsWith("PBKDF2$"))
                    {
                        // Runs after the reader is closed and stores a hash of the trimmed
                        // password just typed, so that user's next login takes the PBKDF2 path.
                        using (var cmdHache = new SqliteCommand("UPDATE Utilisateurs SET MotDePasse = @mdp WHERE Id = @id", conn))
                        {
                            cmdHache.Parameters.AddWithValue("@mdp", HacherMotDePasse(pass));
                            cmdHache.Parameters.AddWithValue("@id", idTrouve);
                            cmdHache.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur de connexion à la base de données : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reached only when the lookup finished without exception, since a database error has
            // already returned.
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
                    // The insert and last_insert_rowid run as one command on one connection, so
                    // the scalar is the id of the row just inserted. The date and time go into
                    // separate columns as yyyy-MM-dd and HH:mm:ss text.
                    string sql = @"INSERT INTO Sessions (NomUtilisateur, DateConnexion, HeureConnexion) 
                                   VALUES (@user, @date, @heure);
                                   SELECT last_insert_rowid();";
                    
                    using (var cmd = new SqliteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@user", nomUtilisateur);
                        cmd.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@heure", DateTime.Now.ToString("HH:mm:ss"));
                        return (long)cmd.ExecuteScalar()!;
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
