/*
 * Tests the protected SQL helpers of BRIDATOTable and the AzUUID identifier allocator against a
 * MariaDB database set up for the test class. CnxPlage gives a connection the server identifier
 * range 1000 to 1999 before it connects. ClientOutilsTable re-exposes protected members as public
 * one-line wrappers so the tests can call them directly. Each test instance reloads the library
 * schema, recreates the test tables, drops CLIENT_ARCHIVE, empties AZUUID_COMPTEUR and redefines
 * CLIENTS_DE before opening its own connection, so every Fact starts from empty tables and fresh
 * counters.
 */
using System;
using System.Linq;
using BRIDATO.SQL;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Connexion d'un appelant à qui le serveur a donné la plage d'identifiants 1000 à 1999
    /// </summary>
    public class CnxPlage : BRIDATOBddMySQLCnx
    {
        public CnxPlage()
        {
            // The range is set in the constructor, before Connect, so every getAzUUID call below
            // draws identifiers starting at 1000.
            protected_iIdServeurMin = 1000;
            protected_iIdServeurMax = 1999;
        }
    }

    /// <summary>
    /// Table des clients dont les outils (protégés) sont ouverts aux tests
    /// </summary>
    public class ClientOutilsTable : ClientTable
    {
        public ClientOutilsTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        public void commande(string sRequete) => ExecuteCommandSQL(sRequete);
        public object[][] fonction(string sNom, params object[] parametres) => ExecuteFunctionSQL(sNom, parametres);
        public object[][] procedure(string sNom, params object[] parametres) => ExecuteProcedureSQL(sNom, parametres);
        public string moteur() => getEngine();
        public bool existe() => Exists();
        public void prepare(string sTable) => prepareblob(sTable);
    }

    public class BRIDATOTableOutilsTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly MariaDBFixture bdd;
        private readonly CnxPlage cnx = new CnxPlage();

        public BRIDATOTableOutilsTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.ChargeSchema();
            // Emptying AZUUID_COMPTEUR resets every counter, so the expected 1000 and 1001 values
            // hold whatever order the Facts run in.
            bdd.Execute(TablesDeTest.Creation + "DROP TABLE IF EXISTS CLIENT_ARCHIVE; DELETE FROM AZUUID_COMPTEUR;" +
                "DROP PROCEDURE IF EXISTS CLIENTS_DE; CREATE PROCEDURE CLIENTS_DE(IN psVille varchar(50)) SELECT CLI_NOM, CLI_ID FROM CLIENT WHERE CLI_VILLE = psVille ORDER BY CLI_NOM");
            cnx.Connect(MariaDBFixture.Utilisateur, MariaDBFixture.MotDePasse, MariaDBFixture.Serveur, bdd.sNomBase);
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }

        [Fact]
        public void OutilsDeLaTable_CommandeFonctionProcedureMoteurExistenceChecksum()
        {
            ClientOutilsTable table = new ClientOutilsTable(cnx);
            // The checksum is taken while CLIENT is still empty, so it can be compared with the
            // checksum after the insert.
            string sChecksumVide = table.getChecksum();

            table.commande("INSERT INTO CLIENT (CLI_NOM, CLI_VILLE) VALUES ('Bob', 'Lyon'), ('Alice', 'Lyon'), ('Carla', 'Paris')");

            // CLIENTS_DE keeps only Lyon and sorts by name, so Carla (Paris) is left out and Alice
            // comes before Bob; only column 0, CLI_NOM, is compared.
            Assert.Equal(new[] { "Alice", "Bob" }, table.procedure("CLIENTS_DE", "Lyon").Select(a => a[0]));
            // A built-in SQL function also works here: CONCAT('Lyon', '-', 3) returns one row
            // holding the single cell "Lyon-3".
            Assert.Equal(new object[] { "Lyon-3" }, table.fonction("CONCAT", "Lyon", "-", 3).Single());
            Assert.Equal("InnoDB", table.moteur());
            Assert.True(table.existe());
            Assert.NotEqual(sChecksumVide, table.getChecksum());
            Assert.Matches("^[0-9]+$", table.getChecksum());
            // After the table is dropped outside the library, the same instance reports false, so
            // existe() checks the server on each call.
            bdd.Execute("DROP TABLE CLIENT");
            Assert.False(table.existe());
        }

        [Fact]
        public void FonctionEtProcedureSansParametre()
        {
            bdd.Execute("DROP FUNCTION IF EXISTS NB_CLIENTS; CREATE FUNCTION NB_CLIENTS() RETURNS int RETURN (SELECT COUNT(*) FROM CLIENT);" +
                "DROP PROCEDURE IF EXISTS CLIENTS_TOUS; CREATE PROCEDURE CLIENTS_TOUS() SELECT CLI_NOM FROM CLIENT ORDER BY CLI_NOM");
            ClientOutilsTable table = new ClientOutilsTable(cnx);
            table.commande("INSERT INTO CLIENT (CLI_NOM) VALUES ('Bob'), ('Alice')");

            Assert.Equal(new object[] { 2 }, table.fonction("NB_CLIENTS").Single());
            // Passing null as the params array covers a procedure that takes no arguments.
            Assert.Equal(new[] { "Alice", "Bob" }, table.procedure("CLIENTS_TOUS", null).Select(a => a[0]));
        }

        [Fact]
        public void Prepareblob_CreeLaTableDepuisLeModeleEtLaPrend()
        {
            ClientOutilsTable table = new ClientOutilsTable(cnx);
            // CLIENT_ARCHIVE was dropped in the constructor, so prepare has to create it from the
            // CLIENT model; the save then lands there and CLIENT stays empty.
            table.prepare("CLIENT_ARCHIVE");
            table.SauvegardeEnregistrement(new ClientEnr { sNom = "Alice" });

            Assert.Equal("Alice", bdd.Execute("SELECT CLI_NOM FROM CLIENT_ARCHIVE"));
            Assert.Equal(0L, bdd.Execute("SELECT COUNT(*) FROM CLIENT"));
        }

        [Fact]
        public void AzUUID_IdentifiantsSuivantsDansLaPlageDuServeur()
        {
            // Trace: the two CLIENT requests get 1000 and then 1001. The first COMMANDE request
            // also gets 1000, because each name has its own counter. The next COMMANDE request,
            // made through the connection, gets 1010, so the second argument sets the size of the
            // block each call takes.
            Assert.Equal(new long[] { 1000, 1001, 1000, 1010 }, new[]
            {
                new ClientTable(cnx).getAzUUID(), new ClientTable(cnx).getAzUUID(), new ClientTable(cnx).getAzUUID("COMMANDE", 10), cnx.getAzUUID("COMMANDE", 10)
            });
            // Calling the AZUUID SQL function directly with PAYS, 1500, 1501 and 1 on a fresh
            // counter returns 1500 as a single cell.
            Assert.Equal(1500L, new ClientOutilsTable(cnx).fonction("AZUUID", "PAYS", 1500, 1501, 1).Single().Single());
        }
    }
}
