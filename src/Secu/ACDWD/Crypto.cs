/*
 * Wraps BRIDATOCrypto with fixed passphrases: two pairs of string functions and GED routines that
 * chain compression with stream encryption. Each GED routine stages the intermediate bytes in a
 * scratch stream from CreerFluxTemporaire, then rewinds that stream before the second stage. Each
 * decrypting routine reverses its matching encrypting routine because both use the GED passphrase.
 * Failures are swallowed and reported as false, and the output stream may already hold partial
 * data by then.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

namespace BRIDATO.Secu.ACDWD
{
    /// <summary>
    /// Chiffrements échangés avec les programmes WinDev et des documents de la GED (compressés puis chiffrés)
    /// </summary>
    public static class Crypto
    {
        private const string PhraseWD = "BRIDATOWD";
        private const string PhraseAZ55 = "AZ55";
        private const string PhraseGed = "BRIDATOGED";

        public static string BRIDATOCrypte(string psChaineACrypter) => BRIDATOCrypto.CrypterChaine(psChaineACrypter, PhraseWD);

        public static string BRIDATODecrypte(string psChaineADecrypter) => BRIDATOCrypto.DecrypterChaine(psChaineADecrypter, PhraseWD);

        public static string AZCrypte55(string psChaineACrypter) => BRIDATOCrypto.CrypterChaine(psChaineACrypter, PhraseAZ55);

        public static string AZDecrypte55(string psChaineADecrypter) => BRIDATOCrypto.DecrypterChaine(psChaineADecrypter, PhraseAZ55);

        /// <summary>
        /// Compresse (gzip) puis chiffre le document ; l'intermédiaire reste en mémoire jusqu'à iTailleLimiteMemoire
        /// </summary>
        public static bool BRIDATOZipCrypteDocumentGed(Stream streamEntree, Stream streamSortie, int iTailleLimiteMemoire)
        {
            try
            {
                // The size is judged from the uncompressed input length, so a compressible input
                // over the limit still goes to disk. A non-seekable input counts as long.MaxValue,
                // which exceeds any int limit, so it always uses a file.
                using (Stream temp = CreerFluxTemporaire(streamEntree.CanSeek ? streamEntree.Length : long.MaxValue, iTailleLimiteMemoire))
                {
                    // IsStreamOwner = false keeps temp open when the gzip stream is disposed,
                    // because temp is rewound and read afterwards.
                    using (var gzip = new GZipOutputStream(temp) { IsStreamOwner = false })
                    {
                        streamEntree.CopyTo(gzip);
                        // Finish writes the gzip trailer before temp is read; without it the
                        // compressed data would be incomplete.
                        gzip.Finish();
                    }

                    // Writing left the position at the end, so without this rewind EncryptStream
                    // would copy nothing.
                    temp.Seek(0, SeekOrigin.Begin);
                    BRIDATOCrypto.EncryptStream(temp, streamSortie, PhraseGed);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Déchiffre puis décompresse un document produit par BRIDATOZipCrypteDocumentGed
        /// </summary>
        public static bool BRIDATODecrypteDezipDocumentGed(Stream streamEntree, Stream streamSortie, int iTailleLimiteMemoire)
        {
            try
            {
                // Here the estimate is the encrypted length, which is slightly larger than the
                // gzip bytes written to temp because of the 16-byte salt and the padding.
                using (Stream temp = CreerFluxTemporaire(streamEntree.CanSeek ? streamEntree.Length : long.MaxValue, iTailleLimiteMemoire))
                {
                    BRIDATOCrypto.DecryptStream(streamEntree, temp, PhraseGed);
                    temp.Seek(0, SeekOrigin.Begin);
                    using (var gzip = new GZipInputStream(temp) { IsStreamOwner = false })
                    {
                        gzip.CopyTo(streamSortie);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Zippe le contenu du répertoire (sous-répertoires compris) puis le chiffre dans le flux
        /// </summary>
        public static bool BRIDATOZipCrypteRepertoireGed(DirectoryInfo repertoireACrypter, Stream streamCrypte)
        {
            try
            {
                // The temp folder plus a GUID name gives a path that cannot clash with another
                // call, because FastZip writes the archive to a file here.
                string fichierZip = Path.Combine(Path.GetTempPath(), $"BRIDATO_{Guid.NewGuid():N}.zip");
                try
                {
                    // true recurses into subdirectories, and the null filter takes every file.
                    new FastZip().CreateZip(fichierZip, repertoireACrypter.FullName, true, null);
                    using (FileStream zip = File.OpenRead(fichierZip))
                    {
                        BRIDATOCrypto.EncryptStream(zip, streamCrypte, PhraseGed);
                    }
                }
                finally
                {
                    // The finally block runs even when zipping or encryption throws, so the
                    // temporary zip is removed on failure too.
                    File.Delete(fichierZip);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Déchiffre le flux produit par BRIDATOZipCrypteRepertoireGed et extrait ses fichiers dans le répertoire.
        /// Une entrée qui sortirait du répertoire est refusée.
        /// </summary>
        public static bool BRIDATODeZipDeCrypteRepertoireGed(DirectoryInfo repertoireDecrypte, Stream streamADecrypter, int iTailleLimiteMemoire)
        {
            try
            {
                using (Stream temp = CreerFluxTemporaire(streamADecrypter.CanSeek ? streamADecrypter.Length : long.MaxValue, iTailleLimiteMemoire))
                {
                    BRIDATOCrypto.DecryptStream(streamADecrypter, temp, PhraseGed);
                    temp.Seek(0, SeekOrigin.Begin);
                    // Overwrite.Always replaces existing files. The trailing flags restore entry
                    // timestamps and leave temp unowned, so the using block disposes it.
                    new FastZip().ExtractZip(temp, repertoireDecrypte.FullName, FastZip.Overwrite.Always, null, null, null, true, false, false);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: lTaille 300000 with a limit of 1048576 gives a MemoryStream. lTaille 2000000
        /// gives a FileStream opened with CreateNew and DeleteOnClose, so disposing it removes the
        /// file.
        /// </summary>
        private static Stream CreerFluxTemporaire(long lTaille, int iTailleLimiteMemoire)
        {
            if (lTaille <= iTailleLimiteMemoire)
            {
                return new MemoryStream();
            }

            return new FileStream(Path.Combine(Path.GetTempPath(), $"BRIDATO_{Guid.NewGuid():N}"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
        }
    }
}
