/*
 * Keeps each depot's data in its own SQLite file under a per-user local application data folder,
 * named from the current depot name, and remembers that name in a sidecar text file. The name is
 * loaded once during static initialization by scanning existing bases and the sidecar; every
 * connection from GetConnection then points at the file for whatever name is current at that
 * moment. InitialiserDatabase builds or upgrades the schema, the clone and empty methods derive a
 * depot from an existing one, the factory reset wipes every base while carrying the licence expiry
 * date across, and the licence methods store and check that date in ParametresLicence.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenvoNor
{
    public static class DatabaseHelper
    {
        // Dossier de données local de l'application
        private static string AppFolder
        {
            // Rebuilt on every read: the folder under LocalApplicationData is created if missing,
            // so the sidecar write and the file scans can assume it exists.
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dossier = "ZenbeTor_Depot";
                string chemin = Path.Combine(appData, dossier);
                if (!Directory.Exists(chemin)) Directory.CreateDirectory(chemin);
                return chemin;
            }
        }

        // Fichier sidecar pour mémoriser le dernier dépôt utilisé
        private static string ConfigDepotFile => Path.Combine(AppFolder, "dernier_depot.txt");

        /// <summary>
        /// The setter normalizes before storing: null or blank becomes depot_1, otherwise the value
        /// is trimmed, lowercased with the invariant culture and spaces become underscores, so "
        /// Depot Nord " is stored as depot_nord and later connections open
        /// zenbetor_depot_depot_nord.db. The normalized name is then written to the sidecar; a
        /// failed write is ignored and only the in-memory name changes.
        /// </summary>
        public static string NomDepotActuel
        {
            get => _nomDepotActuel;
            set
            {
                _nomDepotActuel = string.IsNullOrWhiteSpace(value) ? "depot_1" : value.Trim().ToLowerInvariant().Replace(" ", "_");
                try { File.WriteAllText(ConfigDepotFile, _nomDepotActuel); } catch { }
            }
        }

        /// <summary>
        /// Set by ChargerDernierDepotOuDefaut during static initialization, so the folder scan, and
        /// possibly the deletion of the principal base, happen before the current name is first
        /// used; GetDbFilePath reads this field directly.
        /// </summary>
        private static string _nomDepotActuel = ChargerDernierDepotOuDefaut();

        /// <summary>
        /// Set to false by ClonerCatalogueVersNouveauDepot, to true by ViderCatalogueDepotActuel
        /// and the factory reset, and to the inverse of its argument by InitialiserDatabase;
        /// nothing in this class reads it.
        /// </summary>
        public static bool ModeDepotVierge { get; set; } = false;

        /// <summary>
        /// Picks the startup depot in this order: the sidecar name, if its base file exists or no
        /// other base exists; otherwise the first base Directory.GetFiles returns, whose order
        /// isn't guaranteed; otherwise depot_1. Names come from file names with the zenbetor_depot_
        /// prefix removed, so zenbetor_depot_nord.db gives nord, and principal is never returned.
        /// </summary>
        private static string ChargerDernierDepotOuDefaut()
        {
            try
            {
                // Scanner les bases sqlite déjà créées
                var fichiersDisponibles = Directory.GetFiles(AppFolder, "zenbetor_depot_*.db")
                    .Select(f => Path.GetFileNameWithoutExtension(f).Replace("zenbetor_depot_", ""))
                    .Where(nom => !nom.Equals("principal", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Nettoyer le fichier zombi physique s'il existe et qu'une autre base est disponible
                if (fichiersDisponibles.Count > 0)
                {
                    // The principal base is deleted only when at least one other base exists, so a
                    // folder whose sole base is principal keeps it; a failed delete is ignored.
                    string zombi = Path.Combine(AppFolder, "zenbetor_depot_principal.db");
                    if (File.Exists(zombi))
                    {
                        try { File.Delete(zombi); } catch { }
                    }
                }

                // Vérifier le fichier de sauvegarde sidecar
                if (File.Exists(ConfigDepotFile))
                {
                    // Normalized like the NomDepotActuel setter, so a hand-edited sidecar holding
                    // "Depot Nord" still matches the file written for depot_nord.
                    string sauvegarde = File.ReadAllText(ConfigDepotFile).Trim().ToLowerInvariant().Replace(" ", "_");
                    if (!string.IsNullOrWhiteSpace(sauvegarde) && !sauvegarde.Equals("principal", StringComparison.OrdinalIgnoreCase))
                    {
                        // Vérifier si ce fichier base existe physiquement ou si aucune autre base n'existe
                        if (File.Exists(Path.Combine(AppFolder, $"zenbetor_depot_{sauvegarde}.db")) || fichiersDisponibles.Count == 0)
                        {
                            // Also reached when no other base exists and the saved file is
                            // missing; opening a connection to that name later creates the file.
                            return sauvegarde;
                        }
                    }
                }

                // Fallback sur n'importe quelle autre base existante
                if (fichiersDisponibles.Count > 0) return fichiersDisponibles[0];
            }
            catch { }
            
            // Reached when neither the sidecar nor the scan gives a name, or when any step above
            // throws.
            return "depot_1"; // Valeur de départ par défaut
        }

        /// <summary>
        /// A blank argument means the current depot, whose name is already normalized; any other
        /// argument is normalized like the setter, so GetDbFilePath("Depot Sud") gives
        /// zenbetor_depot_depot_sud.db in the app folder.
        /// </summary>
        public static string GetDbFilePath(string nomDepot = "")
        {
            string depot = string.IsNullOrWhiteSpace(nomDepot) ? _nomDepotActuel : nomDepot.Trim().ToLowerInvariant().Replace(" ", "_");
            return Path.Combine(AppFolder, $"zenbetor_depot_{depot}.db");
        }

        public static SqliteConnection GetConnection()
        {
            // Returns an unopened connection that the caller opens and disposes; because the path
            // is rebuilt on each call, changing NomDepotActuel redirects every connection created
            // afterwards.
            return new SqliteConnection($"Data Source={GetDbFilePath()}");
        }

        /// <summary>
        /// Factory reset over every .db file in the app folder and in the application's base
        /// directory: the licence date is read from the current base first, each file has all
        /// tables except ParametresLicence emptied and its counters reset, then every file other
        /// than zenbetor_depot_depot_1.db is deleted. The depot_1 base is then made current, its
        /// schema recreated without the default catalogue, and the saved licence date written back.
        /// Failures at each step are swallowed so the reset carries on.
        /// </summary>
        public static void ReinitialiserModeUsineTotal()
        {
            // Stays empty when there is no licence row or the read fails, in which case no licence
            // is restored at the end.
            string dateExp = string.Empty;
            
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    var cmd = new SqliteCommand("SELECT DateExpiration FROM ParametresLicence LIMIT 1;", conn);
                    object? result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        dateExp = result.ToString() ?? string.Empty;
                    }
                }
            }
            catch { }

            // Pooled connections keep files open; clearing them first lets the later deletes
            // succeed.
            SqliteConnection.ClearAllPools();

            List<string> cheminsBases = new List<string>();
            if (Directory.Exists(AppFolder))
            {
                cheminsBases.AddRange(Directory.GetFiles(AppFolder, "*.db"));
            }
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists(currentDir))
            {
                cheminsBases.AddRange(Directory.GetFiles(currentDir, "*.db"));
            }

            // Distinct drops a path listed twice when the base directory and the app folder are
            // the same; the comparison is case-sensitive.
            foreach (string chemin in cheminsBases.Distinct())
            {
                try
                {
                    using (var conn = new SqliteConnection($"Data Source={chemin}"))
                    {
                        conn.Open();
                        // With foreign keys off, deleting tables in sqlite_master order can't be
                        // refused by a constraint from a table not yet emptied.
                        new SqliteCommand("PRAGMA foreign_keys = OFF;", conn).ExecuteNonQuery();

                        var tables = new List<string>();
                        // SQLite's internal tables and ParametresLicence are left out, so licence
                        // rows survive in the one file that is kept.
                        using (var cmdListe = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name != 'ParametresLicence';", conn))
                        {
                            using (var reader = cmdListe.ExecuteReader())
                            {
                                while (reader.Read()) tables.Add(reader.GetString(0));
                            }
                        }

                        using (var transaction = conn.BeginTransaction())
                        {
                            foreach (var t in tables)
                            {
                                // Doubling embedded double quotes keeps a table name such as a"b
                                // valid inside the quoted identifier.
                                string nomTable = t.Replace("\"", "\"\"");
                                // A table that fails to clear is skipped; the other tables are
                                // still emptied and the transaction still commits.
                                try { new SqliteCommand($"DELETE FROM \"{nomTable}\";", conn, transaction).ExecuteNonQuery(); } catch { }
                            }
                            // Removing the sqlite_sequence rows makes AUTOINCREMENT ids restart at
                            // 1 in the emptied tables while ParametresLicence keeps its counter; a
                            // base with no AUTOINCREMENT table has no sqlite_sequence, and that
                            // failure is ignored.
                            try { new SqliteCommand("DELETE FROM sqlite_sequence WHERE name != 'ParametresLicence';", conn, transaction).ExecuteNonQuery(); } catch { }
                            transaction.Commit();
                        }
                    }
                }
                catch { }

                // Pools are cleared and pending finalizers run before the delete so handles still
                // open on this file can be released; if the delete still fails the emptied file
                // stays on disk.
                SqliteConnection.ClearAllPools();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                // Only the depot_1 file is kept, emptied, because it becomes the current base
                // below; the check is on the file name alone, so a file of that name in the base
                // directory is kept too.
                if (!Path.GetFileName(chemin).Equals("zenbetor_depot_depot_1.db", StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(chemin); } catch { }
                }
            }

            try { if (File.Exists(ConfigDepotFile)) File.Delete(ConfigDepotFile); } catch { }
            
            // The setter writes the sidecar just deleted again, so it now names depot_1.
            NomDepotActuel = "depot_1";
            ModeDepotVierge = true; 
            // Recreates the depot_1 tables, creating the file if none existed, with no default
            // catalogue; this also sets ModeDepotVierge to true again.
            InitialiserDatabase(false);
            
            // The saved date goes back as the exact string that was read, not reformatted, and the
            // DELETE leaves it as the only row.
            if (!string.IsNullOrEmpty(dateExp))
            {
                try
                {
                    using (var conn = GetConnection())
                    {
                        conn.Open();
                        new SqliteCommand("CREATE TABLE IF NOT EXISTS ParametresLicence (Id INTEGER PRIMARY KEY AUTOINCREMENT, DateExpiration TEXT);", conn).ExecuteNonQuery();
                        new SqliteCommand("DELETE FROM ParametresLicence;", conn).ExecuteNonQuery();
                        using (var cmdLic = new SqliteCommand("INSERT INTO ParametresLicence (DateExpiration) VALUES (@d);", conn))
                        {
                            cmdLic.Parameters.AddWithValue("@d", dateExp);
                            cmdLic.ExecuteNonQuery();
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Derives a new depot from an existing one: the old base file is copied over the new name,
        /// overwriting any file there, then Produits stock is set to 0 and every row of the ten
        /// history tables below is deleted. Utilisateurs, Produits, Fournisseurs,
        /// TarifsFournisseurs, Clients, Livreurs, Sessions, ParametresDepot and ParametresLicence
        /// carry over, and sqlite_sequence is copied too, so new ids continue after the old
        /// depot's. Nothing happens on disk if the old base doesn't exist, NomDepotActuel is not
        /// changed, and copy or SQL errors reach the caller.
        /// </summary>
        public static void ClonerCatalogueVersNouveauDepot(string ancienDepot, string nouveauDepot)
        {
            ModeDepotVierge = false;
            string cheminAncien = GetDbFilePath(ancienDepot);
            string cheminNouveau = GetDbFilePath(nouveauDepot);

            if (File.Exists(cheminAncien))
            {
                // Closing pooled connections first means no pooled handle is holding the source
                // base while it is copied.
                SqliteConnection.ClearAllPools();
                File.Copy(cheminAncien, cheminNouveau, true);

                using (var conn = new SqliteConnection($"Data Source={cheminNouveau}"))
                {
                    conn.Open();
                    var cmd = new SqliteCommand(@"
                        UPDATE Produits SET Stock = 0;
                        DELETE FROM Commandes;
                        DELETE FROM LignesCommande;
                        DELETE FROM Ventes;
                        DELETE FROM LignesVente;
                        DELETE FROM Transactions;
                        DELETE FROM HistoriqueClotures;
                        DELETE FROM DetailsCloturesVentes;
                        DELETE FROM PaiementsCredits;
                        DELETE FROM DettesFournisseurs;
                        DELETE FROM HistoriqueRetoursCasiers;
                    ", conn);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Empties Produits, Fournisseurs and TarifsFournisseurs of the current base only; order
        /// and sale lines that point at those product ids stay, and the inner join in
        /// DetailAchatWindow then no longer shows them. Errors reach the caller.
        /// </summary>
        public static void ViderCatalogueDepotActuel()
        {
            ModeDepotVierge = true;
            using (var conn = GetConnection())
            {
                conn.Open();
                var cmd = new SqliteCommand(@"
                    DELETE FROM Produits;
                    DELETE FROM Fournisseurs;
                    DELETE FROM TarifsFournisseurs;
                ", conn);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates any missing tables; existing tables and their rows are left as they are.
        /// ModeDepotVierge is set to the inverse of the argument. With remplirParDefaut, a base
        /// whose Produits table is empty gets the default drinks catalogue (stock and prices at
        /// 0); a second call, or a base that already has products, adds nothing.
        /// </summary>
        public static void InitialiserDatabase(bool remplirParDefaut = false)
        {
            ModeDepotVierge = !remplirParDefaut;
            using (var connection = GetConnection())
            {
                connection.Open();
                // Creating a table that exists is a no-op, and opening the connection creates the
                // file for a new depot, so calling this repeatedly is harmless.
                var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS Utilisateurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        MotDePasse TEXT NOT NULL,
                        Role TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Fournisseurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        Telephone TEXT,
                        Adresse TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Commandes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurId INTEGER NOT NULL,
                        Date TEXT NOT NULL,
                        MontantTotal REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS LignesCommande (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CommandeId INTEGER NOT NULL,
                        ProduitId INTEGER NOT NULL,
                        Quantite REAL NOT NULL,
                        PrixUnitaire REAL NOT NULL,
                        Montant REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Produits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        Stock REAL NOT NULL, 
                        PrixVente REAL NOT NULL,
                        StockAlerte REAL DEFAULT 0,
                        TypeCasier TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Ventes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Client TEXT NOT NULL,
                        Livreur TEXT,
                        Date TEXT NOT NULL,
                        MontantTotal REAL NOT NULL,
                        ModePaiement TEXT,
                        MontantPartiel REAL
                    );
                    CREATE TABLE IF NOT EXISTS LignesVente (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        VenteId INTEGER NOT NULL,
                        ProduitId INTEGER NOT NULL,
                        Quantite REAL NOT NULL,
                        PrixUnitaire REAL NOT NULL,
                        Montant REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS TarifsFournisseurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FournisseurId INTEGER,
                        ProduitId INTEGER,
                        Tarif REAL
                    );
                    CREATE TABLE IF NOT EXISTS Clients (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT,
                        Telephone TEXT,
                        Adresse TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Livreurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT NOT NULL,
                        Telephone TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Transactions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Type TEXT NOT NULL,          
                        Montant REAL NOT NULL,
                        Date TEXT NOT NULL,
                        Libelle TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Sessions (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        NomUtilisateur TEXT NOT NULL,
                        DateConnexion TEXT NOT NULL,
                        HeureConnexion TEXT NOT NULL,
                        HeureDeconnexion TEXT,
                        DureeSession TEXT
                    );
                    CREATE TABLE IF NOT EXISTS ParametresDepot (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        NomDepot TEXT NOT NULL,
                        Adresse TEXT,
                        Telephone TEXT,
                        Whatsapp TEXT,
                        CheminLogo TEXT,
                        EstConfigure INTEGER DEFAULT 0,
                        ActiverControleCompte INTEGER DEFAULT 0
                    );
                    CREATE TABLE IF NOT EXISTS HistoriqueClotures (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateCloture TEXT,
                        TotalPaye REAL,
                        TotalCredit REAL,
                        TotalWave REAL,
                        ChiffreAffaires REAL,
                        TotalAchats REAL,
                        BeneficeEstime REAL
                    );
                    CREATE TABLE IF NOT EXISTS DetailsCloturesVentes (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ClotureId INTEGER,
                        Client TEXT,
                        MontantTotal REAL,
                        ModePaiement TEXT,
                        PayeEffectif REAL,
                        ResteDu REAL,
                        WaveEffectif REAL
                    );
                    CREATE TABLE IF NOT EXISTS HistoriqueRetoursCasiers (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Nom TEXT,
                        Date TEXT NOT NULL,
                        Quantite INTEGER NOT NULL,
                        Montant REAL NOT NULL,
                        TypeOperation TEXT
                    );
                    CREATE TABLE IF NOT EXISTS PaiementsCredits (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Client TEXT,
                        Date TEXT NOT NULL,
                        Montant REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS DettesFournisseurs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Fournisseur TEXT NOT NULL,
                        Date TEXT NOT NULL,
                        Montant REAL NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS ParametresLicence (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DateExpiration TEXT
                    );", connection);
                command.ExecuteNonQuery();

                // Each ALTER adds a column that older bases may lack; on a base that already has
                // it SQLite rejects the duplicate column and the error is ignored.
                // QuantiteParCasier and EstACredit exist only through these statements, so they
                // must run before the catalogue insert below, which writes QuantiteParCasier.
                try { new SqliteCommand("ALTER TABLE Ventes ADD COLUMN Livreur TEXT;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN StockAlerte REAL DEFAULT 0;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN TypeCasier TEXT;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE ParametresDepot ADD COLUMN Whatsapp TEXT;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE ParametresDepot ADD COLUMN ActiverControleCompte INTEGER DEFAULT 0;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Produits ADD COLUMN QuantiteParCasier INTEGER DEFAULT 1;", connection).ExecuteNonQuery(); } catch { }
                try { new SqliteCommand("ALTER TABLE Commandes ADD COLUMN EstACredit INTEGER DEFAULT 0;", connection).ExecuteNonQuery(); } catch { }

                // One product per crate type that the crate screens know.
                if (remplirParDefaut && (long)new SqliteCommand("SELECT COUNT(*) FROM Produits;", connection).ExecuteScalar()! == 0)
                {
                    // Each entry gives the product name, the crate type label and the units per
                    // crate; the COUNT check above only runs when remplirParDefaut is true,
                    // because of the short-circuit &&.
                    var catalogueBoissons = new (string Nom, string TypeCasier, int QuantiteParCasier)[]
                    {
                        ("Bock", "B12", 12), ("Flag", "B24", 24), ("Castel", "B12 GM", 12),
                        ("Guinness", "B20", 20), ("Fanta", "COCA B16", 16), ("Coca-Cola", "COCA B 24", 24),
                        ("Ivoire", "IVOIRE B12", 12), ("Heineken", "CASIER HEINEKEN VERT", 24),
                        ("Desperados", "CASIER DESPE RHINO ORANGE", 24)
                    };
                    foreach (var produit in catalogueBoissons)
                    {
                        using (var cmdProduit = new SqliteCommand("INSERT INTO Produits (Nom, Stock, PrixVente, StockAlerte, TypeCasier, QuantiteParCasier) VALUES (@nom, 0, 0, 0, @casier, @qte);", connection))
                        {
                            cmdProduit.Parameters.AddWithValue("@nom", produit.Nom);
                            cmdProduit.Parameters.AddWithValue("@casier", produit.TypeCasier);
                            cmdProduit.Parameters.AddWithValue("@qte", produit.QuantiteParCasier);
                            cmdProduit.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored expiry date, or DateTime.MinValue when the table is empty, the value
        /// is NULL or doesn't parse, or any error occurs. The table is created first so the read
        /// works on a base that never had a licence. With LIMIT 1 and no ORDER BY the query alone
        /// doesn't decide which row is read if several exist; EnregistrerNouvelleDateExpiration
        /// keeps just one.
        /// </summary>
        public static DateTime ObtenirDateExpiration()
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    var cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS ParametresLicence (Id INTEGER PRIMARY KEY AUTOINCREMENT, DateExpiration TEXT);", conn);
                    cmd.ExecuteNonQuery();

                    var cmdRead = new SqliteCommand("SELECT DateExpiration FROM ParametresLicence LIMIT 1;", conn);
                    object? result = cmdRead.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        if (DateTime.TryParse(result.ToString(), out DateTime date)) return date;
                    }
                }
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Compares calendar days only, so the licence is still valid on the stored day and expired
        /// from the next one; when no date can be read, MinValue makes this return true.
        /// </summary>
        public static bool VerifierSiLicenceExpiree()
        {
            DateTime dateLimite = ObtenirDateExpiration();
            return DateTime.Now.Date > dateLimite.Date;
        }

        /// <summary>
        /// Replaces every licence row with a single one holding the date as yyyy-MM-dd, dropping
        /// the time of day; any failure is ignored, so the caller gets no sign that nothing was
        /// saved.
        /// </summary>
        public static void EnregistrerNouvelleDateExpiration(DateTime nouvelleDate)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    new SqliteCommand("CREATE TABLE IF NOT EXISTS ParametresLicence (Id INTEGER PRIMARY KEY AUTOINCREMENT, DateExpiration TEXT);", conn).ExecuteNonQuery();
                    new SqliteCommand("DELETE FROM ParametresLicence;", conn).ExecuteNonQuery();
                    using (var cmd = new SqliteCommand("INSERT INTO ParametresLicence (DateExpiration) VALUES (@d);", conn))
                    {
                        cmd.Parameters.AddWithValue("@d", nouvelleDate.ToString("yyyy-MM-dd"));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
    }
}
