/*
 * End-to-end test of batch sending with OAuth tokens. It logs in against an OpenID provider stub,
 * builds an email token close to expiry, and starts BRIDATOEnvoiEmailEnLot on a folder watched by
 * a local test SMTP server that accepts only access tokens listed in sJetons. An .eml file named
 * 12_34 dropped after the start must be sent before ArreterEnvoiEnLot returns, report one success
 * with ids 12 and 34, and leave a refreshed token in BridatoToken.
 */
using BRIDATO.Stubs;
using BRIDATO.Util;
using BRIDATO.Util.OpenId.Client;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace BRIDATO.Tests.Util.OpenId
{
    public class BRIDATOEnvoiEmailEnLotOpenIdTests
    {
        [Fact]
        public async Task EnvoiEnLotOpenId_RafraichitLeJetonEtEnvoieEnXoauth2()
        {
            string sJetons = Path.GetTempFileName();
            string sDossier = Path.Combine(Path.GetTempPath(), "bridato_lot_openid_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDossier);
            try
            {
                using (FournisseurOpenId fournisseur = new FournisseurOpenId())
                using (ServeurSmtpTest smtp = new ServeurSmtpTest(fichierJetons: sJetons))
                {
                    BRIDATOOpenIdResult connexion = await new ClientOpenIdTest(fournisseur).LoginAsync(null, true);
                    Assert.True(connexion.Success, connexion.ErrorMessage);
                    BRIDATOOpenIdTokenEmail jeton = new BRIDATOOpenIdTokenEmail(connexion);
                    // An expiry two minutes ahead makes the sender refresh the token before
                    // sending, as NouveauTokenDisponible then confirms.
                    jeton.AccessTokenValidTo = DateTime.UtcNow.AddMinutes(2);
                    // Le serveur SMTP n'accepte que les jetons émis à partir d'ici, donc le jeton rafraîchi
                    fournisseur.JetonAccesEmis += j => File.AppendAllText(sJetons, $"{FournisseurOpenId.Email} {j}\n");
                    string sStatuts = string.Empty;
                    BRIDATOEnvoiEmailEnLot envoi = new BRIDATOEnvoiEmailEnLot("127.0.0.1", smtp.Port, ClientOpenIdTest.Options(fournisseur), jeton);
                    // Each status is appended as "code message factId_corId;", and the ids come
                    // from the file name split at the underscore.
                    envoi.OnEnvoiEnLot += (code, message, factId, corId) => sStatuts += $"{code} {message} {factId}_{corId};";

                    envoi.DemarrerEnvoiEnLot(sDossier, 10);
                    File.WriteAllText(Path.Combine(sDossier, "12_34.eml"), $"From: {FournisseurOpenId.Email}\r\nTo: client@exemple.fr\r\nSubject: Facture\r\n\r\nBonjour\r\n");
                    envoi.ArreterEnvoiEnLot();

                    // Exactly one status is expected, so the file was sent once and without error.
                    Assert.Equal("Succes OK 12_34;", sStatuts);
                    Assert.Contains("Subject: Facture", File.ReadAllText(Assert.Single(smtp.Messages)));
                    Assert.True(envoi.NouveauTokenDisponible);
                    BRIDATOOpenIdTokenEmail nouveau = new BRIDATOOpenIdTokenEmail(envoi.BridatoToken);
                    // The refresh also issues a new refresh token, and the address carries over to
                    // the new token.
                    Assert.NotEqual(jeton.RefreshToken, nouveau.RefreshToken);
                    Assert.Equal(FournisseurOpenId.Email, nouveau.EmailAddress);
                    // The new access token appears in the file, so it is the one the SMTP server
                    // accepted.
                    Assert.Contains(nouveau.AccessToken, File.ReadAllText(sJetons));
                }
            }
            finally
            {
                // The temporary token file and folder are removed even when an assertion fails.
                File.Delete(sJetons);
                Directory.Delete(sDossier, true);
            }
        }
    }
}
