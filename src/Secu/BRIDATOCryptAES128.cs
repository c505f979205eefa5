/*
 * Encrypts and decrypts strings with AES under either a built-in default key or a caller key.
 * CreerAes builds the cipher for both directions from the same key text, so a string decrypts only
 * with the key it was encrypted with. Because each encryption draws a fresh IV, the same input
 * gives a different result each time, and decryption reads the IV back from the first 16 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BRIDATO.Secu
{
    /// <summary>
    /// Chiffrement AES-128 (CBC, IV aléatoire en tête) d'une chaîne, rendu en base64.
    /// La clé de 128 bits est tirée du SHA-256 de la clé texte.
    /// </summary>
    public static class BRIDATOCryptAES128
    {
        private const string CleParDefaut = "BRIDATO";

        public static string CryptageAES128(string chaine) => CryptageAES128ChaineAvecCle(chaine, CleParDefaut);

        public static string DecryptageAES128(string chaineCryptee) => DecryptageAES128ChaineAvecCle(chaineCryptee, CleParDefaut);

        public static string CryptageAES128ChaineAvecCle(string chaine, string cleCryptage)
        {
            // Null and empty strings pass through unchanged in both directions.
            if (string.IsNullOrEmpty(chaine))
            {
                return chaine;
            }

            using (Aes aes = CreerAes(cleCryptage))
            {
                aes.GenerateIV();
                using (ICryptoTransform transform = aes.CreateEncryptor())
                {
                    byte[] donnees = Encoding.UTF8.GetBytes(chaine);
                    byte[] chiffre = transform.TransformFinalBlock(donnees, 0, donnees.Length);
                    // The layout is the IV followed by the ciphertext. Example: "abc" is 3 bytes
                    // and pads to one 16-byte block, giving 32 bytes and 44 base64 characters.
                    byte[] resultat = new byte[aes.IV.Length + chiffre.Length];
                    Buffer.BlockCopy(aes.IV, 0, resultat, 0, aes.IV.Length);
                    Buffer.BlockCopy(chiffre, 0, resultat, aes.IV.Length, chiffre.Length);
                    return Convert.ToBase64String(resultat);
                }
            }
        }

        /// <summary>
        /// Déchiffre ; une chaîne qui n'a pas été chiffrée avec cette clé est rendue telle quelle
        /// </summary>
        public static string DecryptageAES128ChaineAvecCle(string chaineCryptee, string cleCryptage)
        {
            if (string.IsNullOrEmpty(chaineCryptee))
            {
                return chaineCryptee;
            }

            try
            {
                // Several inputs end in the catch below: text that is not base64, data shorter
                // than the 16-byte IV, a padding failure, or bytes that are not valid UTF-8, which
                // the strict UTF8Encoding rejects.
                byte[] donnees = Convert.FromBase64String(chaineCryptee);
                using (Aes aes = CreerAes(cleCryptage))
                {
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(donnees, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (ICryptoTransform transform = aes.CreateDecryptor())
                    {
                        byte[] clair = transform.TransformFinalBlock(donnees, iv.Length, donnees.Length - iv.Length);
                        return new UTF8Encoding(false, true).GetString(clair);
                    }
                }
            }
            catch (Exception)
            {
                return chaineCryptee;
            }
        }

        private static Aes CreerAes(string cleCryptage)
        {
            Aes aes = Aes.Create();
            aes.KeySize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] cle = new byte[16];
                // Only the first 16 of the 32 hash bytes are kept, matching KeySize 128. A null
                // key is hashed as the empty string.
                Buffer.BlockCopy(sha.ComputeHash(Encoding.UTF8.GetBytes(cleCryptage ?? string.Empty)), 0, cle, 0, cle.Length);
                aes.Key = cle;
            }

            return aes;
        }
    }
}
