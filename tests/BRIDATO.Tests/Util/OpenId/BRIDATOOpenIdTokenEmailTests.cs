/*
 * Logs in against a short-lived OpenID provider stub and builds BRIDATOOpenIdTokenEmail from the
 * result. The token's address must be FournisseurOpenId.Email. GenererJson must not contain the
 * access or refresh token in clear text, and the JSON constructor must restore the address, both
 * tokens and the expiry. The provider is disposed before the JSON round trip, so reading the token
 * back does not need it.
 */
using BRIDATO.Stubs;
using BRIDATO.Util;
using BRIDATO.Util.OpenId.Client;
using System.Threading.Tasks;
using Xunit;

namespace BRIDATO.Tests.Util.OpenId
{
    public class BRIDATOOpenIdTokenEmailTests
    {
        [Fact]
        public async Task TokenEmail_DepuisConnexion_EmailEtJsonCrypte()
        {
            BRIDATOOpenIdTokenEmail jeton;
            using (FournisseurOpenId fournisseur = new FournisseurOpenId())
            {
                BRIDATOOpenIdResult connexion = await new ClientOpenIdTest(fournisseur).LoginAsync(null, true);
                Assert.True(connexion.Success, connexion.ErrorMessage);
                jeton = new BRIDATOOpenIdTokenEmail(connexion);
            }

            string sJson = jeton.GenererJson();
            BRIDATOOpenIdTokenEmail relu = new BRIDATOOpenIdTokenEmail(sJson);

            Assert.Equal(FournisseurOpenId.Email, jeton.EmailAddress);
            Assert.DoesNotContain(jeton.AccessToken, sJson);
            Assert.DoesNotContain(jeton.RefreshToken, sJson);
            Assert.Equal((jeton.EmailAddress, jeton.AccessToken, jeton.RefreshToken, jeton.AccessTokenValidTo),
                         (relu.EmailAddress, relu.AccessToken, relu.RefreshToken, relu.AccessTokenValidTo));
        }
    }
}
