using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BRIDATO.Secu
{
    /// <summary>
    /// Versions du format des empreintes produites par GenererHash
    /// </summary>
    public enum VersionHash
    {
        V1
    }

    /// <summary>
    /// Chiffrement des chaînes et des flux (AES-256, clé dérivée par PBKDF2), empreintes et HMAC
    /// </summary>
    public static class BRIDATOCrypto
    {
        private const int TailleSel = 16;
        private const int IterationsCle = 10000;
        private const string PhraseCle = "BRIDATO";

        /// <summary>
        /// Chiffre une chaîne ; pbadmin et iCle choisissent la clé utilisée
        /// </summary>
        public static string BRIDATOCrypte(string psChaineACrypter, bool pbadmin = false, int iCle = 0)
            => CrypterChaine(psChaineACrypter, PhraseChaine(pbadmin, iCle));

        /// <summary>
        /// Déchiffre une chaîne ; si elle n'a pas été chiffrée avec cette clé, la chaîne est rendue telle quelle
        /// </summary>
        public static string BRIDATODecrypte(string psChaineADecrypter, bool pbadmin = false, int iCle = 0)
            => DecrypterChaine(psChaineADecrypter, PhraseChaine(pbadmin, iCle));

        private static string PhraseChaine(bool pbadmin, int iCle) => $"{PhraseCle}{(pbadmin ? "ADMIN" : string.Empty)}{iCle}";

        internal static string CrypterChaine(string sChaine, string sPhrase)
        {
            if (string.IsNullOrEmpty(sChaine))
            {
                return sChaine;
            }

            using (var entree = new MemoryStream(Encoding.UTF8.GetBytes(sChaine)))
            using (var sortie = new MemoryStream())
            {
                EncryptStream(entree, sortie, sPhrase);
                return Convert.ToBase64String(sortie.ToArray());
            }
        }

        internal static string DecrypterChaine(string sChaine, string sPhrase)
        {
            if (string.IsNullOrEmpty(sChaine))
            {
                return sChaine;
            }

            try
            {
                using (var entree = new MemoryStream(Convert.FromBase64String(sChaine)))
                using (var sortie = new MemoryStream())
                {
                    DecryptStream(entree, sortie, sPhrase);
                    return new UTF8Encoding(false, true).GetString(sortie.ToArray());
                }
            }
            catch (Exception)
            {
                return sChaine;
            }
        }

        /// <summary>
        /// Chiffre le flux d'entrée (depuis sa position) vers le flux de sortie : sel aléatoire puis données chiffrées.
        /// Les deux flux restent ouverts.
        /// </summary>
        public static void EncryptStream(Stream streamEntree, Stream streamSortie, string password)
        {
            byte[] sel = new byte[TailleSel];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(sel);
            }

            streamSortie.Write(sel, 0, sel.Length);
            using (Aes aes = CreerAes(password, sel))
            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                var crypto = new CryptoStream(new FluxNonFerme(streamSortie), transform, CryptoStreamMode.Write);
                streamEntree.CopyTo(crypto);
                crypto.FlushFinalBlock();
            }
        }

        /// <summary>
        /// Déchiffre un flux produit par EncryptStream. Une clé fausse ou des données altérées lèvent une CryptographicException.
        /// </summary>
        public static void DecryptStream(Stream streamEntree, Stream streamSortie, string password)
        {
            byte[] sel = new byte[TailleSel];
            if (streamEntree.Read(sel, 0, sel.Length) != sel.Length)
            {
                throw new CryptographicException("Flux chiffré trop court");
            }

            using (Aes aes = CreerAes(password, sel))
            using (ICryptoTransform transform = aes.CreateDecryptor())
            using (var crypto = new CryptoStream(new FluxNonFerme(streamEntree), transform, CryptoStreamMode.Read))
            {
                crypto.CopyTo(streamSortie);
            }
        }

        private static Aes CreerAes(string password, byte[] sel)
        {
            using (var derivation = new Rfc2898DeriveBytes(password, sel, IterationsCle, HashAlgorithmName.SHA256))
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = derivation.GetBytes(32);
                aes.IV = derivation.GetBytes(16);
                return aes;
            }
        }

        /// <summary>
        /// Empreinte salée d'une valeur : "V1:sel:empreinte" (PBKDF2-SHA256, en base64)
        /// </summary>
        public static string GenererHash(string val, VersionHash versionHash = VersionHash.V1)
        {
            byte[] sel = new byte[TailleSel];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(sel);
            }

            return $"{versionHash}:{Convert.ToBase64String(sel)}:{Convert.ToBase64String(Empreinte(val, sel))}";
        }

        /// <summary>
        /// Vrai si la valeur donne l'empreinte fournie par GenererHash
        /// </summary>
        public static bool ComparerHash(string hash, string val)
        {
            string[] parties = (hash ?? string.Empty).Split(':');
            if (parties.Length != 3 || parties[0] != VersionHash.V1.ToString())
            {
                return false;
            }

            try
            {
                byte[] attendu = Convert.FromBase64String(parties[2]);
                byte[] calcule = Empreinte(val, Convert.FromBase64String(parties[1]));
                return attendu.Length == calcule.Length && attendu.Zip(calcule, (a, b) => a ^ b).Aggregate(0, (acc, x) => acc | x) == 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] Empreinte(string val, byte[] sel)
        {
            using (var derivation = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(val ?? string.Empty), sel, IterationsCle, HashAlgorithmName.SHA256))
            {
                return derivation.GetBytes(32);
            }
        }

        /// <summary>
        /// Compare un mot de passe stocké (empreinte GenererHash ou chaîne chiffrée par BRIDATOCrypte) à la valeur saisie
        /// </summary>
        public static bool ComparerMotDePasse(string cryptee, string valeur)
        {
            if (ComparerHash(cryptee, valeur))
            {
                return true;
            }

            string decryptee = BRIDATODecrypte(cryptee);
            return decryptee != cryptee && decryptee == valeur;
        }

        /// <summary>
        /// MD5 de la chaîne (UTF-8) en hexadécimal minuscule
        /// </summary>
        public static string getMD5Hash(string cle)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Hexa(md5.ComputeHash(Encoding.UTF8.GetBytes(cle ?? string.Empty)));
            }
        }

        /// <summary>
        /// HMAC-SHA256 du message avec le secret, en hexadécimal minuscule
        /// </summary>
        public static string GetHMACSHA256(string message, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                return Hexa(hmac.ComputeHash(Encoding.UTF8.GetBytes(message ?? string.Empty)));
            }
        }

        private static string Hexa(byte[] octets) => string.Concat(octets.Select(o => o.ToString("x2")));

        /// <summary>
        /// Enveloppe qui laisse ouvert le flux de l'appelant quand le CryptoStream est fermé
        /// </summary>
        private sealed class FluxNonFerme : Stream
        {
            private readonly Stream flux;

            public FluxNonFerme(Stream flux) => this.flux = flux;

            public override bool CanRead => flux.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => flux.CanWrite;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => flux.Flush();
            public override int Read(byte[] buffer, int offset, int count) => flux.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => flux.Write(buffer, offset, count);
        }
    }
}
