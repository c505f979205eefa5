/*
 * Builds and checks each step of an OpenID Connect authorization code flow with PKCE. Callers
 * perform the HTTP exchanges, passing in the HttpClient and the parsed replies. The configuration
 * is fetched first: it supplies the authorization endpoint for the request message, and the issuer
 * and signing keys for token validation. The caller must keep the message and codeVerifier from
 * GenererMessageAuthentification, because the verifier goes into the token request body, the state
 * is checked against the reply and the nonce against the identity token.
 */
using BRIDATO.Util.OIDC;
using BRIDATO.Util.OpenId.Modeles;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRIDATO.Util.OpenId.Client
{
    /// <summary>
    /// Échanges avec l'autorité OpenID : configuration, demande d'identification (state, nonce, PKCE S256),
    /// corps des requêtes de jeton et validation des réponses
    /// </summary>
    public class BRIDATOOpenId
    {
        protected readonly BRIDATOOpenIdOptions _options;

        public BRIDATOOpenId(BRIDATOOpenIdOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Document de découverte de l'autorité et ses clés de signature (HTTP admis seulement en boucle locale)
        /// </summary>
        protected Task<OpenIdConnectConfiguration> RecupererOIDCConfiguration(HttpClient httpClient, CancellationToken cancellationToken)
        {
            string sAdresse = _options.Authority.TrimEnd('/') + "/.well-known/openid-configuration";
            // HTTPS is enforced unless the authority is a loopback address, so plain HTTP is
            // accepted only on the local machine.
            HttpDocumentRetriever recuperateur = new HttpDocumentRetriever(httpClient) { RequireHttps = !new Uri(sAdresse).IsLoopback };

            // This call also loads the signing keys from the document's key set, which
            // ValiderJeton relies on.
            return OpenIdConnectConfigurationRetriever.GetAsync(sAdresse, recuperateur, cancellationToken);
        }

        /// <summary>
        /// Message de demande d'identification ; le vérificateur PKCE est rendu pour l'échange du code
        /// </summary>
        protected BRIDATOOpenIdConnectMessage GenererMessageAuthentification(OpenIdConnectConfiguration config, out string codeVerifier)
        {
            // The verifier is returned rather than stored, so the object keeps no per-login state.
            codeVerifier = BRIDATOOpenIdConnectMessage.GenerateRandomCodeVerifier();

            // State and nonce are drawn separately, and the challenge is the S256 hash of the
            // verifier.
            return new BRIDATOOpenIdConnectMessage
            {
                IssuerAddress = config.AuthorizationEndpoint,
                ClientId = _options.ClientId,
                RedirectUri = _options.RedirectUri,
                Scope = _options.Scope,
                ResponseType = OpenIdConnectResponseType.Code,
                State = BRIDATOOpenIdConnectMessage.GenerateRandomState(),
                Nonce = BRIDATOOpenIdConnectMessage.GenerateRandomState(),
                CodeChallenge = BRIDATOOpenIdConnectMessage.GenerateCodeChallenge(codeVerifier),
                CodeChallengeMethod = OpenIdConnectChallengeMethod.SHA256,
                AccessType = OpenIdConnectAccessType.Offline
            };
        }

        /// <summary>
        /// This is the body of the code-for-token exchange. The redirect URI repeats the one sent
        /// in the authorization request, and the verifier lets the authority check the earlier
        /// challenge.
        /// </summary>
        protected HttpContent GenererPostDataToken(string code, string codeVerifier)
        {
            return GenererPostData(new Dictionary<string, string>
            {
                [OpenIdConnectParameterNames.GrantType] = OpenIdConnectGrantTypes.AuthorizationCode,
                [OpenIdConnectParameterNames.Code] = code,
                [OpenIdConnectParameterNames.RedirectUri] = _options.RedirectUri,
                [BRIDATOOpenIdConnectParameterNames.CodeVerifier] = codeVerifier
            });
        }

        /// <summary>
        /// This is the refresh body; the scope is resent from the options.
        /// </summary>
        protected HttpContent GenererPostDataRefresh(string refreshToken)
        {
            return GenererPostData(new Dictionary<string, string>
            {
                [OpenIdConnectParameterNames.GrantType] = OpenIdConnectGrantTypes.RefreshToken,
                [OpenIdConnectParameterNames.RefreshToken] = refreshToken,
                [OpenIdConnectParameterNames.Scope] = _options.Scope
            });
        }

        private HttpContent GenererPostData(Dictionary<string, string> pDonnees)
        {
            // Adds client_id to every body. The secret is sent only when one is configured, so
            // without it the client relies on PKCE alone. The caller's dictionary is modified in
            // place.
            pDonnees[OpenIdConnectParameterNames.ClientId] = _options.ClientId;
            if (!string.IsNullOrEmpty(_options.ClientSecret))
            {
                pDonnees[OpenIdConnectParameterNames.ClientSecret] = _options.ClientSecret;
            }

            return new FormUrlEncodedContent(pDonnees);
        }

        /// <summary>
        /// La réponse de l'autorité ne doit porter aucune erreur et rendre le state envoyé
        /// </summary>
        protected void ValiderReponseAuthentification(BRIDATOOpenIdConnectMessage authentification, BRIDATOOpenIdConnectMessage reponse)
        {
            // The error is checked before the state, so an error reply with no state reports the
            // authority's message rather than a state mismatch.
            if (!string.IsNullOrEmpty(reponse.Error))
            {
                throw new Exception($"{reponse.Error} {reponse.ErrorDescription}".Trim());
            }

            if (reponse.State != authentification.State)
            {
                throw new Exception("Le state de la réponse ne correspond pas à celui de la demande");
            }
        }

        protected async Task<(JwtSecurityToken idToken, JwtSecurityToken accessToken)> ValiderReponseToken(OpenIdConnectConfiguration config,
                                                                                                          BRIDATOOpenIdConnectMessage authentification,
                                                                                                          BRIDATOOpenIdConnectMessage reponse)
        {
            var tokens = await ValiderReponseRefresh(config, reponse);
            // The nonce is checked only here, after the signature, issuer, audience and lifetime
            // checks have passed, so a call through ValiderReponseRefresh alone is not bound to
            // any nonce.
            if (tokens.idToken.Payload.Nonce != authentification.Nonce)
            {
                throw new Exception("Le nonce du jeton d'identité ne correspond pas à celui de la demande");
            }

            return tokens;
        }

        /// <summary>
        /// Les jetons d'identité et d'accès doivent être signés par l'autorité, émis par elle et pour ce client, et en cours de validité
        /// </summary>
        protected async Task<(JwtSecurityToken idToken, JwtSecurityToken accessToken)> ValiderReponseRefresh(OpenIdConnectConfiguration config, BRIDATOOpenIdConnectMessage reponse)
        {
            // Validates the identity token first and the access token second, awaiting each in
            // turn. The access token must itself be a JWT issued for ClientId, and the first
            // failure throws before the other token is checked.
            return (await ValiderJeton(config, reponse.IdToken), await ValiderJeton(config, reponse.AccessToken));
        }

        private async Task<JwtSecurityToken> ValiderJeton(OpenIdConnectConfiguration config, string sJeton)
        {
            // ValidateTokenAsync reports failures in the result instead of throwing. The
            // parameters left at their defaults keep lifetime checking on.
            TokenValidationResult resultat = await new JwtSecurityTokenHandler().ValidateTokenAsync(sJeton, new TokenValidationParameters
            {
                ValidIssuer = config.Issuer,
                ValidAudience = _options.ClientId,
                IssuerSigningKeys = config.SigningKeys
            });
            if (!resultat.IsValid)
            {
                // Rethrows the handler's own exception; for example, an expired token surfaces as
                // its expiry exception.
                throw resultat.Exception;
            }

            // The cast holds because JwtSecurityTokenHandler produces JwtSecurityToken instances.
            return (JwtSecurityToken)resultat.SecurityToken;
        }
    }
}
