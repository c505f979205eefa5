/*
 * Holds the token state a caller keeps between logins. LoginAsync reads it to decide whether to
 * reuse the token, refresh it or sign in again.
 */
using BRIDATO.Util.OpenId.Client;
using System;

namespace BRIDATO.Util.OpenId.Modeles
{
    public class BRIDATOOpenIdToken
    {
        public BRIDATOOpenIdToken()
        {
        }

        /// <summary>
        /// Needs both Reponse and the parsed AccessToken, so it cannot be built from a result that
        /// only reused an existing token, because those stay null.
        /// </summary>
        public BRIDATOOpenIdToken(BRIDATOOpenIdResult result)
        {
            this.AccessToken = result.Reponse.AccessToken;
            this.RefreshToken = result.Reponse.RefreshToken;
            // ValidTo is in UTC, which matches the DateTime.UtcNow comparison in LoginAsync.
            this.AccessTokenValidTo = result.AccessToken.ValidTo;
        }

        public BRIDATOOpenIdToken(BRIDATOOpenIdToken token)
        {
            this.AccessToken = token.AccessToken;
            this.RefreshToken = token.RefreshToken;
            this.AccessTokenValidTo = token.AccessTokenValidTo;
        }

        public DateTime AccessTokenValidTo { get; set; }

        public string AccessToken { get; set; } = string.Empty;

        public string RefreshToken { get; set; } = string.Empty;
    }
}
