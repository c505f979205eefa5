/*
 * Tests blob storage in DOCBLOB through DocBlobTable, which makes the protected blob methods of
 * BRIDATOTable callable for bytes, files and streams. It also exposes chunked or size-limited
 * reading, encrypted and zipped documents, and codes read from a blob. Each test recreates
 * DOCBLOB, and every temporary file it creates is added to a list that Dispose deletes. The tests
 * cover the full cycle and reading past the 16 MiB server packet limit, where an oversized file is
 * refused. They also cover encrypted documents and reuse of one ExecText request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIDATO.SQL;
using BRIDATO.Util;
using MySqlConnector;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    /// <summary>
    /// Only the key is mapped; DOCBLOB_BLOB is reached by column name through the blob methods.
    /// </summary>
    [BRIDATOAttributTableBdd("DOCBLOB", false, true)]
    public class DocBlobEnr : BRIDATOEnr
    {
        [BRIDATOAttributRubriqueBdd("DOCBLOB_ID", true, null, true, false, 0, 0)]
        public long idId;

        public override Type getTypeBRIDATOTable()
        {
            return typeof(DocBlobTable);
        }
    }

    /// <summary>
    /// Table à blob d'un appelant : ses membres protégés sont ouverts aux tests
    /// </summary>
    public class DocBlobTable : BRIDATOTable<DocBlobEnr>
    {
        public const string Blob = "DOCBLOB_BLOB";

        public DocBlobTable(BRIDATOBddCnx cnx) : base(cnx)
        {
        }

        protected override Type getTypeEnregistrement()
        {
            return typeof(DocBlobEnr);
        }

        /// <summary>
        /// Picks the overload by runtime type: byte[], then FileInfo, and anything else is cast to
        /// Stream, which throws InvalidCastException for other types.
        /// </summary>
        public void ajoute(long id, object donnees)
        {
            if (donnees is byte[] octets) addBlob(id, Blob, octets);
            else if (donnees is FileInfo fichier) addBlob(id, Blob, fichier);
            else addBlob(id, Blob, (Stream)donnees);
        }

        /// <summary>
        /// Same dispatch as ajoute, returning what setBlob reports.
        /// </summary>
        public bool modifie(long id, object donnees)
        {
            if (donnees is byte[] octets) return setBlob(id, Blob, octets);
            if (donnees is FileInfo fichier) return setBlob(id, Blob, fichier);
            return setBlob(id, Blob, (Stream)donnees);
        }

        public byte[] lit(long id) => getBlob(id, Blob);
        public bool litVersFichier(long id, FileInfo fichier) => getBlobToFile(id, Blob, fichier);
        public bool litVersFlux(long id, Stream flux) => getBlobToStream(id, Blob, flux);
        /// <summary>
        /// A blob smaller than the limit comes back as a MemoryStream with a null file, otherwise
        /// in a temporary file: a 3000-byte blob with limit 4000 stays in memory, while with limit
        /// 3000 it goes to disk.
        /// </summary>
        public bool litEnMemoireOuFichier(long id, out Stream flux, out FileInfo fichier, int limite) => getBlobToMemoryOrFile(id, Blob, out flux, out fichier, limite);
        public void litVersFichiers(Dictionary<object, FileInfo> fichiers, bool decrypter = false) => RecupererBlobsVersFichiers(fichiers, Blob, decrypter);
        /// <summary>
        /// Without a column name, delBlob acts on the row: afterwards lit returns null for that id.
        /// </summary>
        public void supprimeLigne(long id) => delBlob(id);
        public void supprime(long id) => delBlob(id, Blob);
        public void supprime(string id) => delBlob(id, Blob);
        public void ajouteCrypte(long id, FileInfo fichier) => addFilecrypziptoblob(id, Blob, fichier);
        public void modifieCrypte(long id, FileInfo fichier) => setFilecrypziptoblob(id, Blob, fichier);
        public bool litDecrypte(long id, FileInfo fichier) => getBlobToFileDecrypDezip(id, Blob, fichier);
        public string codeDeloc(long id) => getCodeDeloc(id, Blob);
        /// <summary>
        /// No column is passed; the code is read from the record's blob as text.
        /// </summary>
        public string codePartage(long id) => RecupererCodePartageSharepoint(id);
    }

    public class BRIDATOTableBlobTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly MariaDBFixture bdd;
        private readonly BRIDATOBddMySQLCnx cnx;
        private readonly List<FileInfo> fichiers = new List<FileInfo>();

        public BRIDATOTableBlobTests(MariaDBFixture bdd)
        {
            this.bdd = bdd;
            bdd.Execute("DROP TABLE IF EXISTS DOCBLOB; CREATE TABLE DOCBLOB (DOCBLOB_ID bigint PRIMARY KEY, DOCBLOB_BLOB longblob)");
            cnx = bdd.Connecte();
        }

        public void Dispose()
        {
            cnx.Deconnect();
            fichiers.ForEach(a => a.Delete());
        }

        /// <summary>
        /// A fixed seed gives the same bytes on each run, and different seeds give different
        /// contents, so a blob read from the wrong row is detected.
        /// </summary>
        private static byte[] octets(int iTaille, int iGraine)
        {
            byte[] resultat = new byte[iTaille];
            new Random(iGraine).NextBytes(resultat);
            return resultat;
        }

        private FileInfo fichier(byte[] contenu = null)
        {
            // The file is registered before any write so Dispose removes it even if the write
            // throws.
            FileInfo resultat = BRIDATOFile.getFichierTemporaire();
            fichiers.Add(resultat);
            if (contenu != null)
                File.WriteAllBytes(resultat.FullName, contenu);
            return resultat;
        }

        [Fact]
        public void Blobs_AjoutModificationLectureSuppression()
        {
            DocBlobTable table = new DocBlobTable(cnx);
            byte[] b1 = octets(3000, 1), b2 = octets(2000, 2), b3 = octets(1000, 3);
            table.ajoute(1, b1);
            table.ajoute(2, fichier(b2));
            table.ajoute(3, new MemoryStream(b3));
            Assert.Equal(b1, table.lit(1));
            FileInfo lu = fichier();
            Assert.True(table.litVersFichier(2, lu));
            Assert.Equal(b2, File.ReadAllBytes(lu.FullName));
            MemoryStream flux = new MemoryStream();
            Assert.True(table.litVersFlux(3, flux));
            Assert.Equal(b3, flux.ToArray());

            Assert.True(table.modifie(1, b3));
            Assert.True(table.modifie(2, fichier(b1)));
            using (FileStream source = fichier(b2).OpenRead())
                Assert.True(table.modifie(3, source));
            // After modification the three blobs are rotated (1 has b3, 2 has b1, 3 has b2), so
            // each check sees a new value.
            Assert.Equal(new[] { b3, b1, b2 }, new[] { table.lit(1), table.lit(2), table.lit(3) });

            // au dessous de la limite en mémoire, au dessus dans un fichier temporaire
            Assert.True(table.litEnMemoireOuFichier(2, out Stream memoire, out FileInfo aucun, 4000));
            Assert.Null(aucun);
            Assert.Equal(b1, ((MemoryStream)memoire).ToArray());
            Assert.True(table.litEnMemoireOuFichier(2, out Stream surDisque, out FileInfo temporaire, 3000));
            // The stream on the temporary file is closed before the file is read and later
            // deleted.
            surDisque.Dispose();
            fichiers.Add(temporaire);
            Assert.Equal(b1, File.ReadAllBytes(temporaire.FullName));

            // Keys are boxed longs; a boxed int 1 would not equal 1L, so lookups must use 1L as
            // well.
            Dictionary<object, FileInfo> cibles = new Dictionary<object, FileInfo> { { 1L, fichier() }, { 3L, fichier() } };
            table.litVersFichiers(cibles);
            Assert.Equal(b3, File.ReadAllBytes(cibles[1L].FullName));
            Assert.Equal(b2, File.ReadAllBytes(cibles[3L].FullName));

            table.supprime(1);
            table.supprime("3");
            table.supprimeLigne(2);
            // supprime clears the blob of rows 1 and 3, which remain with NULL, while
            // supprimeLigne leaves row 2 outside this list and lit(2) returns null.
            Assert.Equal("1,3", bdd.Execute("SELECT GROUP_CONCAT(DOCBLOB_ID ORDER BY DOCBLOB_ID) FROM DOCBLOB WHERE DOCBLOB_BLOB IS NULL"));
            Assert.Null(table.lit(2));
        }

        [Fact]
        public void Blob_LectureParTranchesAuDelaDeMaxAllowedPacketEtRefusDUnFichierTropGros()
        {
            // 16 Mo tout juste, la taille que le serveur de test autorise (max_allowed_packet) : une tranche pleine puis une vide
            byte[] gros = octets(16777216, 4);
            DocBlobTable table = new DocBlobTable(cnx);
            table.ajoute(1, fichier(gros));
            FileInfo lu = fichier();
            Assert.True(table.litVersFichier(1, lu));
            Assert.True(gros.SequenceEqual(File.ReadAllBytes(lu.FullName)));

            // au delà, posé par le serveur lui-même : deux tranches
            string sTexte = new string('x', 16777216) + "fin";
            FileInfo source = fichier(Encoding.ASCII.GetBytes(sTexte));
            using (MySqlConnection cnxChargement = new MySqlConnection($"Server=127.0.0.1;Port=3306;User ID=root;Password=;Database={bdd.sNomBase};AllowLoadLocalInfile=true"))
            {
                // The file holds no tab or newline, so it loads as one field of one row: the whole
                // text in DOCBLOB_BLOB with DOCBLOB_ID set to 3.
                MySqlBulkLoader chargement = new MySqlBulkLoader(cnxChargement) { FileName = source.FullName, Local = true, TableName = "DOCBLOB" };
                chargement.Columns.Add("DOCBLOB_BLOB");
                chargement.Expressions.Add("DOCBLOB_ID=3");
                chargement.Load();
            }
            // 16777219 bytes is above the 16777216 limit, so the blob arrives in a temporary file
            // read in two chunks.
            Assert.True(table.litEnMemoireOuFichier(3, out Stream flux, out FileInfo temporaire, 16777216));
            flux.Dispose();
            fichiers.Add(temporaire);
            Assert.Equal(sTexte, File.ReadAllText(temporaire.FullName));

            // One byte over 16 MiB is refused before sending; the expected message is formatted
            // with the same culture the code uses, so the decimal separator matches.
            FileInfo tropGros = fichier(new byte[16777217]);
            var ex = Assert.Throws<BRIDATOException>(() => table.ajoute(2, tropGros));
            Assert.Equal(string.Format("La taille du fichier est supérieure à la taille maximale autorisée ({0:0.00} Mo).", 16.0), ex.Message);
        }

        [Fact]
        public void DocumentCrypte_RelusDecrypteEtCodes()
        {
            DocBlobTable table = new DocBlobTable(cnx);
            byte[] document = Encoding.UTF8.GetBytes("Bulletin de paie de mars, net à payer 1 234,56 €");
            byte[] autre = octets(5000, 5);
            table.ajouteCrypte(1, fichier(document));
            // Stored bytes must differ from the plain document, proving it was transformed before
            // storage.
            Assert.NotEqual(document, table.lit(1));
            FileInfo lu = fichier();
            Assert.True(table.litDecrypte(1, lu));
            Assert.Equal(document, File.ReadAllBytes(lu.FullName));
            // Overwrites blob 1 with a second encrypted document and reuses the same target file
            // for reading.
            table.modifieCrypte(1, fichier(autre));
            Assert.True(table.litDecrypte(1, lu));
            Assert.Equal(autre, File.ReadAllBytes(lu.FullName));

            // un code de délocalisation tient en 10 caractères au plus ; le code de partage est le blob en texte
            table.ajoute(2, Encoding.UTF8.GetBytes("DELOC00042"));
            table.ajoute(3, Encoding.UTF8.GetBytes("https://partage.example/d/123"));
            Assert.Equal("DELOC00042", table.codeDeloc(2));
            // Blob 1 holds an encrypted document, and the code read from it is expected to be
            // empty.
            Assert.Equal("", table.codeDeloc(1));
            Assert.Equal("https://partage.example/d/123", table.codePartage(3));
        }

        [Fact]
        public void DocumentCrypte_ModificationRefuseeSignalee()
        {
            // 64 Ko au plus dans une colonne blob : le document crypté ne tient pas
            bdd.Execute("ALTER TABLE DOCBLOB MODIFY DOCBLOB_BLOB blob");
            DocBlobTable table = new DocBlobTable(cnx);
            table.ajoute(1, new byte[] { 1 });
            // The refused write must surface as BRIDATOException.
            Assert.Throws<BRIDATOException>(() => table.modifieCrypte(1, fichier(octets(70000, 6))));
        }

        [Fact]
        public void DocumentCrypte_BlobEnClairNonDecrypte()
        {
            DocBlobTable table = new DocBlobTable(cnx);
            table.ajoute(1, Encoding.UTF8.GetBytes("Bulletin de paie en clair"));
            // A plain blob is reported as not decryptable by returning false instead of throwing.
            Assert.False(table.litDecrypte(1, fichier()));
        }

        [Fact]
        public void ExecText_DeuxFoisSurLaMemeRequete()
        {
            bdd.Execute("INSERT INTO DOCBLOB VALUES (1, NULL), (2, NULL)");
            // One request object runs two statements with the same @text parameter; the second
            // value must replace the first, which "un,deux" confirms.
            using (BRIDATOBddMySQL requete = new BRIDATOBddMySQL(cnx))
            {
                requete.ExecText("UPDATE DOCBLOB SET DOCBLOB_BLOB=@text WHERE DOCBLOB_ID=1", Encoding.UTF8.GetBytes("un"));
                requete.ExecText("UPDATE DOCBLOB SET DOCBLOB_BLOB=@text WHERE DOCBLOB_ID=2", Encoding.UTF8.GetBytes("deux"));
            }
            Assert.Equal("un,deux", bdd.Execute("SELECT GROUP_CONCAT(CONVERT(DOCBLOB_BLOB USING utf8) ORDER BY DOCBLOB_ID) FROM DOCBLOB"));
        }
    }
}
