using BRIDATO.SQL;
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
            var auth = Assert.Throws<BRIDATOBddMySQLCnx.BRIDATOMySQLAuthentificationException>(
                () => new BRIDATOBddMySQLCnx().Connect("root", "faux", "127.0.0.1:3306", bdd.sNomBase));
            Assert.Equal("Connexion impossible, authentification invalide.", auth.Message);

            var baseInconnue = Assert.Throws<BRIDATOBddMySQLCnx.BRIDATOMySQLException>(
                () => new BRIDATOBddMySQLCnx().Connect("root", "", "127.0.0.1:3306", bdd.sNomBase + "_inconnue"));
            Assert.Equal(1049, baseInconnue.CodeErreurSQL);
        }
    }
}
