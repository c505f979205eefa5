/*
 * Checks the journal used for replication. A connection whose logRequetes returns true records
 * each write made through ContratTable as one LOG row and one LOG_CLES row. Each LOG row holds the
 * query type (0 insert, 1 update, 2 delete), the query text, the replicate id, the table and its
 * key. Each LOG_CLES row copies the key value and the columns listed in PARAM_REPLIQUE. The
 * constructor loads the schema, recreates CONTRAT, empties the journal tables and registers ADR_ID
 * and EXO_CODE for CONTRAT before connecting. The other tests cover a failed update leaving no
 * journal row and a connection without multi-insert.
 */
using System;
using System.Linq;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Connexion d'un appelant dont les requêtes sont journalisées pour les nomades (répliqué 42)
    /// </summary>
    public class CnxNomade : BRIDATOBddMySQLCnx
    {
        /// <summary>
        /// Turning this on makes each write on the connection go to LOG and LOG_CLES, as the first
        /// test checks.
        /// </summary>
        public override bool logRequetes() => true;

        /// <summary>
        /// This replicate id is stamped as idRep on every LOG row.
        /// </summary>
        public override long getRepId() => 42;
    }

    /// <summary>
    /// Connexion ordinaire d'un SGBD sans insertion multiple
    /// </summary>
    public class CnxSansMultiInsert : BRIDATOBddMySQLCnx
    {
        /// <summary>
        /// With this off, a batch save of two records still inserts both rows; this connection does
        /// not switch logging on, so LOG stays empty.
        /// </summary>
        public override bool isMultiInsert() => false;
    }

    /// <summary>
    /// Maps the record to CONTRAT; CTR_BLOB has no field here and is reached only through
    /// ContratTable.setBlob.
    /// </summary>
    [BRIDATOAttributTableBdd("CONTRAT", false, true)]
    public class ContratEnr : BRIDATOEnr
    {
        /// <summary>
        /// The key column: inserts send 0 for it and the server's auto_increment assigns the value,
        /// which the saved record then carries in idId.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("CTR_ID", true, null, true, false, 0, 0)]
        public long idId;

        [BRIDATOAttributRubriqueBdd("ADR_ID", false, null, true, false, 0, 0)]
        public long idAdr;

        [BRIDATOAttributRubriqueBdd("EXO_CODE", false, null, true, false, 0, 0)]
        public string sExoCode;

        [BRIDATOAttributRubriqueBdd("CTR_LIBELLE", false, null, true, false, 0, 0)]
        public string sLibelle;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(ContratTable);
        }
    }

    public class ContratTable : BRIDATOTable<ContratEnr>
    {
        public ContratTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(ContratEnr);
        }

        /// <summary>
        /// Writes CTR_BLOB through the inherited blob method; its LOG row holds a parameterised
        /// UPDATE qualified with the database name.
        /// </summary>
        public bool setBlob(long id, byte[] octets) => setBlob(id, "CTR_BLOB", octets);
    }

    public class BRIDATOSyncTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly MariaDBFixture bdd;
        private readonly CnxNomade cnx = new CnxNomade();

        public BRIDATOSyncTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.ChargeSchema();
            // LOG, LOG_CLES and PARAM_REPLIQUE are emptied each time so row counts start from
            // zero; the PARAM_REPLIQUE row names ADR_ID and EXO_CODE as the columns copied into
            // LOG_CLES.
            bdd.Execute("DROP TABLE IF EXISTS CONTRAT; DELETE FROM LOG; DELETE FROM LOG_CLES; DELETE FROM PARAM_REPLIQUE;" +
                "CREATE TABLE CONTRAT (CTR_ID bigint auto_increment PRIMARY KEY, ADR_ID bigint, EXO_CODE varchar(10), CTR_LIBELLE varchar(50), CTR_BLOB longblob);" +
                "INSERT INTO PARAM_REPLIQUE VALUES ('CONTRAT', 'ADR_ID,EXO_CODE', '', '')");
            cnx.Connect(MariaDBFixture.Utilisateur, MariaDBFixture.MotDePasse, MariaDBFixture.Serveur, bdd.sNomBase);
        }

        public void Dispose()
        {
            cnx.Deconnect();
        }

        [Fact]
        public void Nomade_ChaqueEcritureJournaliseeDansLogEtLogCles()
        {
            ContratEnr c = new ContratTable(cnx).SauvegardeEnregistrement(new ContratEnr { idAdr = 7, sExoCode = "2025", sLibelle = "A" });
            ContratEnr d = new ContratTable(cnx).SauvegardeEnregistrement(new ContratEnr { idAdr = 8, sExoCode = "2026", sLibelle = "D" });
            c.sLibelle = "B";
            new ContratTable(cnx).SauvegardeEnregistrement(c);
            // The value is raw SQL, hence the quotes inside the string; the condition becomes the
            // WHERE clause.
            new ContratTable(cnx).UpdateEnregistrements("CTR_LIBELLE", "'C'", "CONTRAT.CTR_ID=" + c.idId);
            Assert.True(new ContratTable(cnx).setBlob(c.idId, new byte[] { 1, 2, 3 }));
            new ContratTable(cnx).DeleteEnregistrement(c);
            // Deleting by condition is journaled as one DELETE per matching key, here d's key.
            new ContratTable(cnx).DeleteEnregistrements("CONTRAT.ADR_ID=8");
            // une connexion ordinaire ne journalise pas
            BRIDATOBddMySQLCnx cnxOrdinaire = bdd.Connecte();
            new ContratTable(cnxOrdinaire).SauvegardeEnregistrement(new ContratEnr { sLibelle = "hors journal" });
            cnxOrdinaire.Deconnect();

            BRIDATOEnrLog[] logs = new BRIDATOTableLog(cnx).enregistrements;
            Assert.Equal(new[]
            {
                "0 INSERT INTO CONTRAT (CTR_ID,ADR_ID,EXO_CODE,CTR_LIBELLE) VALUES (0,7,'2025','A')",
                "0 INSERT INTO CONTRAT (CTR_ID,ADR_ID,EXO_CODE,CTR_LIBELLE) VALUES (0,8,'2026','D')",
                "1 UPDATE CONTRAT SET CTR_LIBELLE='B' WHERE CONTRAT.CTR_ID=" + c.idId,
                "1 UPDATE CONTRAT SET CTR_LIBELLE='C' WHERE CONTRAT.CTR_ID=" + c.idId,
                "1 UPDATE " + bdd.sNomBase + ".CONTRAT SET CTR_BLOB=@file WHERE CTR_ID=@id",
                "2 DELETE FROM CONTRAT WHERE CTR_ID=" + c.idId,
                "2 DELETE FROM CONTRAT WHERE CTR_ID=" + d.idId,
            }, logs.Select(a => a.iTypereq + " " + a.sRequete));
            Assert.All(logs, a => Assert.Equal("42 CONTRAT CTR_ID", a.idRep + " " + a.sTable + " " + a.sNomPrimary));
            // sDate holds the current day as yyyyMMdd.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), logs[0].sDate);

            string[] cles = new BRIDATOTableLogCles(cnx).enregistrements.Select(a => a.idLog + " " + a.sPrimaryVal + " " + a.idAdr + " " + a.sExoCode).ToArray();
            string cleC = c.idId + " 7 2025", cleD = d.idId + " 8 2026";
            // LOG_CLES row i points to LOG row i through idLog; every entry carries c's key and
            // columns except the second and the last, which are d's (for example, entry 6 is d's
            // DELETE with "8 2026").
            Assert.Equal(new[] { cleC, cleD, cleC, cleC, cleC, cleC, cleD }.Select((a, i) => logs[i].idId + " " + a), cles);
        }

        [Fact]
        public void Nomade_UpdateEnErreurDeverrouilleLesTables()
        {
            // The unbalanced quote in "'C" makes the UPDATE fail with BRIDATOException; the LOG
            // read on the same connection afterwards must then succeed and find no row.
            Assert.Throws<BRIDATOException>(() => new ContratTable(cnx).UpdateEnregistrements("CTR_LIBELLE", "'C", "CONTRAT.CTR_ID=1"));
            Assert.Empty(new BRIDATOTableLog(cnx).enregistrements);
        }

        [Fact]
        public void SansMultiInsert_PlusieursInsertionsNonJournalisees()
        {
            CnxSansMultiInsert cnxSansMulti = new CnxSansMultiInsert();
            cnxSansMulti.Connect(MariaDBFixture.Utilisateur, MariaDBFixture.MotDePasse, MariaDBFixture.Serveur, bdd.sNomBase);
            new ContratTable(cnxSansMulti).SauvegardeEnregistrements(new[] { new ContratEnr { sLibelle = "A" }, new ContratEnr { sLibelle = "B" } });
            cnxSansMulti.Deconnect();

            // bdd.Execute returns the scalar result, here a long count.
            Assert.Equal(2L, bdd.Execute("SELECT COUNT(*) FROM CONTRAT"));
            Assert.Equal(0L, bdd.Execute("SELECT COUNT(*) FROM LOG"));
        }
    }
}
