/*
 * Provides one entry point for the program's encryption, hashing and compression routines, most of
 * them one-line forwards to BRIDATOCrypto, Crypto or BRIDATOCryptAES128. The document methods work
 * in pairs. Compression gzips the input into a temporary buffer and then encrypts that buffer into
 * the output. Decompression decrypts into a buffer and then gunzips it, so both directions need
 * the same salt and the reverse order of steps. The buffer is kept in memory up to
 * TailleLimiteStreamMemoire bytes of input and in a temporary file above that. Each call rewinds
 * the output stream to its start before returning.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BRIDATO.Secu;
using BRIDATO.Secu.ACDWD;
using ICSharpCode.SharpZipLib.GZip;

namespace BRIDATO.Util
{
    /// <summary>
    /// Cette classe permet de chiffrer/déchiffrer
    /// </summary>
    public class BRIDATOCryptographie
    {
        /// <summary>
        /// 16777216 is 16 × 1024 × 1024 bytes (16 MiB). Inputs longer than this are buffered on
        /// disk instead of in a MemoryStream, and the same limit is passed to the GED stream
        /// routines.
        /// </summary>
        public const int TailleLimiteStreamMemoire = 16777216;

        /// <summary>
        /// Sentinel that BRIDATODecrypte returns in place of decrypted text.
        /// </summary>
        public const string MDPERRONE = "MDPERRONE";
        public static string GenererHash(string val, VersionHash versionHash = VersionHash.V1) => BRIDATOCrypto.GenererHash(val, versionHash);

        public static bool ComparerHash(string hash, string val) => BRIDATOCrypto.ComparerHash(hash, val);

        public static bool ComparerMotDePasse(string cryptee, string valeur) => BRIDATOCrypto.ComparerMotDePasse(cryptee, valeur);

        public static string BRIDATODecrypte(string psChaineADecrypter, bool pbadmin = false)
        {
            string res = BRIDATOCrypto.BRIDATODecrypte(psChaineADecrypter, pbadmin);

            // An output identical to the input is treated as a failed decryption, so a value that
            // really decrypts to itself also comes back as MDPERRONE.
            if (res == psChaineADecrypter)
            {
                return MDPERRONE;
            }

            return res;
        }

        public static string BRIDATOCrypte(string psChaineACrypter, bool pbadmin = false) => BRIDATOCrypto.BRIDATOCrypte(psChaineACrypter, pbadmin);

        public static string BRIDATOCrypteWD(string psChaineACrypter, bool pbadmin = false) => Crypto.BRIDATOCrypte(psChaineACrypter);

        public static string BRIDATODeCrypteWD(string psChaineADecrypter, bool pbadmin = false) => Crypto.BRIDATODecrypte(psChaineADecrypter);

		/// <summary>
		/// Méthode uniquement utilisée pour l'export d'écriture comptable dont la méthode de cryptage est très mauvaise
		/// </summary>
        public static string AZCrypte55(string psChaineAcrypter) => Crypto.AZCrypte55(psChaineAcrypter);

		/// <summary>
		/// Méthode uniquement utilisée pour l'import d'écriture comptable dont la méthode de cryptage est très mauvaise
		/// </summary>
		public static string AZDecrypte55(string psChaineADecrypter) => Crypto.AZDecrypte55(psChaineADecrypter);

        /// <summary>
        /// Méthode utilisée pour crypter et compresser un document depuis un stream vers un stream
        /// sans utilisation du temporaire
        /// </summary>
        public static bool BRIDATOZipCrypteDocumentGed(Stream streamEntree, Stream streamSortie) => Crypto.BRIDATOZipCrypteDocumentGed(streamEntree, streamSortie, TailleLimiteStreamMemoire);

        /// <summary>
        /// Méthode utilisée pour decrypter et decompresser un document depuis un stream vers un stream
        /// sans utilisation du temporaire
        /// </summary>
        public static bool BRIDATODecrypteDezipDocumentGed(Stream streamEntree, Stream streamSortie) => Crypto.BRIDATODecrypteDezipDocumentGed(streamEntree, streamSortie, TailleLimiteStreamMemoire);

        public static bool BRIDATOZipCrypteRepertoireGed(DirectoryInfo repertoireACrypter, Stream streamCrypte) => Crypto.BRIDATOZipCrypteRepertoireGed(repertoireACrypter, streamCrypte);

        public static bool BRIDATODeZipDeCrypteRepertoireGed(DirectoryInfo repertoireDecrypte, Stream streamADecrypter) => Crypto.BRIDATODeZipDeCrypteRepertoireGed(repertoireDecrypte, streamADecrypter, TailleLimiteStreamMemoire);

        public static void BRIDATOCompressCrypteDocument(FileInfo fichierEntree, FileInfo fichierSortie)
        {
            using FileStream fileStreamEntree = fichierEntree.OpenRead();
            using FileStream fileStreamSortie = fichierSortie.Create();
            BRIDATOCompressCrypteDocument(fileStreamEntree, fileStreamSortie);
            fichierSortie.Refresh();
        }

        public static void BRIDATOCompressCrypteDocument(Stream streamEntree, Stream streamSortie)
        {
            // Length requires a seekable input. It measures the uncompressed size, so a 20 MB
            // input goes to a temporary file even if it would compress below the limit.
            if (streamEntree.Length > TailleLimiteStreamMemoire)
            {
                // The GUID in the name stops concurrent calls from sharing a temporary file.
                FileInfo fichierTemporaire = new FileInfo(Path.Combine(Path.GetTempPath(), $@"pancc_{Guid.NewGuid()}"));
                // The using declaration below closes the file stream at the end of this try block,
                // before the finally block deletes the file.
                try
                {
                    using FileStream tempStream = fichierTemporaire.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                    TraiterFlux(tempStream);
                }
                finally
                {
                    // Refresh updates Exists, so the file is deleted only if it was created, even
                    // when opening or processing threw.
                    fichierTemporaire.Refresh();
                    if (fichierTemporaire.Exists)
                    {
                        fichierTemporaire.Delete();
                    }
                }
            }
            else
            {
                using MemoryStream tempStream = new MemoryStream();
                TraiterFlux(tempStream);
            }

            // The output must be seekable. It is left at position 0 so the caller can read the
            // result straight away.
            streamSortie.Seek(0, SeekOrigin.Begin);

            void TraiterFlux(Stream tempStream)
            {
                // IsStreamOwner = false keeps the temporary buffer open after the gzip stream is
                // disposed, because the buffer is rewound and read right afterwards.
                using (GZipOutputStream gzipStream = new GZipOutputStream(tempStream) { IsStreamOwner = false })
                {
                    // SharpZipLib levels run from 0 (store) to 9 (best). Level 5 balances speed
                    // against size.
                    gzipStream.SetLevel(5);
                    streamEntree.CopyTo(gzipStream);
                    // Finish writes the remaining compressed data and the gzip trailer into the
                    // buffer. This finishes before the buffer is rewound and encrypted.
                    gzipStream.Finish();
                }

                tempStream.Seek(0, SeekOrigin.Begin);

                // Le sel est obliatoire pour ce cryptage
                BRIDATOCrypto.EncryptStream(tempStream, streamSortie, "BRIDATO");
            }
        }

        public static void BRIDATODecompressDecrypteDocument(FileInfo fichierEntree, FileInfo fichierSortie)
        {
            using var fileStreamEntree = fichierEntree.OpenRead();
            using var fileStreamSortie = fichierSortie.Create();
            BRIDATODecompressDecrypteDocument(fileStreamEntree, fileStreamSortie);
            fichierSortie.Refresh();
        }

        public static void BRIDATODecompressDecrypteDocument(Stream streamEntree, Stream streamSortie)
        {
            // Here the threshold applies to the encrypted, compressed input, not to the size that
            // will be written out.
            if (streamEntree.Length > TailleLimiteStreamMemoire)
            {
                FileInfo fichierTemporaire = new FileInfo(Path.Combine(Path.GetTempPath(), $@"pancc_{Guid.NewGuid()}"));
                try
                {
                    using (var tempStream = fichierTemporaire.Open(System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                    {
                        TraiterFlux(tempStream);
                    }
                }
                finally
                {
                    fichierTemporaire.Refresh();
                    if (fichierTemporaire.Exists)
                    {
                        fichierTemporaire.Delete();
                    }
                }
            }
            else
            {
                using (var tempStream = new System.IO.MemoryStream())
                {
                    TraiterFlux(tempStream);
                }
            }

            streamSortie.Seek(0, System.IO.SeekOrigin.Begin);

            void TraiterFlux(Stream tempStream)
            {
                // Le sel est obligatoire pour ce decryptage !
                BRIDATOCrypto.DecryptStream(streamEntree, tempStream, "BRIDATO");
                // Rewinds the buffer so the gzip reader starts at the first decrypted byte and not
                // at the end, where decryption stopped.
                tempStream.Seek(0, System.IO.SeekOrigin.Begin);

                using (GZipInputStream gzipStream = new GZipInputStream(tempStream) { IsStreamOwner = false })
                {
                    gzipStream.CopyTo(streamSortie);
                }
            }
        }

        public static string getMD5Hash(string cle) => BRIDATOCrypto.getMD5Hash(cle);

        public static string GetHMACSHA256(string message, string secret) => BRIDATOCrypto.GetHMACSHA256(message, secret);

        public static string CryptageAES128ChaineAvecCle(string chaine, string cleCryptage) => BRIDATOCryptAES128.CryptageAES128ChaineAvecCle(chaine, cleCryptage);

        public static string CryptageAES128(string chaine) => BRIDATOCryptAES128.CryptageAES128(chaine);

        public static string DecryptageAES128ChaineAvecCle(string chaineCryptee, string cleCryptage) => BRIDATOCryptAES128.DecryptageAES128ChaineAvecCle(chaineCryptee, cleCryptage);

        public static string DecryptageAES128(string chaineCryptee) => BRIDATOCryptAES128.DecryptageAES128(chaineCryptee);
    }
}
