/*
 * Extends OpenIdConnectMessage with access_type and the code-challenge parameters, each stored in
 * the base message's parameter dictionary. It also provides static generators for the random
 * values a login needs. A code verifier is random bytes in base64url, a state value is random
 * bytes in hex, and a challenge is the SHA-256 digest of a verifier in base64url.
 */
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Text;

namespace BRIDATO.Util.OpenId.Modeles
{
    public class BRIDATOOpenIdConnectMessage : OpenIdConnectMessage
    {
        public BRIDATOOpenIdConnectMessage() : base()
        {
        }

        /// <summary>
        /// Used both for token endpoint responses and for redirect query strings that have been
        /// converted to JSON.
        /// </summary>
        public BRIDATOOpenIdConnectMessage(string json) : base(json)
        {
        }

        public string AccessType
        {
            get { return GetParameter("access_type"); }

            set { SetParameter("access_type", value); }
        }

        public string CodeChallenge
        {
            get { return GetParameter("code_challenge"); }

            set { SetParameter("code_challenge", value); }
        }

        public string CodeChallengeMethod
        {
            get { return GetParameter("code_challenge_method"); }

            set { SetParameter("code_challenge_method", value); }
        }

        public string CodeVerifier
        {
            get { return GetParameter("code_verifier"); }

            set { SetParameter("code_verifier", value); }
        }

        /// <summary>
        /// Default 32 bytes gives a 43-character base64url string (ceil(32*4/3) without
        /// padding), within the 43 to 128 characters allowed for a code verifier.
        /// </summary>
        public static string GenerateRandomCodeVerifier(int entropyBytes = 32)
        {
            var bytes = new byte[entropyBytes];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            // Base64url output has no padding and uses '-' and '_', so it can go into a URL
            // unescaped.
            return Base64UrlEncoder.Encode(bytes);
        }

        public static string GenerateRandomState(int entropyBits = 128)
        {
            // The default 128 bits give 16 bytes, written as 32 hex characters.
            var byteCount = entropyBits / 8;
            // Bits are divided with integer division, so 100 bits give 12 bytes, which is 24 hex
            // characters.
            var bytes = new byte[byteCount];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var stringBuilder = new StringBuilder();
            foreach (byte b in bytes)
            {
                stringBuilder.Append(b.ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        public static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha256 = SHA256.Create())
            {
                // The UTF-8 bytes of the verifier are hashed, and the 32-byte digest encodes to 43
                // characters.
                byte[] challengeBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                
                return Base64UrlEncoder.Encode(challengeBytes);
            }
        }
    }
}
