/*
 * Tests the OpenID Connect client (ClientOpenIdTest) against one FournisseurOpenId stub shared by
 * the whole class through an xUnit class fixture. The cases are interactive code login with PKCE,
 * cancellation, a non-interactive call without a token, altered state or error responses, and a
 * token signed with an unknown key. They also cover reuse of a valid token without any provider
 * request, refresh of a token about to expire, and a refused refresh. NombreAffichages rises only
 * with interactive logins, and NombreRequetes counts calls made to the provider.
 */
using BRIDATO.Stubs;
using BRIDATO.Util.OpenId.Client;
using BRIDATO.Util.OpenId.Modeles;
using System;
using Microsoft.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace BRIDATO.Tests.Util.OpenId
{
    /// <summary>
    /// Created once for the class and disposed after its last test, so every test uses the same
    /// provider.
    /// </summary>
    public sealed class FournisseurOpenIdFixture : IDisposable
    {
        public readonly FournisseurOpenId Fournisseur = new FournisseurOpenId();

        public void Dispose() => Fournisseur.Dispose();
    }

    public class BRIDATOOpenIdClientTests : IClassFixture<FournisseurOpenIdFixture>
    {
        private readonly FournisseurOpenId _fournisseur;

        public BRIDATOOpenIdClientTests(FournisseurOpenIdFixture fixture) => _fournisseur = fixture.Fournisseur;

        [Fact]
        public async Task LoginAsync_Interactif_ConnecteParCodeEtPkce()
        {
            ClientOpenIdTest client = new ClientOpenIdTest(_fournisseur);

            BRIDATOOpenIdResult resultat = await client.LoginAsync(null, true);

            Assert.True(resultat.Success, resultat.ErrorMessage);
            Assert.Equal(FournisseurOpenId.Email, resultat.IdToken.Claims.First(c => c.Type == "email").Value);
            Assert.Equal(_fournisseur.Authority, resultat.AccessToken.Issuer);
            Assert.False(string.IsNullOrEmpty(resultat.Reponse.RefreshToken));
            // Le code_verifier compte de 43 à 128 caractères (RFC 7636)
            Assert.InRange(BRIDATOOpenIdConnectMessage.GenerateRandomCodeVerifier().Length, 43, 128);
        }

        [Fact]
        public async Task LoginAsync_AnnulationOuNonInteractif_SansJeton()
        {
            ClientOpenIdTest client = new ClientOpenIdTest(_fournisseur) { Annuler = true };

            BRIDATOOpenIdResult annule = await client.LoginAsync(null, true);
            // After the cancelled login, a non-interactive call with no token fails with "Token
            // invalide" without showing anything, leaving NombreAffichages at 1.
            BRIDATOOpenIdResult nonInteractif = await client.LoginAsync(null, false);

            Assert.True(annule.Canceled);
            Assert.False(annule.Success);
            Assert.False(nonInteractif.Success);
            Assert.Equal("Token invalide", nonInteractif.ErrorMessage);
            Assert.Equal(1, client.NombreAffichages);
        }

        [Theory]
        [InlineData("state=autre", "state")]
        [InlineData("error=access_denied", "access_denied")]
        public async Task LoginAsync_ReponseIdentificationInvalide_Echoue(string sRetour, string sMessage)
        {
            // Keeps the returned redirect up to "state=" and appends the test value. A different
            // state must be refused, and an error parameter must appear in ErrorMessage.
            ClientOpenIdTest client = new ClientOpenIdTest(_fournisseur) { ModifierRetour = s => s.Substring(0, s.IndexOf("state=")) + sRetour };

            BRIDATOOpenIdResult resultat = await client.LoginAsync(null, true);

            Assert.False(resultat.Success);
            Assert.Contains(sMessage, resultat.ErrorMessage);
        }

        [Fact]
        public async Task LoginAsync_JetonSigneParUneAutreCle_Refuse()
        {
            SigningCredentials signature = _fournisseur.Signature;
            // The provider now signs with a newly generated RSA key, so the client's check is
            // expected to fail with "Signature validation failed".
            _fournisseur.Signature = new SigningCredentials(new RsaSecurityKey(new RSACryptoServiceProvider(2048)) { KeyId = "cle-tests" }, SecurityAlgorithms.RsaSha256);

            BRIDATOOpenIdResult resultat = await new ClientOpenIdTest(_fournisseur).LoginAsync(null, true);
            // The original key is restored before asserting so that later tests on the shared
            // provider can log in.
            _fournisseur.Signature = signature;

            Assert.False(resultat.Success);
            Assert.Contains("Signature validation failed", resultat.ErrorMessage);
        }

        [Fact]
        public async Task LoginAsync_JetonValideRepris_JetonExpirantRafraichi()
        {
            ClientOpenIdTest client = new ClientOpenIdTest(_fournisseur);
            BRIDATOOpenIdToken jeton = new BRIDATOOpenIdToken(await client.LoginAsync(null, true));
            int iRequetes = _fournisseur.NombreRequetes;

            // The token is still far from expiry, so it is accepted without any provider request
            // and without a parsed AccessToken.
            BRIDATOOpenIdResult repris = await client.LoginAsync(jeton, false);
            Assert.True(repris.Success);
            Assert.Null(repris.AccessToken);
            Assert.Equal(iRequetes, _fournisseur.NombreRequetes);

            // With only four minutes left the token is refreshed. The event-based Login is bridged
            // to await through a TaskCompletionSource.
            jeton.AccessTokenValidTo = DateTime.UtcNow.AddMinutes(4);
            TaskCompletionSource<BRIDATOOpenIdResult> fin = new TaskCompletionSource<BRIDATOOpenIdResult>();
            client.EventFinDemande += r => fin.SetResult(r);
            client.Login(jeton, false);
            BRIDATOOpenIdResult rafraichi = await fin.Task;

            Assert.True(rafraichi.Success, rafraichi.ErrorMessage);
            Assert.NotEqual(jeton.RefreshToken, rafraichi.Reponse.RefreshToken);
            // The refresh gives a new refresh token and an access token valid for more than thirty
            // minutes, and NombreAffichages stays at 1.
            Assert.True(rafraichi.AccessToken.ValidTo > DateTime.UtcNow.AddMinutes(30));
            Assert.Equal(1, client.NombreAffichages);
        }

        [Fact]
        public async Task LoginAsync_RafraichissementRefuseNonInteractif_MessageDuServeur()
        {
            ClientOpenIdTest client = new ClientOpenIdTest(_fournisseur);
            // The token has already expired and carries an unknown refresh token. The provider
            // answers invalid_grant, and because the call is non-interactive, nothing is shown.
            BRIDATOOpenIdToken jeton = new BRIDATOOpenIdToken { AccessToken = "perime", RefreshToken = "inconnu", AccessTokenValidTo = DateTime.UtcNow };

            BRIDATOOpenIdResult resultat = await client.LoginAsync(jeton, false);

            Assert.False(resultat.Success);
            Assert.Contains("invalid_grant", resultat.ErrorMessage);
            Assert.Equal(0, client.NombreAffichages);
        }
    }
}
