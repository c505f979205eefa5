/*
 * Tests that a security attribute on a table class adds a join and a WHERE condition to the
 * SELECT, UPDATE and DELETE statements the table generates. ClientsAvecCommandeAttribute provides
 * those fragments: an inner join on the client ids found in COMMANDE, and a city test on the table
 * alias. ClientLyonTable carries the attribute for Lyon. The checks read rows back through a plain
 * ClientTable, which has no attribute and so sees every row. ClientSansSecuriteTable shows the
 * error raised when the secured select is called on a class without the attribute.
 */
using System;
using System.Linq;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Attribut de sécurité d'un appelant : seuls les clients d'une ville qui ont passé une commande
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ClientsAvecCommandeAttribute : Attribute, IACDAttributSecurite
    {
        private readonly string sVille;

        public ClientsAvecCommandeAttribute(string sVille)
        {
            this.sVille = sVille;
        }

        /// <summary>
        /// The join is keyed on shema.sNomAlias, so it follows whatever alias the generated query
        /// gives the table. DISTINCT keeps a client with several orders, such as Alice, from
        /// appearing more than once.
        /// </summary>
        public string getJointureSecurite(BRIDATOBddCnx cnx, BRIDATOAttributTableBdd shema) =>
            " INNER JOIN (SELECT DISTINCT CLI_ID FROM COMMANDE) AS SECU ON SECU.CLI_ID=" + shema.sNomAlias + ".CLI_ID";

        /// <summary>
        /// The city is quoted through a BRIDATOChaineSQL on the same connection, not pasted into
        /// the SQL as raw text.
        /// </summary>
        public string getWhereSecurite(BRIDATOBddCnx cnx, BRIDATOAttributTableBdd shema) => shema.sNomAlias + ".CLI_VILLE=" + new BRIDATOChaineSQL(cnx).Quote(sVille);

        public string[] getTablesJointureSecurite(BRIDATOBddCnx cnx) => new[] { "COMMANDE" };
    }

    [ClientsAvecCommande("Lyon")]
    public class ClientLyonTable : ClientTable
    {
        public ClientLyonTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }
    }

    public class ClientSansSecuriteTable : ClientTable
    {
        public ClientSansSecuriteTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        public int selectAvecSecurite() => SQLSelectEnregistrementsAvecSecurite();
    }

    public class BRIDATOTableSecuriteTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly MariaDBFixture bdd;
        private readonly BRIDATOBddMySQLCnx cnx;

        public BRIDATOTableSecuriteTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.Execute(TablesDeTest.Creation);
            cnx = bdd.Connecte();
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }

        private string[] clients() => new ClientTable(cnx).enregistrements.Select(a => a.sNom + "/" + a.sVille).ToArray();

        [Fact]
        public void Securite_JointureEtConditionSurSelectUpdateEtDelete()
        {
            ClientEnr[] c = new ClientTable(cnx).SauvegardeEnregistrements(new[]
            {
                new ClientEnr { sNom = "Alice", sVille = "Lyon" }, new ClientEnr { sNom = "Bob", sVille = "Paris" },
                new ClientEnr { sNom = "Carla", sVille = "Lyon" }, new ClientEnr { sNom = "Denis", sVille = "Lyon" }
            });
            new CommandeTable(cnx).SauvegardeEnregistrements(new[]
            {
                new CommandeEnr { sLibelle = "Vélo", client = c[0] }, new CommandeEnr { sLibelle = "Pneu", client = c[0] },
                new CommandeEnr { sLibelle = "Selle", client = c[1] }, new CommandeEnr { sLibelle = "Guidon", client = c[3] }
            });

            // Only Alice and Denis are in Lyon and have an order. Bob has an order but lives in
            // Paris; Carla lives in Lyon but has no order.
            Assert.Equal(new[] { "Alice", "Denis" }, new ClientLyonTable(cnx).enregistrements.Select(a => a.sNom));
            // Reading Bob by his key still goes through the filter, so the result is null.
            Assert.Null(new ClientLyonTable(cnx).SelectUnEnregistrement(c[1].idId));

            // The security filter and the caller's condition both apply: Denis fails the
            // condition, Bob and Carla fail the security filter, so only Alice changes.
            new ClientLyonTable(cnx).UpdateEnregistrements("CLI_VILLE", "'Lyon 2'", "CLIENT.CLI_NOM<>'Denis'");
            Assert.Equal(new[] { "Alice/Lyon 2", "Bob/Paris", "Carla/Lyon", "Denis/Lyon" }, clients());

            // The condition matches everyone, but only Denis still passes the filter, because
            // Alice's city is now "Lyon 2".
            new ClientLyonTable(cnx).DeleteEnregistrements("CLIENT.CLI_ID>0");
            Assert.Equal(new[] { "Alice/Lyon 2", "Bob/Paris", "Carla/Lyon" }, clients());

            // The message names the table type, so it is built from typeof of the class.
            Assert.Equal("Erreur description type " + typeof(ClientSansSecuriteTable) + " aucun attribut BRIDATOAttributSecurite trouvé.",
                Assert.Throws<BRIDATOException>(() => new ClientSansSecuriteTable(cnx).selectAvecSecurite()).Message);
        }

        [Fact]
        public void Securite_SuppressionSansCondition()
        {
            ClientEnr[] c = new ClientTable(cnx).SauvegardeEnregistrements(new[]
            {
                new ClientEnr { sNom = "Alice", sVille = "Lyon" }, new ClientEnr { sNom = "Bob", sVille = "Lyon" }, new ClientEnr { sNom = "Carla", sVille = "Paris" }
            });
            new CommandeTable(cnx).SauvegardeEnregistrements(new[] { new CommandeEnr { sLibelle = "Vélo", client = c[0] }, new CommandeEnr { sLibelle = "Selle", client = c[2] } });

            // An empty condition is still limited by the filter: only Alice is deleted. Bob has no
            // order, and Carla's order does not help because she lives in Paris.
            new ClientLyonTable(cnx).DeleteEnregistrements("");
            Assert.Equal(new[] { "Bob/Lyon", "Carla/Paris" }, clients());
        }
    }
}
