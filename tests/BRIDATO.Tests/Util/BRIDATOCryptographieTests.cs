/*
 * Round-trips the BRIDATOCryptographie primitives: string encryption with the default and admin
 * keys, the other string ciphers, password hashes and digests, and zipped or compressed encryption
 * of streams, files and directory trees. Failed decryption is checked to return a sentinel, the
 * input unchanged, or false, instead of throwing. Streams are rewound between writing and reading,
 * and temporary files and folders are removed in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOCryptographieTests
    {
        [Fact]
        public void ChaineCrypteeEstDecryptee_TexteNonCrypteDonneMotDePasseErrone()
        {
            // The accented letter checks that non-ASCII characters survive the round trip.
            string cryptee = BRIDATOCryptographie.BRIDATOCrypte("mot de passe é");

            Assert.NotEqual("mot de passe é", cryptee);
            Assert.Equal("mot de passe é", BRIDATOCryptographie.BRIDATODecrypte(cryptee));
            // Input that was never encrypted decrypts to the MDPERRONE sentinel instead of raising
            // an exception.
            Assert.Equal(BRIDATOCryptographie.MDPERRONE, BRIDATOCryptographie.BRIDATODecrypte("pas crypté"));
        }

        [Fact]
        public void CleAdmin_NeDecrypteQueLesChainesCrypteesAvecElle()
        {
            // Passing true selects the admin key; decrypting with the default key then gives the
            // sentinel.
            string cryptee = BRIDATOCryptographie.BRIDATOCrypte("secret", true);

            Assert.Equal("secret", BRIDATOCryptographie.BRIDATODecrypte(cryptee, true));
            Assert.Equal(BRIDATOCryptographie.MDPERRONE, BRIDATOCryptographie.BRIDATODecrypte(cryptee));
        }

        [Fact]
        public void ChacunDesChiffrementsDeChaineRevientAuTexte()
        {
            // Each entry pairs an encryption with its inverse. Lambdas adapt the calls that do not
            // fit Func<string, string> directly, such as the keyed AES pair.
            var paires = new (Func<string, string> crypte, Func<string, string> decrypte)[]
            {
                (s => BRIDATOCryptographie.BRIDATOCrypteWD(s), s => BRIDATOCryptographie.BRIDATODeCrypteWD(s)),
                (BRIDATOCryptographie.AZCrypte55, BRIDATOCryptographie.AZDecrypte55),
                (BRIDATOCryptographie.CryptageAES128, BRIDATOCryptographie.DecryptageAES128),
                (s => BRIDATOCryptographie.CryptageAES128ChaineAvecCle(s, "clé"), s => BRIDATOCryptographie.DecryptageAES128ChaineAvecCle(s, "clé")),
            };

            foreach (var (crypte, decrypte) in paires)
            {
                // The same non-ASCII sample text goes through every cipher and must come back
                // identical.
                string cryptee = crypte("Écriture n°42");
                Assert.NotEqual("Écriture n°42", cryptee);
                Assert.Equal("Écriture n°42", decrypte(cryptee));
            }
        }

        [Fact]
        public void AES128_UneAutreCleRendLaChaineTelleQuelle()
        {
            string cryptee = BRIDATOCryptographie.CryptageAES128ChaineAvecCle("texte", "clé");

            // With the wrong key, the ciphertext comes back unchanged rather than as an error.
            Assert.Equal(cryptee, BRIDATOCryptographie.DecryptageAES128ChaineAvecCle(cryptee, "autre"));
        }

        [Fact]
        public void Empreintes_HashMotDePasseMD5EtHMAC()
        {
            string hash = BRIDATOCryptographie.GenererHash("motdepasse");

            // ComparerHash matches the right password against the stored hash and rejects a
            // different one.
            Assert.True(BRIDATOCryptographie.ComparerHash(hash, "motdepasse"));
            Assert.False(BRIDATOCryptographie.ComparerHash(hash, "autre"));
            Assert.True(BRIDATOCryptographie.ComparerMotDePasse(hash, "motdepasse"));
            // ComparerMotDePasse accepts a stored value produced either by GenererHash or by
            // BRIDATOCrypte, so both stored forms are checked.
            Assert.True(BRIDATOCryptographie.ComparerMotDePasse(BRIDATOCryptographie.BRIDATOCrypte("motdepasse"), "motdepasse"));
            Assert.False(BRIDATOCryptographie.ComparerMotDePasse(BRIDATOCryptographie.BRIDATOCrypte("motdepasse"), "autre"));
            // Digests are expected as lowercase hexadecimal: 32 characters for MD5, 64 for
            // HMAC-SHA256.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", BRIDATOCryptographie.getMD5Hash("abc"));
            Assert.Equal("f7bc83f430538424b13298e6aa6fb143ef4d59a14946175997479dbc2d1a3cd8",
                BRIDATOCryptographie.GetHMACSHA256("The quick brown fox jumps over the lazy dog", "key"));
        }

        [Fact]
        public void DocumentGed_ZippeCrypteEtRevient_FluxAltereDonneFaux()
        {
            // Repeating a 13-character phrase 1000 times gives 13000 highly redundant bytes, so a
            // smaller output shows the data is compressed before encryption.
            byte[] contenu = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("ligne de GED ", 1000)));
            var cryptee = new MemoryStream();

            Assert.True(BRIDATOCryptographie.BRIDATOZipCrypteDocumentGed(new MemoryStream(contenu), cryptee));
            Assert.True(cryptee.Length < contenu.Length);
            var sortie = new MemoryStream();
            // Writing leaves the position at the end; without rewinding, decryption would read
            // nothing.
            cryptee.Position = 0;
            Assert.True(BRIDATOCryptographie.BRIDATODecrypteDezipDocumentGed(cryptee, sortie));
            Assert.Equal(contenu, sortie.ToArray());

            // Plain, unencrypted bytes make decryption return false instead of throwing.
            Assert.False(BRIDATOCryptographie.BRIDATODecrypteDezipDocumentGed(new MemoryStream(contenu), new MemoryStream()));
        }

        [Fact]
        public void RepertoireGed_ZippeCrypteEtRevientAvecSesSousRepertoires()
        {
            var racine = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bridato_t5_" + Guid.NewGuid().ToString("N")));
            try
            {
                // The nested folder checks that subdirectory structure is restored, not just
                // top-level files.
                var source = racine.CreateSubdirectory("source");
                File.WriteAllText(Path.Combine(source.FullName, "a.txt"), "fichier a");
                File.WriteAllText(Path.Combine(source.CreateSubdirectory("sous").FullName, "b.txt"), "fichier b");
                var cryptee = new MemoryStream();

                Assert.True(BRIDATOCryptographie.BRIDATOZipCrypteRepertoireGed(source, cryptee));
                cryptee.Position = 0;
                // The target folder is not created beforehand; decryption is expected to create it
                // along with "sous".
                var cible = new DirectoryInfo(Path.Combine(racine.FullName, "cible"));
                Assert.True(BRIDATOCryptographie.BRIDATODeZipDeCrypteRepertoireGed(cible, cryptee));

                Assert.Equal("fichier a", File.ReadAllText(Path.Combine(cible.FullName, "a.txt")));
                Assert.Equal("fichier b", File.ReadAllText(Path.Combine(cible.FullName, "sous", "b.txt")));
            }
            finally
            {
                racine.Delete(true);
            }
        }

        [Fact]
        public void CompressCrypteDocument_PetitFluxEtFichierAuDelaDeLaLimiteMemoire()
        {
            byte[] petit = System.Text.Encoding.UTF8.GetBytes("petit document");
            var cryptee = new MemoryStream();
            BRIDATOCryptographie.BRIDATOCompressCrypteDocument(new MemoryStream(petit), cryptee);
            var sortie = new MemoryStream();
            BRIDATOCryptographie.BRIDATODecompressDecrypteDocument(cryptee, sortie);
            Assert.Equal(petit, sortie.ToArray());

            // Des octets aléatoires ne se compressent pas : le fichier chiffré dépasse aussi la limite
            byte[] gros = new byte[BRIDATOCryptographie.TailleLimiteStreamMemoire + 1024];
            // The fixed seed keeps the random content identical on every run, 1024 bytes past
            // TailleLimiteStreamMemoire.
            new Random(5).NextBytes(gros);
            // Three unique temp paths, for the plaintext, the encrypted file and the decrypted
            // file, so the FileInfo overloads are the ones exercised.
            var fichiers = new[] { "clair", "crypte", "retour" }.Select(n => new FileInfo(Path.Combine(Path.GetTempPath(), $"bridato_t5_{n}_{Guid.NewGuid():N}"))).ToArray();
            try
            {
                File.WriteAllBytes(fichiers[0].FullName, gros);
                BRIDATOCryptographie.BRIDATOCompressCrypteDocument(fichiers[0], fichiers[1]);
                // This check makes sure the decryption input is itself larger than the in-memory
                // limit.
                Assert.True(fichiers[1].Length > BRIDATOCryptographie.TailleLimiteStreamMemoire);
                BRIDATOCryptographie.BRIDATODecompressDecrypteDocument(fichiers[1], fichiers[2]);
                // SequenceEqual compares the contents of the two large arrays element by element.
                Assert.True(gros.SequenceEqual(File.ReadAllBytes(fichiers[2].FullName)));
            }
            finally
            {
                foreach (var fichier in fichiers)
                {
                    // FileInfo.Delete does not throw for a missing file, so cleanup works even if
                    // an earlier step failed before creating it.
                    fichier.Delete();
                }
            }
        }
    }
}
