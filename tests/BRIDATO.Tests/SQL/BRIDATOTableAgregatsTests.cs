/*
 * Checks the aggregate helpers of BRIDATOTable on five clients spread over three cities.
 * ClientAgregatsTable makes the protected SQLCompte, SQLMaximum, SQLMinimum, SQLSomme, SQLMoyenne
 * and SQLDistinct callable. The constructor recreates the tables for each test and saves the five
 * clients in one batch. The expected values assume the batch gets consecutive ids from that of the
 * first client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRIDATO.SQL;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Table des clients dont les agrégats (protégés) sont ouverts aux tests
    /// </summary>
    public class ClientAgregatsTable : ClientTable
    {
        public ClientAgregatsTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        /// <summary>
        /// Results come in the order count, max, min, sum, average; an empty condition covers the
        /// whole table.
        /// </summary>
        public decimal[] simples(string sRubrique, string sCondition = "") => new[]
        {
            SQLCompte(sCondition), SQLMaximum(sRubrique, sCondition), SQLMinimum(sRubrique, sCondition), SQLSomme(sRubrique, sCondition), SQLMoyenne(sRubrique, sCondition)
        };

        /// <summary>
        /// Each dictionary maps the grouped values (one city per string[]) to the aggregate; the
        /// average alone leaves out Zoé.
        /// </summary>
        public Dictionary<string[], decimal>[] parVille(string sRubrique) => new[]
        {
            SQLCompte(new[] { "CLIENT.CLI_VILLE" }), SQLMaximum(sRubrique, new[] { "CLIENT.CLI_VILLE" }), SQLMinimum(sRubrique, new[] { "CLIENT.CLI_VILLE" }),
            SQLSomme(sRubrique, new[] { "CLIENT.CLI_VILLE" }), SQLMoyenne(sRubrique, new[] { "CLIENT.CLI_VILLE" }, "CLIENT.CLI_NOM<>'Zoé'")
        };

        public object[][] distinct(string[] rubriques, string sCondition, string sOrderBy, bool bAvecJointures) => SQLDistinct(rubriques, sCondition, sOrderBy, bAvecJointures);
    }

    public class BRIDATOTableAgregatsTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly BRIDATOBddMySQLCnx cnx;
        private readonly long id;

        public BRIDATOTableAgregatsTests(MariaDBFixture bdd)
        {
            bdd.Execute(TablesDeTest.Creation);
            cnx = bdd.Connecte();
            ClientEnr[] clients = new ClientTable(cnx).SauvegardeEnregistrements(new[]
            {
                new ClientEnr { sNom = "Alice", sVille = "Lyon" }, new ClientEnr { sNom = "Bob", sVille = "Paris" },
                new ClientEnr { sNom = "Carla", sVille = "Lyon" }, new ClientEnr { sNom = "Denis", sVille = "Nantes" },
                new ClientEnr { sNom = "Zoé", sVille = "Nantes" }
            });
            // Ids are assumed to be Alice id, Bob id+1, Carla id+2, Denis id+3, Zoé id+4.
            id = clients[0].idId;
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }

        [Fact]
        public void Agregats_SimplesEtParRegroupement()
        {
            ClientAgregatsTable table = new ClientAgregatsTable(cnx);

            // Over all rows: max id+4, min id, sum 5*id+(0+1+2+3+4) = 5*id+10, average (5*id+10)/5
            // = id+2.
            Assert.Equal(new decimal[] { 5, id + 4, id, 5 * id + 10, id + 2 }, table.simples("CLI_ID"));
            // Lyon holds Alice (id) and Carla (id+2): sum 2*id+2, average id+1.
            Assert.Equal(new decimal[] { 2, id + 2, id, 2 * id + 2, id + 1 }, table.simples("CLI_ID", "CLIENT.CLI_VILLE='Lyon'"));

            // Nantes holds Denis (id+3) and Zoé (id+4): sum 2*id+7, while its average without Zoé
            // is id+3; the expected strings assume the groups come back in city order, and "0.###"
            // drops zeros after the decimal point.
            Assert.Equal(new[]
            {
                "Lyon=2 Nantes=2 Paris=1",
                $"Lyon={id + 2} Nantes={id + 4} Paris={id + 1}",
                $"Lyon={id} Nantes={id + 3} Paris={id + 1}",
                $"Lyon={2 * id + 2} Nantes={2 * id + 7} Paris={id + 1}",
                $"Lyon={id + 1} Nantes={id + 3} Paris={id + 1}"
            }, table.parVille("CLIENT.CLI_ID").Select(a => string.Join(" ", a.Select(b => b.Key.Single() + "=" + b.Value.ToString("0.###", CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void Distinct_TrieEtFiltre()
        {
            ClientAgregatsTable table = new ClientAgregatsTable(cnx);

            // DISTINCT on the unqualified column with a descending sort, no joins.
            Assert.Equal(new[] { "Paris", "Nantes", "Lyon" }, table.distinct(new[] { "CLI_VILLE" }, "", "CLI_VILLE DESC", false).Select(a => a.Single()));
            // Only Carla's name ends in 'a', so Lyon alone remains; with joins on, the column is
            // qualified by its table.
            Assert.Equal(new[] { "Lyon" }, table.distinct(new[] { "CLIENT.CLI_VILLE" }, "CLIENT.CLI_NOM LIKE '%a'", "", true).Select(a => a.Single()));
        }
    }
}
