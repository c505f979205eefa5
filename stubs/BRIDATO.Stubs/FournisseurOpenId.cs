// Stand-in d'un fournisseur OpenID Connect (service d'identification) pour les tests : HttpListener sur 127.0.0.1,
// découverte, JWKS, autorisation (code + PKCE S256) pour son seul utilisateur, jetons RS256 et rafraîchissement.
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BRIDATO.Stubs
{
    public sealed class FournisseurOpenId : ServeurHttpStub
    {
        public const string ClientId = "bridato-tests";
        public const string ClientSecret = "secret-tests";
        public const string Email = "utilisateur@bridato.test";
        private const int DureeJetons = 3600;

        private readonly RSAParameters _cle;
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> _codes = new ConcurrentDictionary<string, Dictionary<string, string>>();
        private readonly ConcurrentDictionary<string, bool> _jetonsRafraichissement = new ConcurrentDictionary<string, bool>();

        /// <summary>Adresse de l'autorité (issuer), port libre choisi au lancement</summary>
        public string Authority => sAdresse;

        /// <summary>Clé qui signe les jetons émis (celle publiée dans le JWKS au départ)</summary>
        public SigningCredentials Signature { get; set; }

        /// <summary>Levé à chaque jeton d'accès émis (pour le faire accepter par un autre serveur de test)</summary>
        public event Action<string> JetonAccesEmis;

        /// <summary>Nombre de requêtes reçues (découverte et JWKS compris)</summary>
        public int NombreRequetes;

        public FournisseurOpenId()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            _cle = rsa.ExportParameters(false);
            Signature = new SigningCredentials(new RsaSecurityKey(rsa) { KeyId = "cle-tests" }, SecurityAlgorithms.RsaSha256);
        }

        protected override void Traiter(HttpListenerContext contexte)
        {
            System.Threading.Interlocked.Increment(ref NombreRequetes);
            try
            {
                Repondre(contexte);
            }
            catch (Exception ex)
            {
                Ecrire(contexte.Response, 500, ex.Message);
            }
        }

        private void Repondre(HttpListenerContext contexte)
        {
            HttpListenerResponse reponse = contexte.Response;
            switch (contexte.Request.Url.AbsolutePath)
            {
                case "/.well-known/openid-configuration":
                    Ecrire(reponse, 200, new
                    {
                        issuer = Authority,
                        authorization_endpoint = Authority + "/authorize",
                        token_endpoint = Authority + "/token",
                        jwks_uri = Authority + "/jwks",
                        response_types_supported = new[] { "code" },
                        subject_types_supported = new[] { "public" },
                        id_token_signing_alg_values_supported = new[] { "RS256" },
                        grant_types_supported = new[] { "authorization_code", "refresh_token" },
                        code_challenge_methods_supported = new[] { "S256" }
                    });
                    break;
                case "/jwks":
                    Ecrire(reponse, 200, new
                    {
                        keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = "cle-tests", n = Base64UrlEncoder.Encode(_cle.Modulus), e = Base64UrlEncoder.Encode(_cle.Exponent) } }
                    });
                    break;
                case "/authorize":
                    Autoriser(contexte.Request.QueryString.AllKeys.ToDictionary(k => k, k => contexte.Request.QueryString[k]), reponse);
                    break;
                case "/token":
                    string sCorps = new StreamReader(contexte.Request.InputStream).ReadToEnd();
                    Dictionary<string, string> formulaire = sCorps.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('='))
                        .ToDictionary(p => Decoder(p[0]), p => p.Length > 1 ? Decoder(p[1]) : string.Empty);
                    DelivrerJetons(formulaire, reponse);
                    break;
                default:
                    Ecrire(reponse, 404, "inconnu");
                    break;
            }
        }

        /// <summary>
        /// L'utilisateur de test est identifié d'office : renvoi vers redirect_uri avec le code et le state
        /// </summary>
        private void Autoriser(Dictionary<string, string> demande, HttpListenerResponse reponse)
        {
            // Unlike an OpenID Connect provider, this stub neither requires the openid scope nor
            // checks redirect_uri against registered addresses, so any non-empty redirect_uri is
            // accepted.
            if (Valeur(demande, "client_id") != ClientId || Valeur(demande, "response_type") != "code"
                || Valeur(demande, "code_challenge_method") != "S256" || string.IsNullOrEmpty(Valeur(demande, "code_challenge"))
                || string.IsNullOrEmpty(Valeur(demande, "redirect_uri")))
            {
                Ecrire(reponse, 400, new { error = "invalid_request" });
                return;
            }

            string sCode = Aleatoire();
            // Codes stay valid until redeemed and never expire, whereas OAuth 2.0 expects
            // authorization codes to be short-lived.
            _codes[sCode] = demande;
            reponse.StatusCode = 302;
            // When the request has no state, the stub still appends an empty state= parameter,
            // whereas OAuth 2.0 returns state only when the client sent one.
            reponse.RedirectLocation = $"{demande["redirect_uri"]}?code={sCode}&state={Uri.EscapeDataString(Valeur(demande, "state") ?? string.Empty)}";
            reponse.Close();
        }

        private void DelivrerJetons(Dictionary<string, string> formulaire, HttpListenerResponse reponse)
        {
            // The client is authenticated only from client_id and client_secret in the form body.
            // OAuth 2.0 servers must also accept HTTP Basic authentication, which this stub
            // answers with 401 because the form then has no client_id.
            if (Valeur(formulaire, "client_id") != ClientId || Valeur(formulaire, "client_secret") != ClientSecret)
            {
                Ecrire(reponse, 401, new { error = "invalid_client" });
                return;
            }

            string sNonce = null;
            switch (Valeur(formulaire, "grant_type"))
            {
                case "authorization_code":
                    // Un code ne sert qu'une fois, pour la même redirect_uri et le vérificateur dont il porte l'empreinte
                    if (!_codes.TryRemove(Valeur(formulaire, "code") ?? string.Empty, out Dictionary<string, string> demande)
                        || Valeur(formulaire, "redirect_uri") != demande["redirect_uri"]
                        || Empreinte(Valeur(formulaire, "code_verifier") ?? string.Empty) != demande["code_challenge"])
                    {
                        Ecrire(reponse, 400, new { error = "invalid_grant", error_description = "code ou code_verifier refusé" });
                        return;
                    }
                    sNonce = Valeur(demande, "nonce");
                    break;
                case "refresh_token":
                    if (!_jetonsRafraichissement.TryRemove(Valeur(formulaire, "refresh_token") ?? string.Empty, out _))
                    {
                        Ecrire(reponse, 400, new { error = "invalid_grant", error_description = "refresh_token inconnu ou déjà utilisé" });
                        return;
                    }
                    break;
                default:
                    Ecrire(reponse, 400, new { error = "unsupported_grant_type" });
                    return;
            }

            string sRafraichissement = Aleatoire();
            string sAcces = Jeton(null);
            _jetonsRafraichissement[sRafraichissement] = true;
            JetonAccesEmis?.Invoke(sAcces);
            // Only Content-Type is set, with no Cache-Control: no-store header, which OAuth 2.0
            // requires on token responses.
            Ecrire(reponse, 200, new
            {
                token_type = "Bearer",
                expires_in = DureeJetons,
                id_token = Jeton(sNonce),
                access_token = sAcces,
                refresh_token = sRafraichissement
            });
        }

        private string Jeton(string sNonce)
        {
            long lMaintenant = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JwtPayload contenu = new JwtPayload
            {
                ["iss"] = Authority,
                ["sub"] = "utilisateur-tests",
                ["aud"] = ClientId,
                ["iat"] = lMaintenant,
                ["exp"] = lMaintenant + DureeJetons,
                ["email"] = Email
            };
            if (sNonce != null)
            {
                contenu["nonce"] = sNonce;
            }

            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader(Signature), contenu));
        }

        private static string Empreinte(string sVerificateur)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Base64UrlEncoder.Encode(sha.ComputeHash(Encoding.ASCII.GetBytes(sVerificateur)));
            }
        }

        private static string Aleatoire()
        {
            byte[] octets = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(octets);
            }
            return Base64UrlEncoder.Encode(octets);
        }

        private static string Valeur(Dictionary<string, string> dictionnaire, string sCle) => dictionnaire.TryGetValue(sCle, out string sValeur) ? sValeur : null;

        private static string Decoder(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        private static void Ecrire(HttpListenerResponse reponse, int iStatut, object contenu)
        {
            byte[] octets = Encoding.UTF8.GetBytes(contenu as string ?? JsonConvert.SerializeObject(contenu));
            reponse.StatusCode = iStatut;
            reponse.ContentType = "application/json";
            reponse.OutputStream.Write(octets, 0, octets.Length);
            reponse.Close();
        }
    }
}
