/*
 * Tests BRIDATOTableDescription, which stores a description .ini file in the database and gives it
 * back as a new temporary file. Each call uses a new instance, so a read can only come from the
 * stored copy. The tests cover an exact round trip and the refusal of a file over 16 MiB with the
 * previous copy kept. They also cover the error messages for an emptied table, a null file and a
 * missing one.
 */
using System;
using System.IO;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    public class BRIDATOTableDescriptionTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly BRIDATOBddMySQLCnx cnx;
        /// <summary>
        /// One temporary .ini path per test instance, deleted in Dispose.
        /// </summary>
        private readonly FileInfo ini = BRIDATOFile.getFichierTemporaire(".ini");

        public BRIDATOTableDescriptionTests(MariaDBFixture bdd)
        {
            cnx = bdd.Connecte();
        }

        public void Dispose()
        {
            cnx.Deconnect();
            ini.Delete();
        }

        [Fact]
        public void FichierIni_EnregistrePuisRelu()
        {
            // CRLF line ends are kept in the comparison, so the stored copy must match byte for
            // byte.
            File.WriteAllText(ini.FullName, "[CLIENT]\r\nCLI_ID=bigint auto_increment\r\nCLI_NOM=varchar(50)\r\n");

            new BRIDATOTableDescription(cnx).addFichierIni(ini);
            // getFichierIni writes a new temporary file, which the test deletes itself.
            FileInfo relu = new BRIDATOTableDescription(cnx).getFichierIni();

            Assert.Equal(File.ReadAllText(ini.FullName), File.ReadAllText(relu.FullName));
            relu.Delete();
        }

        [Fact]
        public void FichierIni_TropGrosRefuse_AncienneDescriptionGardee()
        {
            File.WriteAllText(ini.FullName, "[CLIENT]\r\n");
            new BRIDATOTableDescription(cnx).addFichierIni(ini);
            FileInfo tropGros = BRIDATOFile.getFichierTemporaire(".ini");
            // 16777217 characters is one byte over 16 MiB.
            File.WriteAllText(tropGros.FullName, new string('x', 16777217));

            Assert.Throws<BRIDATOException>(() => new BRIDATOTableDescription(cnx).addFichierIni(tropGros));
            tropGros.Delete();
            // After the refused write the earlier "[CLIENT]\r\n" must still be the stored
            // description.
            FileInfo relu = new BRIDATOTableDescription(cnx).getFichierIni();
            Assert.Equal("[CLIENT]\r\n", File.ReadAllText(relu.FullName));
            relu.Delete();
        }

        [Fact]
        public void FichierIni_SansLigneNulOuAbsent_Refuse()
        {
            File.WriteAllText(ini.FullName, "[CLIENT]\r\n");
            new BRIDATOTableDescription(cnx).addFichierIni(ini);
            // razTable empties the store, so the next read must fail with the "no description"
            // message.
            new BRIDATOTableDescription(cnx).razTable();

            Assert.Equal("Aucune description disponible sur la connexion courante.",
                Assert.Throws<BRIDATOException>(() => new BRIDATOTableDescription(cnx).getFichierIni()).Message);
            Assert.Equal("Le fichier descrition est null",
                Assert.Throws<BRIDATOException>(() => new BRIDATOTableDescription(cnx).addFichierIni(null)).Message);
            // The assertion expects the path returned by getFichierTemporaire not to exist yet,
            // which makes addFichierIni fail with that path in its message.
            FileInfo absent = BRIDATOFile.getFichierTemporaire(".ini");
            Assert.Equal("Le fichier descrition n'existe pas " + absent.FullName,
                Assert.Throws<BRIDATOException>(() => new BRIDATOTableDescription(cnx).addFichierIni(absent)).Message);
        }
    }
}
