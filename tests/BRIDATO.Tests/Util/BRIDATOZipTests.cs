/*
 * Exercises BRIDATOZip on real files under a temporary folder unique to each test instance, which
 * Dispose deletes recursively. An instance is bound to one archive path: files, password and
 * comment are given with the add methods, then saveZip writes the archive. A new instance on an
 * existing archive lists its entries in fichiers and can extract all of them or one by zero-based
 * index. The tests cover encrypted round trips, adding to an existing archive, duplicate files,
 * entries that point outside the target folder, and BRIDATOException on a missing archive, missing
 * source or bad index.
 */
using System;
using System.IO;
using System.Linq;
using BRIDATO.Util;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOZipTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps tests that run in parallel from sharing a folder.
        /// </summary>
        private readonly DirectoryInfo racine = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bridato_t5_zip_" + Guid.NewGuid().ToString("N")));

        public void Dispose() => racine.Delete(true);

        /// <summary>
        /// Creates parent folders first, so nested names such as "v2/a.txt" work.
        /// </summary>
        private FileInfo Fichier(string nom, string contenu)
        {
            string chemin = Path.Combine(racine.FullName, nom);
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            File.WriteAllText(chemin, contenu);
            return new FileInfo(chemin);
        }

        [Fact]
        public void ArchiveCreeeAvecMotDePasseEtCommentaire_SeRouvreEtSeDecompresse()
        {
            var fichierZip = new FileInfo(Path.Combine(racine.FullName, "archive.zip"));
            var zip = new BRIDATOZip(fichierZip);
            zip.addFiles(new[] { Fichier("a.txt", "contenu a"), Fichier("b.txt", "contenu b") });
            zip.addPassword("secret");
            zip.addCommentaire("mon commentaire");
            zip.saveZip();

            var ouvert = new BRIDATOZip(fichierZip);
            // Entries are listed by file name only, in the order they were added.
            Assert.Equal(new[] { "a.txt", "b.txt" }, ouvert.fichiers.Select(f => f.fichier.Name));
            Assert.True(ouvert.isPassworded());
            Assert.Equal("mon commentaire", ouvert.getCommentaire());

            // The password is not kept by the reopened instance and must be given again before
            // extracting.
            ouvert.addPassword("secret");
            var cible = new DirectoryInfo(Path.Combine(racine.FullName, "tout"));
            ouvert.decompresseAll(cible);
            Assert.Equal("contenu a", File.ReadAllText(Path.Combine(cible.FullName, "a.txt")));
            Assert.Equal("contenu b", File.ReadAllText(Path.Combine(cible.FullName, "b.txt")));
        }

        [Fact]
        public void AjoutDansUneArchiveAvecMotDePasse_GardeLesAnciennesEntrees()
        {
            var fichierZip = new FileInfo(Path.Combine(racine.FullName, "archive.zip"));
            var zip = new BRIDATOZip(fichierZip);
            zip.addFile(Fichier("a.txt", "contenu a"));
            zip.addPassword("secret");
            zip.saveZip();

            var existante = new BRIDATOZip(fichierZip);
            // The password is set before adding, and the expected content of a.txt shows the
            // existing encrypted entry survives the rewrite.
            existante.addPassword("secret");
            existante.addFile(Fichier("b.txt", "contenu b"));
            existante.saveZip();

            var relu = new BRIDATOZip(fichierZip);
            relu.addPassword("secret");
            var cible = new DirectoryInfo(Path.Combine(racine.FullName, "tout"));
            relu.decompresseAll(cible);
            Assert.Equal("contenu a", File.ReadAllText(Path.Combine(cible.FullName, "a.txt")));
            Assert.Equal("contenu b", File.ReadAllText(Path.Combine(cible.FullName, "b.txt")));
        }

        [Fact]
        public void AjoutASauvegarderDansUneArchiveExistante_RemplaceEtAjoute_PuisDecompresseUnFichier()
        {
            var fichierZip = new FileInfo(Path.Combine(racine.FullName, "archive.zip"));
            var zip = new BRIDATOZip(fichierZip);
            zip.addFiles(new[] { Fichier("a.txt", "ancien a"), Fichier("b.txt", "contenu b") });
            zip.saveZip();

            var existante = new BRIDATOZip(fichierZip);
            // v2/a.txt has the same name as the existing a.txt and replaces it, while c.txt is
            // added with true as the second argument. The expected order b, a, c shows that the
            // replacement goes after the kept entry.
            existante.addFile(Fichier("v2/a.txt", "nouveau a"));
            existante.addFile(Fichier("sous/c.txt", "contenu c"), true);
            existante.saveZip();

            var relu = new BRIDATOZip(fichierZip);
            Assert.Equal(new[] { "b.txt", "a.txt", "c.txt" }, relu.fichiers.Select(f => f.fichier.Name));
            Assert.False(relu.isPassworded());
            var cible = new DirectoryInfo(Path.Combine(racine.FullName, "un"));
            // Index 1 is the new a.txt. With false as the third argument, c.txt is written
            // directly in cible.
            relu.decompresseFichier(1, cible);
            relu.decompresseFichier(2, cible, false);
            Assert.Equal("nouveau a", File.ReadAllText(Path.Combine(cible.FullName, "a.txt")));
            Assert.Equal("contenu c", File.ReadAllText(Path.Combine(cible.FullName, "c.txt")));
            // With the default third argument, the expected location is the full source path of
            // sous/c.txt without its first character, under cible.
            string cheminConserve = Path.Combine(racine.FullName, "sous", "c.txt").Substring(1);
            relu.decompresseFichier(2, cible);
            Assert.True(File.Exists(Path.Combine(cible.FullName, cheminConserve)));
        }

        [Fact]
        public void MemeFichierAjouteDeuxFois_UneSeuleEntreeEtFichierGarde()
        {
            var fichierZip = new FileInfo(Path.Combine(racine.FullName, "archive.zip"));
            var zip = new BRIDATOZip(fichierZip);
            var a = Fichier("a.txt", "contenu a");
            zip.addFile(a);
            // Adding the same FileInfo twice yields one entry, and the source file stays in place
            // after saving.
            zip.addFile(a);
            zip.saveZip();

            Assert.True(File.Exists(a.FullName));
            Assert.Equal(new[] { "a.txt" }, new BRIDATOZip(fichierZip).fichiers.Select(f => f.fichier.Name));
        }

        [Fact]
        public void EntreeSortantDuRepertoire_EstRefusee()
        {
            var fichierZip = new FileInfo(Path.Combine(racine.FullName, "piege.zip"));
            // Builds an archive directly with SharpZipLib whose only entry "../evade.txt" would
            // land outside the target folder.
            using (var zipOS = new ZipOutputStream(fichierZip.Create()))
            {
                zipOS.PutNextEntry(new ZipEntry("../evade.txt"));
                zipOS.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            var cible = new DirectoryInfo(Path.Combine(racine.FullName, "cible"));

            var zip = new BRIDATOZip(fichierZip);
            // Both extraction methods reject the entry with a BRIDATOException, and nothing is
            // written one level up.
            Assert.StartsWith("Chemin d'entrée invalide", Assert.Throws<BRIDATOException>(() => zip.decompresseAll(cible)).Message);
            Assert.StartsWith("Chemin d'entrée invalide", Assert.Throws<BRIDATOException>(() => zip.decompresseFichier(0, cible)).Message);
            Assert.False(File.Exists(Path.Combine(racine.FullName, "evade.txt")));
        }

        [Fact]
        public void FichierAbsentOuIndiceInvalide_LevenUneBRIDATOException()
        {
            // The archive does not exist yet, so reading its comment throws, as does adding a
            // source file that does not exist.
            var absent = new BRIDATOZip(new FileInfo(Path.Combine(racine.FullName, "absent.zip")));
            Assert.Throws<BRIDATOException>(() => absent.getCommentaire());
            Assert.Throws<BRIDATOException>(() => absent.addFile(new FileInfo(Path.Combine(racine.FullName, "absent.txt"))));

            // After those failures the same instance can still create the archive.
            absent.addFile(Fichier("a.txt", "a"));
            absent.saveZip();
            var zip = new BRIDATOZip(new FileInfo(Path.Combine(racine.FullName, "absent.zip")));
            // The archive holds one entry, so index 1 is out of range.
            Assert.Throws<BRIDATOException>(() => zip.decompresseFichier(1, racine));
        }
    }
}
