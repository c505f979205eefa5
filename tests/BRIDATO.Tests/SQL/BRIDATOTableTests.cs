/*
 * Tests the BRIDATOTable paths for reading, query by example, foreign keys, saving, deleting,
 * updating and SQL events, against a MariaDB database shared by the class. Each test instance
 * recreates the test tables and opens its own connection, which is closed after the Fact, so no
 * rows carry over between Facts. Most checks read through a new ClientTable on the same
 * connection, so each read starts from a fresh table object. ajouteClients seeds rows and
 * nomsEnBase reads the names back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    public class BRIDATOTableTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly MariaDBFixture bdd;
        private readonly BRIDATOBddMySQLCnx cnx;

        public BRIDATOTableTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.Execute(TablesDeTest.Creation);
            cnx = bdd.Connecte();
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }

        /// <summary>
        /// Arguments come in name, city pairs. Each client is saved on its own, and the clients are
        /// returned with their keys in the order given.
        /// </summary>
        private ClientEnr[] ajouteClients(params string[] nomsEtVilles)
        {
            var clients = new List<ClientEnr>();
            for (int i = 0; i < nomsEtVilles.Length; i += 2)
                clients.Add(new ClientTable(cnx).SauvegardeEnregistrement(new ClientEnr { sNom = nomsEtVilles[i], sVille = nomsEtVilles[i + 1] }));
            return clients.ToArray();
        }

        private string[] nomsEnBase()
        {
            return new ClientTable(cnx).enregistrements.Select(a => a.sNom).ToArray();
        }

        [Fact]
        public void Lecture_TousUnParCleParConditionPremier()
        {
            ClientEnr[] clients = ajouteClients("Alice", "Lyon", "Bob", "Paris", "Carla", "Lyon");

            ClientTable table = new ClientTable(cnx);
            // Reading enregistrements on a new table returns every row, here in key order. After
            // recupAll the same instance still holds exactly three rows.
            Assert.Equal(new[] { "Alice", "Bob", "Carla" }, table.enregistrements.Select(a => a.sNom));
            table.recupAll();
            Assert.Equal(3, table.enregistrements.Length);

            ClientEnr bob = new ClientTable(cnx).SelectUnEnregistrement(clients[1].idId);
            Assert.Equal(clients[1].idId, bob.idId);
            Assert.Equal("Paris", bob.sVille);
            // A record read by key is flagged as coming from the database and as unmodified. An
            // unknown key such as 999 returns null, not an exception.
            Assert.True(bob.gestionEnr.bFromBDD);
            Assert.False(bob.gestionEnr.bModifie);
            Assert.Null(new ClientTable(cnx).SelectUnEnregistrement(999L));

            // getClientsDeLaVille sorts by name in descending order, so Carla comes before Alice;
            // with "LIMIT 1" only Carla is left.
            Assert.Equal(new[] { "Carla", "Alice" }, new ClientTable(cnx).getClientsDeLaVille("Lyon").Select(a => a.sNom));
            Assert.Equal(new[] { "Carla" }, new ClientTable(cnx).getClientsDeLaVille("Lyon", "LIMIT 1").Select(a => a.sNom));

            ClientTable lyon = new ClientTable(cnx);
            lyon.getClientsDeLaVille("Lyon");
            // PremierEnregistrementOuNull looks at the set this instance loaded last; when that
            // set is empty, as for Nice, it returns null.
            Assert.Equal("Carla", lyon.PremierEnregistrementOuNull().sNom);
            ClientTable nice = new ClientTable(cnx);
            nice.getClientsDeLaVille("Nice");
            Assert.Null(nice.PremierEnregistrementOuNull());
        }

        [Fact]
        public void RechercheParExemple_FiltreSurLesRubriquesRenseignees()
        {
            ajouteClients("Alice", "Lyon", "Bob", "Paris", "Carla", "Lyon", "Denis", "Nantes");
            ClientTable table = new ClientTable(cnx);

            // Each example record filters only on the fields it sets, and the examples are
            // combined as alternatives. Lyon matches Alice and Carla and the name Bob matches Bob,
            // giving 3 rows; Denis in Nantes matches neither.
            int iNb = table.SQLSelectEnregistrements(new[] { new ClientEnr { sVille = "Lyon" }, new ClientEnr { sNom = "Bob" } });

            Assert.Equal(3, iNb);
            Assert.Equal(new[] { "Alice", "Bob", "Carla" }, table.enregistrements.Select(a => a.sNom));
        }

        [Fact]
        public void RechercheParExemple_RubriqueRemiseANull()
        {
            // The filter is Alice's record read back, with only its city set to null. The single
            // result is Eve, so only the changed field is used as a criterion, and a null value
            // matches a null column.
            ClientEnr filtre = new ClientTable(cnx).SelectUnEnregistrement(ajouteClients("Alice", "Lyon", "Eve", null)[0].idId);
            filtre.sVille = null;
            ClientTable table = new ClientTable(cnx);

            Assert.Equal(1, table.SQLSelectEnregistrements(new[] { filtre }));
            Assert.Equal("Eve", table.enregistrements.Single().sNom);
        }

        [Fact]
        public void Lecture_CleExterne_EnregistrementLieRempliParJointure()
        {
            ClientEnr alice = ajouteClients("Alice", "Lyon")[0];
            new CommandeTable(cnx).SauvegardeEnregistrement(new CommandeEnr { sLibelle = "Vélo", client = alice });
            // COMMANDE.CLI_ID has no constraint, so this order is saved with no client and reads
            // back with a null client.
            new CommandeTable(cnx).SauvegardeEnregistrement(new CommandeEnr { sLibelle = "Sans client" });

            CommandeEnr[] commandes = new CommandeTable(cnx).enregistrements;

            // Execute returns the raw scalar, so both sides are compared as text. This shows that
            // saving the order wrote the linked client's key.
            Assert.Equal(alice.idId.ToString(), bdd.Execute("SELECT CLI_ID FROM COMMANDE WHERE CMD_LIBELLE='Vélo'").ToString());
            Assert.Equal("Vélo", commandes[0].sLibelle);
            Assert.Equal(alice.idId, commandes[0].client.idId);
            // The linked client's name and city come from the join in the same SELECT, and the
            // client is flagged as read from the database.
            Assert.Equal("Alice", commandes[0].client.sNom);
            Assert.Equal("Lyon", commandes[0].client.sVille);
            Assert.True(commandes[0].client.gestionEnr.bFromBDD);
            Assert.Null(commandes[1].client);
        }

        [Fact]
        public void Sauvegarde_InsertionMiseAJourDesModifieesPlusieursEtCleVide()
        {
            ClientTable table = new ClientTable(cnx);
            ClientEnr alice = table.SauvegardeEnregistrement(new ClientEnr { sNom = "Alice", sVille = "Lyon" });
            Assert.True(alice.idId > 0);
            Assert.True(alice.gestionEnr.bFromBDD);

            // seule la rubrique modifiée part : la ville changée entre temps par un autre reste
            ClientEnr lue = new ClientTable(cnx).SelectUnEnregistrement(alice.idId);
            bdd.Execute("UPDATE CLIENT SET CLI_VILLE='Nice'");
            lue.sNom = "Alice B.";
            Assert.True(lue.gestionEnr.isRubriqueModifiee("CLI_NOM"));
            Assert.False(lue.gestionEnr.isRubriqueModifiee("CLI_VILLE"));
            new ClientTable(cnx).SauvegardeEnregistrement(lue);
            // A successful save clears the modified flag on the record that was passed in.
            Assert.False(lue.gestionEnr.bModifie);
            ClientEnr relue = new ClientTable(cnx).SelectUnEnregistrement(alice.idId);
            Assert.Equal("Alice B.", relue.sNom);
            Assert.Equal("Nice", relue.sVille);

            ClientEnr[] deux = new ClientTable(cnx).SauvegardeEnregistrements(new[] { new ClientEnr { sNom = "Bob" }, new ClientEnr { sNom = "Carla" } });
            // A batch save gets consecutive auto_increment keys that follow Alice's key.
            Assert.Equal(new[] { alice.idId + 1, alice.idId + 2 }, deux.Select(a => a.idId));
            Assert.Equal(new[] { "Alice B.", "Bob", "Carla" }, nomsEnBase());

            // An empty string key on a string primary key throws before anything is written. A
            // non-empty code such as FR saves and can be read back by its string key.
            var ex = Assert.Throws<BRIDATOException>(() => new PaysTable(cnx).SauvegardeEnregistrement(new PaysEnr { sCode = "", sNom = "Nulle part" }));
            Assert.Equal("Une clé primaire de type chaine ne peut pas être vide.", ex.Message);
            new PaysTable(cnx).SauvegardeEnregistrement(new PaysEnr { sCode = "FR", sNom = "France" });
            Assert.Equal("France", new PaysTable(cnx).SelectUnEnregistrement("FR").sNom);
        }

        [Fact]
        public void SauvegardePlusieurs_DateParDefautEtRubriqueDUneVersionAVenir()
        {
            // base en version 1.5.0 : la rubrique REL_NOTE de la version 2.0.0 n'y est pas encore
            bdd.ChargeSchema();
            // Sets the stored base version to 10500 (1.5.0) and drops REL_NOTE.
            // RecupererVersionBase(true) reads 10500 back, so the save below has to leave out the
            // column that belongs to version 2.0.0.
            bdd.Execute("REPLACE INTO parametre VALUES ('VERSION', 'VERSION_BASE', '10500'); ALTER TABLE RELEVE DROP REL_NOTE");
            Assert.Equal(10500, cnx.RecupererVersionBase(true));

            new ReleveTable(cnx).SauvegardeEnregistrements(new[] { new ReleveEnr { sNote = "a" }, new ReleveEnr { mMontant = 2 } });

            // Both rows get the default date 2000-01-01 because dDate is null. The first row's
            // amount is 0.00, the default of a decimal field. The note "a" is not written, since
            // its column does not exist.
            Assert.Equal("2000-01-01 00:00:00 0.00,2000-01-01 00:00:00 2.00", bdd.Execute("SELECT GROUP_CONCAT(REL_DATE, ' ', REL_MONTANT ORDER BY REL_ID) FROM RELEVE"));
        }

        [Fact]
        public void Sauvegarde_MontantEtDateSousLaCultureDeLUtilisateur()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // fr-FR writes 1.5 with a decimal comma, and th-TH uses the Buddhist calendar. The
                // stored 1.50 and 2020-01-02 show that values are formatted the same way whatever
                // the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                new ReleveTable(cnx).SauvegardeEnregistrement(new ReleveEnr { mMontant = 1.5m });
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                new ReleveTable(cnx).SauvegardeEnregistrement(new ReleveEnr { dDate = new DateTime(2020, 1, 2) });
            }
            finally
            {
                // Restoring the culture in finally keeps a failing save from leaving fr-FR or
                // th-TH on the test thread.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("1.50 2000-01-01,0.00 2020-01-02", bdd.Execute("SELECT GROUP_CONCAT(REL_MONTANT, ' ', DATE(REL_DATE) ORDER BY REL_ID) FROM RELEVE"));
        }

        [Fact]
        public void Suppression_ParEnregistrementCleConditionPlusieursRazEtUpdate()
        {
            ClientEnr[] c = ajouteClients("A", "Lyon", "B", "Paris", "C", "Lyon", "D", "Nice", "E", "Nice", "F", "Metz", "G", "Metz");

            // Trace over A to G: A is deleted by record, B by key (the cast to object picks the
            // key overload), C by condition (A is already gone), and D and E by array, leaving F
            // and G.
            new ClientTable(cnx).DeleteEnregistrement(c[0]);
            new ClientTable(cnx).DeleteEnregistrement((object)c[1].idId);
            new ClientTable(cnx).DeleteEnregistrements("CLIENT.CLI_VILLE='Lyon'");
            new ClientTable(cnx).DeleteEnregistrements(new[] { c[3], c[4] });
            Assert.Equal(new[] { "F", "G" }, nomsEnBase());

            ClientTable table = new ClientTable(cnx);
            table.recupAll();
            table.UpdateEnregistrements("CLI_VILLE", "'Brest'", "CLIENT.CLI_NOM='G'");
            // F keeps Metz, and only G, which matches the condition, becomes Brest.
            Assert.Equal(new[] { "Metz", "Brest" }, new ClientTable(cnx).enregistrements.Select(a => a.sVille));

            // razTable returns the number of rows it removed, here the two that were left.
            Assert.Equal(2, new ClientTable(cnx).razTable());
            Assert.Empty(nomsEnBase());
        }

        [Fact]
        public void CleInt_SynchroRenseigneLaCleEtMiseAJourParConditionDuCache()
        {
            ArticleEnr vis = new ArticleEnr { sNom = "Vis" };
            // synchronise returns the new key as text ("1") and writes it into the int idId. The
            // array version returns true and fills in 2 and 3.
            Assert.Equal("1", new ArticleTable(cnx).synchronise(vis));
            Assert.Equal(1, vis.idId);
            ArticleEnr[] deux = { new ArticleEnr { sNom = "Clou" }, new ArticleEnr { sNom = "Boulon" } };
            Assert.True(new ArticleTable(cnx).synchronise(deux));
            Assert.Equal(new[] { 2, 3 }, deux.Select(a => a.idId));

            ArticleTable table = new ArticleTable(cnx);
            table.recupAll();
            // The update by condition also changes the instance's loaded set, so
            // enregistrements[0] shows the new name without reading the table again.
            table.UpdateEnregistrements("ART_NOM", "'Écrou'", "ARTICLE.ART_ID=1");
            Assert.Equal("Écrou", table.enregistrements[0].sNom);
        }

        [Fact]
        public void EvenementsSQL_LectureEtEcritureSignaleesAvantEtApres()
        {
            var requetes = new List<string>();
            // Each handler records only the first word of the SQL. The expected list shows that a
            // write and a read each raise the envoi event before the statement and the envoyé
            // event after it.
            cnx.evenementsSQL.eveSQLRqLectureEnvoi += r => requetes.Add("lecture envoi " + r.Split(' ')[0]);
            cnx.evenementsSQL.eveSQLRqLectureEnvoye += r => requetes.Add("lecture envoyé " + r.Split(' ')[0]);
            cnx.evenementsSQL.eveSQLRqEcritureEnvoi += r => requetes.Add("écriture envoi " + r.Split(' ')[0]);
            cnx.evenementsSQL.eveSQLRqEcritureEnvoye += r => requetes.Add("écriture envoyé " + r.Split(' ')[0]);

            new ClientTable(cnx).SauvegardeEnregistrement(new ClientEnr { sNom = "Alice" });
            _ = new ClientTable(cnx).enregistrements;

            Assert.Equal(new[] { "écriture envoi INSERT", "écriture envoyé INSERT", "lecture envoi SELECT", "lecture envoyé SELECT" }, requetes);
        }
    }
}
