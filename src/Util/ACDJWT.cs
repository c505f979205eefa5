/*
 * Validates an OAuth2 JSON Web Token against RSA signing keys downloaded from an identity
 * provider. RecupererContenuJWT decodes the token's header and payload into dictionaries.
 * ValiderJetonOauth2 uses the header's kid and alg, and for Microsoft parameters the payload's
 * tid, to fetch the key set, rebuild each matching RSA key and validate the token. The validation
 * rules are chosen by the runtime type of the parameters object. Steps are appended to the logs
 * string, each ending with a semicolon.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace BRIDATO.Util
{
    public static class ACDJWT
    {
        /// <summary>
        /// Nested JSON objects and arrays in the claims come back as Newtonsoft token objects, not
        /// as dictionaries.
        /// </summary>
        public static void RecupererContenuJWT(string token, out Dictionary<string, object> header, out Dictionary<string, object> payload)
        {
            Func<string, Dictionary<string, object>> fromBase64 = (base64) =>
            {
                // Base64url omits the '=' padding, and (length * 3) % 4 restores it: 22 characters
                // gives 66 % 4 = 2 extra, and 27 gives 81 % 4 = 1, so both reach a multiple of
                // four.
                var valeurDecode = base64.Length % 4 == 0 ? base64 : base64.PadRight(base64.Length + (base64.Length * 3) % 4, '=');
                // Maps the URL-safe alphabet back to standard Base64 before decoding.
                var valeurDecodeBytes = Convert.FromBase64String(valeurDecode.Replace("_", "/").Replace("-", "+"));
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(valeurDecodeBytes));
            };
            var jsonWebToken = new JsonWebTokenHandler().ReadJsonWebToken(token);
            header = fromBase64(jsonWebToken.EncodedHeader);
            payload = fromBase64(jsonWebToken.EncodedPayload);
        }
        /// <summary>
        /// Returns true only when the token's alg is RS256, at least one downloaded key has its
        /// kid, and every such key validates it. Network, JSON and missing-claim errors are not
        /// caught.
        /// </summary>
        public static bool ValiderJetonOauth2(ParametresValidationJeton parametres, out string logs)
        {
            byte[] FromBase64Url(string base64Url)
            {
                var base64 = base64Url.Length % 4 == 0 ? base64Url : base64Url.PadRight(base64Url.Length + (base64Url.Length * 3) % 4, '=');
                var padded = base64.Replace("_", "/").Replace("-", "+");
                return Convert.FromBase64String(padded);
            }

            logs = "Validation d'un JWT Oauth2;";
            //Lecture charge utile du jeton
            logs += "Lecture de la charge utile du jeton;";
            // Decoding comes first because the header supplies kid and alg and the payload
            // supplies tid.
            RecupererContenuJWT(parametres.Token, out var header, out var payload);

            //Recupération des clefs fournisseur
            using var httpClient = new HttpClient();
            if (parametres.GetType() == typeof(ParametresValidationJetonMicrosoft))
            {
                var tenantId = Uri.EscapeDataString($"{payload["tid"]}");
                // The rewritten UrlClef stays on the caller's object, so a second call with the
                // same object appends the tenant path again.
                parametres.UrlClef = $"{parametres.UrlClef}{tenantId}/discovery/v2.0/keys";
            }
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, parametres.UrlClef);
            var response = httpClient.SendAsync(request).Result;
            using (var httpContent = response.Content)
            {
                logs += "Recupération des clefs de signature;";
                string result = httpContent.ReadAsStringAsync().Result;
                // An empty body or a failure status returns false without adding a log step.
                if (string.IsNullOrEmpty(result) || !response.IsSuccessStatusCode)
                {
                    return false;
                }
                logs += "Lecture du json jwks;";
                var cles = JsonConvert.DeserializeObject<Dictionary<string, List<CleFournisseurIdentite>>>(result)["keys"];
                var cleTrouvee = false;
                //Verification du jeton
                foreach (var cle in cles)
                {
                    // A header lacking kid or alg throws here instead of returning false.
                    if (cle.kid == (string)header["kid"] && (string)header["alg"] == "RS256")
                    {
                        var keyExponent = cle.e;
                        var keyModulus = cle.n;
                        // The JWK modulus n and exponent e are base64url big-endian integers,
                        // which is the byte layout RSAParameters takes.
                        var rsa = new RSACryptoServiceProvider();
                        var rsaParameters = new RSAParameters()
                        {
                            Modulus = FromBase64Url(keyModulus),
                            Exponent = FromBase64Url(keyExponent)
                        };
                        rsa.ImportParameters(rsaParameters);
                        var securityKey = new RsaSecurityKey(rsa);
                        logs += "Creation des paramètres de validation du jeton;";
                        TokenValidationParameters tokenValidationParameters = null;
                        // A parameters type outside these three names leaves
                        // tokenValidationParameters null.
                        switch (parametres.GetType().Name)
                        {
                            case "ParametresValidationJetonGoogle":
                                tokenValidationParameters = new TokenValidationParameters()
                                {
                                    ValidateIssuer = false,
                                    ValidateAudience = true,
                                    ValidAudience = parametres.ClientId,
                                    ValidateIssuerSigningKey = true,
                                    IssuerSigningKey = securityKey
                                };
                                break;
                            case "ParametresValidationJetonMicrosoft":
                                // The issuer must equal the key entry's issuer template with
                                // {tenantid} replaced by the token's tid.
                                tokenValidationParameters = new TokenValidationParameters()
                                {
                                    ValidateIssuer = true,
                                    ValidIssuer = cle.issuer.Replace("{tenantid}", (string)payload["tid"]),
                                    ValidateAudience = true,
                                    ValidAudience = parametres.ClientId,
                                    ValidateIssuerSigningKey = true,
                                    IssuerSigningKey = securityKey
                                };
                                break;
                            case "ParametresValidationJetonRCA": //Device code flow
                                // The audience is checked only when ClientId is set.
                                tokenValidationParameters = new TokenValidationParameters()
                                {
                                    ValidateIssuer = false,
                                    ValidateAudience = parametres.ClientId != null,
                                    ValidAudience = parametres.ClientId,
                                    ValidateIssuerSigningKey = true,
                                    IssuerSigningKey = securityKey
                                };
                                break;
                        }
                        logs += "Validation du jeton;";
                        // ValidateLifetime keeps its default of true, so expiry is checked too;
                        // validation failures come back in IsValid rather than as exceptions.
                        var resultatValidation = new JsonWebTokenHandler().ValidateTokenAsync(parametres.Token, tokenValidationParameters).Result;
                        if (!resultatValidation.IsValid)
                        {
                            logs += "Jeton invalide;";
                            return false;
                        }
                        cleTrouvee = true;
                    }
                }
                if (!cleTrouvee)
                {
                    logs += "Aucune clef de signature correspondante;";
                    return false;
                }
            }
            logs += "Jeton valide;";
            return true;
        }
    }
}
