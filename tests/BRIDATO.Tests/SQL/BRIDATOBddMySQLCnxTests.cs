/*
 * Integration tests of BRIDATOBddMySQLCnx against the MariaDB server and database given by the
 * MariaDBFixture shared across the class, reached as root with an empty password. Each test opens
 * its own connection objects, either with Connect or through bdd.Connecte. Results are checked
 * against queries run directly with bdd.Execute, or with MySqlCommand on the wrapper's own
 * mySQlCnx. Tables, parameters and logins live in the shared database, so the table test drops
 * leftovers before creating its own, and the user test drops its login in a finally block.
 */
using System;
using System.Net;
using System.Net.Sockets;
using BRIDATO.SQL;
using MySqlConnector;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    public class BRIDATOBddMySQLCnxTests : IClassFixture<MariaDBFixture>
    {
        private readonly MariaDBFixture bdd;

        public BRIDATOBddMySQLCnxTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
        }

        [Fact]
        public void Connect_IsConnecte_Deconnect()
        {
            BRIDATOBddMySQLCnx cnx = new BRIDATOBddMySQLCnx();

            // The server is passed as a single "host:port" string, and the test expects the port
            // to be read back from it as the int 3306.
            Assert.True(cnx.Connect("root", "", "127.0.0.1:3306", bdd.sNomBase));
            Assert.True(cnx.isConnecte());
            Assert.Equal(bdd.sNomBase, cnx.database);
            Assert.Equal(3306, cnx.port);

            cnx.Deconnect();
            Assert.False(cnx.isConnecte());
        }

        [Fact]
        public void Connect_MauvaisMotDePasseOuBaseInconnue_LeveSonException()
        {
            // A wrong password must raise the authentication exception with its fixed message. An
            // unknown database must raise the general exception carrying the server error code,
            // 1049 being MariaDB's unknown-database error.
            var auth = Assert.Throws<BRIDATOBddMySQLCnx.BRIDATOMySQLAuthentificationException>(
                () => new BRIDATOBddMySQLCnx().Connect("root", "faux", "127.0.0.1:3306", bdd.sNomBase));
            Assert.Equal("Connexion impossible, authentification invalide.", auth.Message);

            var baseInconnue = Assert.Throws<BRIDATOBddMySQLCnx.BRIDATOMySQLException>(
                () => new BRIDATOBddMySQLCnx().Connect("root", "", "127.0.0.1:3306", bdd.sNomBase + "_inconnue"));
            Assert.Equal(1049, baseInconnue.CodeErreurSQL);
        }

        [Fact]
        public void Outils_VariablesVersionDateIdentifiantEtNouvelUtilisateur()
        {
            bdd.ChargeSchema();
            // Sets VERSION_BASE to 10500, which RecupererVersionBase(true) must then return as an
            // int.
            bdd.Execute("REPLACE INTO parametre VALUES ('VERSION', 'VERSION_BASE', '10500')");
            BRIDATOBddMySQLCnx cnx = bdd.Connecte();
            // An 8-hex-character random suffix keeps logins from different runs apart, for example
            // bridato_t4_3fa2c1d0.
            string sLogin = "bridato_t4_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // getVariable is expected to give the value in lower case, hence the ToLower on
                // the direct @@version query.
                Assert.Equal(bdd.Execute("SELECT @@version").ToString().ToLower(), cnx.getVariable("version"));
                cnx.setVariable("wait_timeout", "1234");
                Assert.Equal("1234", cnx.getVariable("wait_timeout"));
                // Reading @@wait_timeout through mySQlCnx checks that setVariable changed the
                // session on the server, not only a value held by the wrapper.
                Assert.Equal(1234UL, Convert.ToUInt64(new MySqlCommand("SELECT @@wait_timeout", cnx.mySQlCnx).ExecuteScalar()));
                Assert.Equal(10500, cnx.RecupererVersionBase(true));
                // Assumes the server clock is within one minute of the local clock.
                Assert.InRange(cnx.getDateHeureServer(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.Equal(Convert.ToInt64(new MySqlCommand("SELECT CONNECTION_ID()", cnx.mySQlCnx).ExecuteScalar()), cnx.getIdConnection());

                cnx.creerUtilisateur(sLogin, "Secret");
                BRIDATOBddMySQLCnx cnxNouvel = new BRIDATOBddMySQLCnx();
                // The login was created with "Secret" but connects with "secret", so the test
                // expects the password to be accepted in this lower-case form.
                Assert.True(cnxNouvel.Connect(sLogin, "secret", MariaDBFixture.Serveur, bdd.sNomBase));
                Assert.Equal(sLogin, cnxNouvel.user);
                cnxNouvel.Deconnect();
            }
            finally
            {
                cnx.Deconnect();
                // IF EXISTS over four host forms lets the cleanup succeed whichever of these
                // accounts were actually created.
                bdd.Execute($"DROP USER IF EXISTS '{sLogin}'@'localhost', '{sLogin}'@'%', '{sLogin}'@'127.0.0.1', '{sLogin}'@'::1'");
            }
            // After Deconnect, getIdConnection is expected to give 0.
            Assert.Equal(0, cnx.getIdConnection());
        }

        [Fact]
        public void Accessibilite_ServeurOuvertOuPortFerme()
        {
            // Binding port 0 makes the system pick a free port, which is then released so that
            // isAccessible finds nothing listening on it.
            TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int iPortLibre = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();

            Assert.True(BRIDATOBddMySQLCnx.isAccessible(MariaDBFixture.Serveur));
            Assert.False(BRIDATOBddMySQLCnx.isAccessible("127.0.0.1:" + iPortLibre));
        }

        [Fact]
        public void ConnexionsEnAttente_SupprimeesDuPool()
        {
            BRIDATOBddMySQLCnx cnx = bdd.Connecte();
            long idPremiere = cnx.getIdConnection();
            cnx.Deconnect();
            cnx = bdd.Connecte();
            // Deconnect leaves the physical connection pooled, so the next connection reuses the
            // same server connection id.
            Assert.Equal(idPremiere, cnx.getIdConnection());

            cnx.Deconnect();
            cnx.SupprimerConnexionEnAttente();
            cnx = bdd.Connecte();
            long idDeuxieme = cnx.getIdConnection();
            // Once SupprimerConnexionEnAttente has cleared this connection's pooled entry, a new
            // connection must get a different id; the static SupprimerConnexionsEnAttente is then
            // checked the same way.
            Assert.NotEqual(idPremiere, idDeuxieme);

            cnx.Deconnect();
            BRIDATOBddMySQLCnx.SupprimerConnexionsEnAttente();
            cnx = bdd.Connecte();
            Assert.NotEqual(idDeuxieme, cnx.getIdConnection());
            cnx.Deconnect();
        }

        [Fact]
        public void OutilsDesTables_ExistenceCopieMoteurVidageRenommageSauvegardes()
        {
            // CLIENTbck, with no underscore, is created so that supprimetableBck can be shown to
            // leave it in place.
            bdd.Execute(TablesDeTest.Creation + "DROP TABLE IF EXISTS CLIENT_COPIE, CLIENT_NOMS, CLIENT_bck, CLIENTbck, CLIENT_OPTIONS; CREATE TABLE CLIENTbck (ID int);" +
                "INSERT INTO CLIENT (CLI_NOM, CLI_VILLE) VALUES ('Alice', 'Lyon'), ('Bob', 'Paris'); CREATE INDEX IDX_NOM ON CLIENT (CLI_NOM);" +
                "ALTER TABLE CLIENT MODIFY CLI_VILLE varchar(50) COMMENT 'ville'");
            BRIDATOBddMySQLCnx cnx = bdd.Connecte();

            // The six checks are gathered in one array so that a failure shows which of them
            // differs.
            Assert.Equal(new[] { true, false, true, false, true, false }, new[]
            {
                cnx.tableexiste("CLIENT"), cnx.tableexiste("ABSENTE"), cnx.champexiste("CLIENT", "CLI_NOM"), cnx.champexiste("CLIENT", "CLI_AGE"),
                cnx.indexexiste("CLIENT", "IDX_NOM", bdd.sNomBase), cnx.indexexiste("CLIENT", "IDX_AUCUN", bdd.sNomBase)
            });

            Assert.True(cnx.creetabledepuismodele("CLIENT", "CLIENT_COPIE") && cnx.creetabledepuismodele("CLIENT", "CLIENT_NOMS"));
            // An empty column list copies every column. Copying only CLI_ID and CLI_NOM leaves
            // CLI_VILLE null, and CONCAT_WS skips nulls, giving "Alice,Bob".
            Assert.True(cnx.copietable("CLIENT", "CLIENT_COPIE", new string[0]) && cnx.copietable("CLIENT", "CLIENT_NOMS", new[] { "CLI_ID", "CLI_NOM" }));
            Assert.Equal("Alice Lyon,Bob Paris", bdd.Execute("SELECT GROUP_CONCAT(CONCAT_WS(' ', CLI_NOM, CLI_VILLE) ORDER BY CLI_ID) FROM CLIENT_COPIE"));
            Assert.Equal("Alice,Bob", bdd.Execute("SELECT GROUP_CONCAT(CONCAT_WS(' ', CLI_NOM, CLI_VILLE) ORDER BY CLI_ID) FROM CLIENT_NOMS"));
            // A table created from the model keeps the model's index IDX_NOM.
            Assert.True(cnx.indexexiste("CLIENT_COPIE", "IDX_NOM", bdd.sNomBase));
            Assert.False(cnx.copietable("CLIENT", "PAYS", new string[0]));
            // Each option is a name and a raw value, so COMMENT carries its own quotes.
            Assert.True(cnx.genererequeteCreatetable("CLIENT_OPTIONS", new[] { new BRIDATODescriptionModele.rubrique { nom = "ID", definition = "int" } }, null,
                new[] { new BRIDATODescriptionModele.option { nom = "ENGINE", valeur = "MyISAM" }, new BRIDATODescriptionModele.option { nom = "COMMENT", valeur = "'essai'" } }));
            Assert.Equal("MyISAM", cnx.getEngine("CLIENT_OPTIONS"));

            Assert.True(cnx.setEngine("CLIENT_COPIE", "MyISAM"));
            Assert.Equal("MyISAM", cnx.getEngine("CLIENT_COPIE"));
            Assert.True(cnx.ViderTable("CLIENT_COPIE"));
            Assert.Equal(0L, bdd.Execute("SELECT COUNT(*) FROM CLIENT_COPIE"));
            // The column comment 'ville' must survive the copy from the model, the engine change
            // and the emptying.
            Assert.Equal("ville", bdd.Execute("SELECT COLUMN_COMMENT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'CLIENT_COPIE' AND COLUMN_NAME = 'CLI_VILLE'"));

            Assert.True(cnx.renameTable("CLIENT_NOMS", "CLIENT_bck"));
            Assert.False(cnx.tableexiste("CLIENT_NOMS"));
            Assert.True(cnx.tableexiste("CLIENT_bck"));
            // supprimetableBck must drop CLIENT_bck and keep CLIENTbck and CLIENT_COPIE.
            cnx.supprimetableBck();
            Assert.False(cnx.tableexiste("CLIENT_bck"));
            Assert.True(cnx.tableexiste("CLIENT_COPIE") && cnx.tableexiste("CLIENTbck"));
            cnx.Deconnect();
        }
    }
}
