/*
 * Defines the test schema and the record and table class pairs that the SQL tests map onto it.
 * Creation drops all five tables and recreates them in a single batch. Each record class names its
 * table in BRIDATOAttributTableBdd, maps public fields to columns through
 * BRIDATOAttributRubriqueBdd and returns its table class from getTypeBRIDATOTable. Each table
 * class returns its record class from getTypeEnregistrement, so each pair refers to the other.
 */
using System;
using BRIDATO.SQL;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Enregistrements et tables déclarés comme le ferait un appelant : CLIENT, COMMANDE (clé externe vers CLIENT), PAYS (clé chaîne),
    /// ARTICLE (clé int), RELEVE (date par défaut, montant, rubrique de la version 2.0.0 de la base)
    /// </summary>
    public static class TablesDeTest
    {
        /// <summary>
        /// Column types match the fields: bigint for the long keys, int for ArticleEnr's int key
        /// and varchar(3) for PAYS's string key. COMMANDE.CLI_ID has no constraint, so an order can
        /// be saved without a client.
        /// </summary>
        public const string Creation =
            "DROP TABLE IF EXISTS COMMANDE, CLIENT, PAYS, ARTICLE, RELEVE;" +
            "CREATE TABLE CLIENT (CLI_ID bigint auto_increment PRIMARY KEY, CLI_NOM varchar(50), CLI_VILLE varchar(50));" +
            "CREATE TABLE COMMANDE (CMD_ID bigint auto_increment PRIMARY KEY, CMD_LIBELLE varchar(50), CLI_ID bigint);" +
            "CREATE TABLE PAYS (PAYS_CODE varchar(3) PRIMARY KEY, PAYS_NOM varchar(50));" +
            "CREATE TABLE ARTICLE (ART_ID int auto_increment PRIMARY KEY, ART_NOM varchar(50));" +
            "CREATE TABLE RELEVE (REL_ID bigint auto_increment PRIMARY KEY, REL_DATE datetime, REL_MONTANT decimal(10,2), REL_NOTE varchar(50));";
    }

    [BRIDATOAttributTableBdd("CLIENT", false, true)]
    public class ClientEnr : BRIDATOEnr
    {
        /// <summary>
        /// In this file the second argument is true only on each class's key column (CLI_ID,
        /// CMD_ID, PAYS_CODE, ART_ID, REL_ID).
        /// </summary>
        [BRIDATOAttributRubriqueBdd("CLI_ID", true, null, true, false, 0, 0)]
        public long idId;

        [BRIDATOAttributRubriqueBdd("CLI_NOM", false, null, true, false, 0, 0)]
        public string sNom;

        [BRIDATOAttributRubriqueBdd("CLI_VILLE", false, null, true, false, 0, 0)]
        public string sVille;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(ClientTable);
        }
    }

    public class ClientTable : BRIDATOTable<ClientEnr>
    {
        public ClientTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(ClientEnr);
        }

        public ClientEnr[] getClientsDeLaVille(string sVille, string sLimite = "")
        {
            // The city is quoted by outilSQL, and the condition and sort are qualified with the
            // table name CLIENT. Rows are sorted by name in descending order, and sLimite, such as
            // "LIMIT 1", is passed through.
            return SelectEnregistrements("CLIENT.CLI_VILLE=" + outilSQL.Quote(sVille), "", "CLIENT.CLI_NOM DESC", sLimite);
        }
    }

    [BRIDATOAttributTableBdd("COMMANDE", false, true)]
    public class CommandeEnr : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("CMD_ID", true, null, true, false, 0, 0)]
        public long idId;

        [BRIDATOAttributRubriqueBdd("CMD_LIBELLE", false, null, true, false, 0, 0)]
        public string sLibelle;

        /// <summary>
        /// Links COMMANDE.CLI_ID to CLIENT.CLI_ID. The field holds a whole ClientEnr: it is filled
        /// by a join on read, and its idId is written into COMMANDE.CLI_ID on save.
        /// </summary>
        [BRIDATOAttributCleExterneBdd("COMMANDE.CLI_ID", "CLIENT.CLI_ID")]
        public ClientEnr client;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(CommandeTable);
        }
    }

    public class CommandeTable : BRIDATOTable<CommandeEnr>
    {
        public CommandeTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(CommandeEnr);
        }
    }

    [BRIDATOAttributTableBdd("PAYS", false, true)]
    public class PaysEnr : BRIDATOEnr
    {
        /// <summary>
        /// String key: the table refuses an empty value on save, as the save test shows.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("PAYS_CODE", true, null, true, false, 0, 0)]
        public string sCode;

        [BRIDATOAttributRubriqueBdd("PAYS_NOM", false, null, true, false, 0, 0)]
        public string sNom;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(PaysTable);
        }
    }

    public class PaysTable : BRIDATOTable<PaysEnr>
    {
        public PaysTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(PaysEnr);
        }
    }

    [BRIDATOAttributTableBdd("ARTICLE", false, true)]
    public class ArticleEnr : BRIDATOEnr
    {
        /// <summary>
        /// This key is an int, not a long, so the synchronise tests cover writing a new key into an
        /// int field.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("ART_ID", true, null, true, false, 0, 0)]
        public int idId;

        [BRIDATOAttributRubriqueBdd("ART_NOM", false, null, true, false, 0, 0)]
        public string sNom;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(ArticleTable);
        }
    }

    public class ArticleTable : BRIDATOTable<ArticleEnr>
    {
        public ArticleTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(ArticleEnr);
        }

        /// <summary>
        /// Public wrappers for the protected synchro methods: the single version returns the key as
        /// text, and the array version returns a bool.
        /// </summary>
        public string synchronise(ArticleEnr article) => SQLSynchroGestionEnregistrement(article);
        public bool synchronise(ArticleEnr[] articles) => SQLSynchroGestionEnregistrements(articles);
    }

    [BRIDATOAttributTableBdd("RELEVE", false, true)]
    public class ReleveEnr : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("REL_ID", true, null, true, false, 0, 0)]
        public long idId;

        /// <summary>
        /// When dDate is null, rows are saved with the default "2000-01-01", as both RELEVE tests
        /// show.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("REL_DATE", false, "2000-01-01", true, true, 0, 0)]
        public DateTime? dDate;

        /// <summary>
        /// A decimal that is never set is written as 0.00.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("REL_MONTANT", false, null, true, false, 0, 0)]
        public decimal mMontant;

        /// <summary>
        /// 20000 marks version 2.0.0. When the base reports 10500, this field is left out of
        /// writes, so saving works even though the column is missing.
        /// </summary>
        [BRIDATOAttributRubriqueBdd("REL_NOTE", false, null, true, false, 20000, 0)]
        public string sNote;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(ReleveTable);
        }
    }

    public class ReleveTable : BRIDATOTable<ReleveEnr>
    {
        public ReleveTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(ReleveEnr);
        }
    }
}
