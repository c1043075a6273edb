/*
 * Exercises DatabaseHelper against real base files in its data folder: depot naming and its
 * companion file, catalogue cloning and emptying, the factory reset, licence expiry and what
 * InitialiserDatabase adds. Each test switches the static NomDepotActuel, and BaseNeuve gives that
 * depot an empty file first, so the tests share this static state and the folder.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace RenvoNor.Tests
{
    public class DatabaseHelperTests
    {
        /// <summary>
        /// The folder of the current base file, where the depot bases and dernier_depot.txt sit.
        /// </summary>
        private static string DossierDonnees => Path.GetDirectoryName(DatabaseHelper.GetDbFilePath())!;

        /// <summary>
        /// Makes the named depot current on a base file that does not exist yet.
        /// </summary>
        private static void BaseNeuve(string nomDepot)
        {
            // Pools are cleared before the delete so that no pooled connection keeps the file
            // open; File.Delete does nothing when the file is absent.
            DatabaseHelper.NomDepotActuel = nomDepot;
            SqliteConnection.ClearAllPools();
            File.Delete(DatabaseHelper.GetDbFilePath());
        }

        private static object? Scalaire(string sql)
        {
            // Each call opens its own connection on the current depot, so switching NomDepotActuel
            // retargets every later call.
            using var conn = DatabaseHelper.GetConnection();
            conn.Open();
            using var cmd = new SqliteCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// The table name is spliced into the SQL, so only the fixed names used in these tests go
        /// through it.
        /// </summary>
        private static long Compter(string table) => (long)Scalaire($"SELECT COUNT(*) FROM {table};")!;

        [Fact]
        public void NomDepot_EstNormaliseEtMemoriseDansLeFichierCompagnon()
        {
            // The setter trims the name, lowercases it and replaces the space with an underscore,
            // and GetDbFilePath applies the same normalisation to a name it is given.
            DatabaseHelper.NomDepotActuel = "Depot Nord ";

            Assert.Equal("depot_nord", DatabaseHelper.NomDepotActuel);
            Assert.Equal(Path.Combine(DossierDonnees, "zenbetor_depot_depot_nord.db"), DatabaseHelper.GetDbFilePath());
            Assert.Equal(DatabaseHelper.GetDbFilePath(), DatabaseHelper.GetDbFilePath(" Depot NORD"));
            // Setting the name also writes it to dernier_depot.txt beside the bases.
            Assert.Equal("depot_nord", File.ReadAllText(Path.Combine(DossierDonnees, "dernier_depot.txt")));

            // A blank name falls back to depot_1.
            DatabaseHelper.NomDepotActuel = "  ";
            Assert.Equal("depot_1", DatabaseHelper.NomDepotActuel);
        }

        [Fact]
        public void Cloner_GardeLeCatalogueAStockZeroEtVideLesMouvements()
        {
            // The source gets one row in each table, then the target starts from an empty file and
            // is current while the clone runs.
            BaseNeuve("source");
            DatabaseHelper.InitialiserDatabase();
            Scalaire(@"
                INSERT INTO Produits (Nom, Stock, PrixVente) VALUES ('Bock', 40, 500);
                INSERT INTO Fournisseurs (Nom) VALUES ('Brasserie');
                INSERT INTO TarifsFournisseurs (FournisseurId, ProduitId, Tarif) VALUES (1, 1, 400);
                INSERT INTO Ventes (Client, Date, MontantTotal) VALUES ('Awa', '2026-01-05', 1000);
                INSERT INTO LignesVente (VenteId, ProduitId, Quantite, PrixUnitaire, Montant) VALUES (1, 1, 2, 500, 1000);
                INSERT INTO Commandes (FournisseurId, Date, MontantTotal) VALUES (1, '2026-01-05', 4000);
                INSERT INTO Transactions (Type, Montant, Date) VALUES ('VENTE', 1000, '2026-01-05 10:00:00');");
            BaseNeuve("copie");

            DatabaseHelper.ClonerCatalogueVersNouveauDepot("source", "copie");

            // Stock is read back as a double, hence 0.0.
            Assert.Equal(0.0, Scalaire("SELECT Stock FROM Produits WHERE Nom = 'Bock';"));
            Assert.Equal(1, Compter("Fournisseurs"));
            Assert.Equal(1, Compter("TarifsFournisseurs"));
            foreach (string table in new[] { "Ventes", "LignesVente", "Commandes", "Transactions" })
                Assert.Equal(0, Compter(table));
            // Switching back shows that the source kept its stock.
            DatabaseHelper.NomDepotActuel = "source";
            Assert.Equal(40.0, Scalaire("SELECT Stock FROM Produits WHERE Nom = 'Bock';"));

            // With no source base, nothing is created.
            DatabaseHelper.ClonerCatalogueVersNouveauDepot("absent", "cible_sans_source");
            Assert.False(File.Exists(DatabaseHelper.GetDbFilePath("cible_sans_source")));
        }

        [Fact]
        public void ViderCatalogue_VideProduitsFournisseursEtTarifsSeulement()
        {
            BaseNeuve("vider");
            DatabaseHelper.InitialiserDatabase();
            Scalaire(@"
                INSERT INTO Produits (Nom, Stock, PrixVente) VALUES ('Flag', 10, 600);
                INSERT INTO Fournisseurs (Nom) VALUES ('Brasserie');
                INSERT INTO TarifsFournisseurs (FournisseurId, ProduitId, Tarif) VALUES (1, 1, 450);
                INSERT INTO Ventes (Client, Date, MontantTotal) VALUES ('Awa', '2026-01-05', 600);
                INSERT INTO Clients (Nom) VALUES ('Awa');");

            DatabaseHelper.ViderCatalogueDepotActuel();

            Assert.Equal(0, Compter("Produits"));
            Assert.Equal(0, Compter("Fournisseurs"));
            Assert.Equal(0, Compter("TarifsFournisseurs"));
            Assert.Equal(1, Compter("Ventes"));
            Assert.Equal(1, Compter("Clients"));
        }

        [Fact]
        public void ModeUsine_EffaceToutSaufLaDateDExpirationEtRevientSurDepot1()
        {
            // Two depots hold data and an expiry date is set before the reset.
            BaseNeuve("depot_1");
            DatabaseHelper.InitialiserDatabase();
            Scalaire("INSERT INTO Produits (Nom, Stock, PrixVente) VALUES ('Bock', 5, 500);");
            BaseNeuve("annexe");
            DatabaseHelper.InitialiserDatabase();
            Scalaire("INSERT INTO Clients (Nom) VALUES ('Awa');");
            DatabaseHelper.EnregistrerNouvelleDateExpiration(new DateTime(2031, 5, 20));

            DatabaseHelper.ReinitialiserModeUsineTotal();

            Assert.Equal("depot_1", DatabaseHelper.NomDepotActuel);
            // After the reset the folder holds a single .db file, the depot_1 base, and it is
            // empty.
            Assert.Equal(new[] { DatabaseHelper.GetDbFilePath() }, Directory.GetFiles(DossierDonnees, "*.db"));
            Assert.Equal(0, Compter("Produits"));
            Assert.Equal(0, Compter("Clients"));
            // The expiry date still reads back after every depot base was removed and recreated.
            Assert.Equal(new DateTime(2031, 5, 20), DatabaseHelper.ObtenirDateExpiration());
        }

        [Fact]
        public void Licence_ExpireLeLendemainDeSaDateEtSansDate()
        {
            BaseNeuve("licence");
            DatabaseHelper.InitialiserDatabase();
            // A new base has no date; it reads as DateTime.MinValue and counts as expired.
            Assert.Equal(DateTime.MinValue, DatabaseHelper.ObtenirDateExpiration());
            Assert.True(DatabaseHelper.VerifierSiLicenceExpiree());

            DatabaseHelper.EnregistrerNouvelleDateExpiration(new DateTime(2030, 1, 31));
            Assert.Equal(new DateTime(2030, 1, 31), DatabaseHelper.ObtenirDateExpiration());

            // The expiry day itself still passes, and only the following day fails.
            DatabaseHelper.EnregistrerNouvelleDateExpiration(DateTime.Today);
            Assert.False(DatabaseHelper.VerifierSiLicenceExpiree());
            DatabaseHelper.EnregistrerNouvelleDateExpiration(DateTime.Today.AddDays(-1));
            Assert.True(DatabaseHelper.VerifierSiLicenceExpiree());
        }

        [Fact]
        public void Initialiser_AjouteEstACreditAuxCommandes()
        {
            // The credit suppliers page reads c.EstACredit on a base whose Commandes page was
            // never opened.
            BaseNeuve("credit");
            DatabaseHelper.InitialiserDatabase();
            Scalaire("INSERT INTO Commandes (FournisseurId, Date, MontantTotal) VALUES (1, '2026-01-05', 4000);");

            // A row inserted without EstACredit gets 0, read back as a long.
            Assert.Equal(0L, Scalaire("SELECT c.EstACredit FROM Commandes c;"));
        }

        [Fact]
        public void CatalogueParDefaut_RemplitUneBaseSansProduitUneSeuleFois()
        {
            BaseNeuve("boissons");
            // The two calls with the option show that the default catalogue is added only once.
            DatabaseHelper.InitialiserDatabase(true);
            DatabaseHelper.InitialiserDatabase(true);

            var attendus = new[]
            {
                "Bock|B12|12", "Flag|B24|24", "Castel|B12 GM|12", "Guinness|B20|20", "Fanta|COCA B16|16",
                "Coca-Cola|COCA B 24|24", "Ivoire|IVOIRE B12|12", "Heineken|CASIER HEINEKEN VERT|24",
                "Desperados|CASIER DESPE RHINO ORANGE|24"
            };
            Assert.Equal(string.Join(";", attendus),
                Scalaire("SELECT group_concat(Nom || '|' || TypeCasier || '|' || QuantiteParCasier, ';') FROM (SELECT * FROM Produits ORDER BY Id);"));
            // The default products start with no stock, no price and no alert threshold.
            Assert.Equal(0L, Scalaire("SELECT COUNT(*) FROM Produits WHERE Stock != 0 OR PrixVente != 0 OR StockAlerte != 0;"));

            // A base that already has products, or a call without the option, gets nothing.
            BaseNeuve("gaz");
            DatabaseHelper.InitialiserDatabase();
            Assert.Equal(0, Compter("Produits"));
            Scalaire("INSERT INTO Produits (Nom, Stock, PrixVente) VALUES ('Bouteille 12 kg', 3, 6500);");
            // The option adds nothing to a base that already has a product.
            DatabaseHelper.InitialiserDatabase(true);
            Assert.Equal(1, Compter("Produits"));
        }
    }
}
