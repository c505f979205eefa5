/*
 * Checks that GenererJson writes the options without the client secret in clear text, that the
 * options object still returns the clear secret, and that the JSON constructor reads back all five
 * values, including the accented secret.
 */
using BRIDATO.Util.OpenId.Modeles;
using Xunit;

namespace BRIDATO.Tests.Util.OpenId
{
    public class BRIDATOOpenIdOptionsTests
    {
        [Fact]
        public void GenererJson_ReluAvecSecretCrypte()
        {
            BRIDATOOpenIdOptions options = new BRIDATOOpenIdOptions { Authority = "http://127.0.0.1:1", ClientId = "client", ClientSecret = "secret é", Scope = "openid email", RedirectUri = "http://127.0.0.1/retour" };

            string sJson = options.GenererJson();
            BRIDATOOpenIdOptions relues = new BRIDATOOpenIdOptions(sJson);

            Assert.DoesNotContain("secret", sJson);
            Assert.Equal("secret é", options.ClientSecret);
            Assert.Equal(("http://127.0.0.1:1", "client", "secret é", "openid email", "http://127.0.0.1/retour"),
                         (relues.Authority, relues.ClientId, relues.ClientSecret, relues.Scope, relues.RedirectUri));
        }
    }
}
