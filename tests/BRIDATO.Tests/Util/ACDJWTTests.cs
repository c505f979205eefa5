/*
 * Tests token reading and OAuth2 validation in ACDJWT against a local HTTP stub that stands in for
 * real key endpoints. The constructor serves the public half of the test RSA key as a one-key JWKS
 * on a loopback port chosen by the system. It gives the same answer to every request and queues
 * each requested path, so the tests can check which URL a parameter type built. Jeton signs tokens
 * with a chosen key, audience and issuer. The RCA, Google and Microsoft parameter types accept a
 * token signed with the served key and reject one signed with another key or made for another
 * audience.
 */
using BRIDATO.Util;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class ACDJWTTests : IDisposable
    {
        private const string Tenant = "7c1a-tenant";
        /// <summary>
        /// xUnit creates a new instance for each Fact, so each test gets its own key, listener and
        /// path queue.
        /// </summary>
        private readonly RSA _cle = RSA.Create(2048);
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after Start to build _url.
        /// </summary>
        private readonly TcpListener _ecoute = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<string> _chemins = new ConcurrentQueue<string>();
        private readonly string _url;

        /// <summary>
        /// Sert la clé publique de test en JWKS (kid "cle1") sur 127.0.0.1 à toute adresse demandée
        /// </summary>
        public ACDJWTTests()
        {
            RSAParameters p = _cle.ExportParameters(false);
            string jwks = "{\"keys\":[{\"kty\":\"RSA\",\"use\":\"sig\",\"kid\":\"cle1\",\"n\":\"" + Base64UrlEncoder.Encode(p.Modulus)
                + "\",\"e\":\"" + Base64UrlEncoder.Encode(p.Exponent) + "\",\"issuer\":\"https://login.microsoftonline.com/{tenantid}/v2.0\"}]}";
            _ecoute.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)_ecoute.LocalEndpoint).Port}/";
            // The thread is a background thread, so it does not keep the process alive. Stop in
            // Dispose makes AcceptTcpClient throw, and the catch then ends the loop.
            new Thread(() =>
            {
                try
                {
                    for (; ; )
                    {
                        using (TcpClient client = _ecoute.AcceptTcpClient())
                        using (var flux = client.GetStream())
                        {
                            var lecteur = new StreamReader(flux, Encoding.ASCII);
                            // Keeps only the path, the second token of the request line, then
                            // reads header lines until the blank line that ends them.
                            _chemins.Enqueue(lecteur.ReadLine().Split(' ')[1]);
                            while (!string.IsNullOrEmpty(lecteur.ReadLine())) { }
                            // Content-Length counts UTF-8 bytes, not characters, and Connection:
                            // close tells the client that the body ends when the socket closes.
                            byte[] reponse = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nConnection: close\r\n"
                                + $"Content-Length: {Encoding.UTF8.GetByteCount(jwks)}\r\n\r\n{jwks}");
                            flux.Write(reponse, 0, reponse.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _ecoute.Stop();

        /// <summary>
        /// KeyId "cle1" matches the kid served in the JWKS, so a validator can pick the served key
        /// by its id. The token is signed with RS256.
        /// </summary>
        private static string Jeton(RSA cle, string audience, string emetteur) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Audience = audience,
            Issuer = emetteur,
            // "?????" s'encode en base64url avec un '_'
            Claims = new Dictionary<string, object> { ["tid"] = Tenant, ["nom"] = "Dupont ?????" },
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(cle) { KeyId = "cle1" }, SecurityAlgorithms.RsaSha256)
        });

        [Fact]
        public void JetonSigneParLaCleServie_EstLuEtValide()
        {
            string jeton = Jeton(_cle, "client-app", $"https://login.microsoftonline.com/{Tenant}/v2.0");

            // RecupererContenuJWT decodes the header and payload without checking the signature;
            // the nom claim comes back unchanged.
            ACDJWT.RecupererContenuJWT(jeton, out var entete, out var charge);
            Assert.Equal("cle1", entete["kid"]);
            Assert.Equal("RS256", entete["alg"]);
            Assert.Equal("Dupont ?????", charge["nom"]);

            // Each parameter type resolves keys in its own way: the RCA type uses the full URL
            // given, the Google type uses UrlClef plus "certs", and the Microsoft type builds a
            // path from its base URL. The logs are passed as the failure message.
            Assert.True(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonRCA(jeton, _url + "keys"), out string logs), logs);
            Assert.True(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonGoogle("client-app", jeton) { UrlClef = _url + "certs" }, out logs), logs);
            Assert.True(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonMicrosoft("client-app", jeton) { UrlClef = _url }, out logs), logs);
            Assert.EndsWith("Jeton valide;", logs);
            // The path contains Tenant, so the Microsoft type builds the keys path from the
            // token's tid claim.
            Assert.Contains($"/{Tenant}/discovery/v2.0/keys", _chemins);
        }

        [Fact]
        public void JetonSigneParUneAutreCleOuPourUneAutreAudience_EstRefuse()
        {
            string autreCle = Jeton(RSA.Create(2048), "client-app", "https://rca.exemple.fr");
            // Logs ending with "Validation du jeton;Jeton invalide;" show that the keys were
            // fetched and the signature check then failed.
            Assert.False(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonRCA(autreCle, _url + "keys"), out string logs));
            Assert.EndsWith("Validation du jeton;Jeton invalide;", logs);

            string autreAudience = Jeton(_cle, "autre-app", "https://accounts.google.com");
            Assert.False(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonGoogle("client-app", autreAudience) { UrlClef = _url + "certs" }, out logs));
            Assert.EndsWith("Validation du jeton;Jeton invalide;", logs);
            // Setting ClientId on the RCA parameters makes the validator reject a token whose
            // audience differs, while the same type accepted the first test's token without it.
            Assert.False(ACDJWT.ValiderJetonOauth2(new ParametresValidationJetonRCA(autreAudience, _url + "keys") { ClientId = "client-app" }, out logs));
            Assert.EndsWith("Validation du jeton;Jeton invalide;", logs);
        }
    }
}
