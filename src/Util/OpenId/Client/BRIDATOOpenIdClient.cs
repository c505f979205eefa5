/*
 * Gets OpenID Connect tokens for a client, starting with the cheapest route. A token that is still
 * valid is reused. Otherwise LoginAsync fetches the provider configuration, tries the
 * refresh-token grant, and then falls back to an interactive authorization-code exchange through
 * the overridable browser hook. Failures on the refresh path come back as results, while failures
 * on the interactive path are thrown and then turned into ErrorMessage by LoginAsync's catch.
 * Login is a wrapper that cannot be awaited and reports its outcome only through EventFinDemande.
 */
using BRIDATO.Util.OpenId.Modeles;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BRIDATO.Util.OpenId.Client
{
    /// <summary>
    /// RecupererOIDCConfiguration, the message generators and validators used below come from
    /// the base class BRIDATOOpenId.
    /// </summary>
    public class BRIDATOOpenIdClient : BRIDATOOpenId
    {
        public BRIDATOOpenIdClient(BRIDATOOpenIdOptions options)
            : base(options)
        {
        }

        /// <summary>
        /// Signature of the handlers that receive the final outcome of a Login call.
        /// </summary>
        public delegate void ResultEventHandler(BRIDATOOpenIdResult result);

        /// <summary>
        /// Raised by Login once LoginAsync has finished; callers of LoginAsync get the result
        /// directly and the event is not raised.
        /// </summary>
        public event ResultEventHandler EventFinDemande;

        /// <summary>
        /// The default reports UserCancel without showing anything, so an interactive login ends as
        /// canceled unless a subclass overrides this to display the url and return the redirect
        /// response.
        /// </summary>
        public virtual async Task<BRIDATOOpenIdBrowser.Result> ExecuterRequeteAffichageIdentification(string url, CancellationToken cancellationToken)
        {
            return await Task.FromResult(new BRIDATOOpenIdBrowser.Result() { ResultType = BRIDATOOpenIdBrowser.ResultType.UserCancel });
        }

        /// <summary>
        /// Because this is async void, callers cannot await it and must subscribe to
        /// EventFinDemande to learn the result.
        /// </summary>
        public async void Login(BRIDATOOpenIdToken bridatoToken = null, bool interactif = true, CancellationToken cancellationToken = default)
        {
            BRIDATOOpenIdResult resultat = await LoginAsync(bridatoToken, interactif, cancellationToken);

            EventFinDemande?.Invoke(resultat);
        }

        public async Task<BRIDATOOpenIdResult> LoginAsync(BRIDATOOpenIdToken bridatoToken = null, bool interactif = true, CancellationToken cancellationToken = default)
        {
            BRIDATOOpenIdResult result = new BRIDATOOpenIdResult();

            // Si le jeton est valide et le jeton n'expire pas dans les 5 prochaines minutes, on le prend
            if (bridatoToken != null && !string.IsNullOrEmpty(bridatoToken.AccessToken) && DateTime.UtcNow < bridatoToken.AccessTokenValidTo.AddMinutes(-5))
            {
                // Only Success is set and AccessToken, IdToken and Reponse stay null, so the
                // caller keeps using its own token. Example: with AccessTokenValidTo at 12:00 UTC,
                // the token is reused until 11:55.
                result.Success = true;

                return result;
            }
            
            try
            {
                // One HttpClient serves the configuration, refresh and token requests of this
                // attempt and is disposed when the attempt ends.
                using (HttpClient httpClient = new HttpClient())
                {                
                    // On récupère la configuration standard 
                    var config = await RecupererOIDCConfiguration(httpClient, cancellationToken);

                    // Si on a déjà un token, on essaie de le rafraichir
                    if (bridatoToken != null && !string.IsNullOrEmpty(bridatoToken.RefreshToken))
                    {
                        // A rejected refresh returns Success false instead of throwing, which lets
                        // the flow fall through to the interactive branch below.
                        result = await RecupererTokenAvecRefresh(config, httpClient, bridatoToken.RefreshToken, cancellationToken);
                    }
                    
                    // Si le refresh ne passe pas et que l'utilisateur accepte les demandes interactives
                    if (!result.Success && interactif)
                    {
                        // The interactive result replaces any failed refresh result entirely.
                        result = await RecupererTokenInteractif(config, httpClient, cancellationToken);
                    }
                    else if (!result.Success && string.IsNullOrEmpty(bridatoToken?.RefreshToken))
                    {
                        result.Success = false;
                        result.ErrorMessage = "Token invalide";
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Prefers the inner exception's message, which for wrapped HTTP failures is
                // usually the more specific one.
                result.ErrorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }

            return result;
        }

        private async Task<BRIDATOOpenIdResult> RecupererTokenAvecRefresh(Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration config,
                                                                      HttpClient httpClient, 
                                                                      string refreshToken, 
                                                                      CancellationToken cancellationToken)
        {
            #region Rafraichir le token
            // On peut passer en mode refresh
            HttpResponseMessage httpResponse = await httpClient.PostAsync(config.TokenEndpoint,
                                                                          GenererPostDataRefresh(refreshToken),
                                                                          cancellationToken);
            // The body is read before the status check so that an error body becomes the
            // ErrorMessage.
            string reponse = await httpResponse.Content.ReadAsStringAsync();
            if (!httpResponse.IsSuccessStatusCode)
            {
                return new BRIDATOOpenIdResult { Success = false, ErrorMessage = reponse };
            }
            
            // Lecture de la réponse
            BRIDATOOpenIdConnectMessage refreshReponse = new BRIDATOOpenIdConnectMessage(reponse);
            // Validation is done by the base class and yields the parsed id and access JWTs.
            var (idToken, accessToken) = await ValiderReponseRefresh(config, refreshReponse);
            #endregion
            
            return new BRIDATOOpenIdResult { Success = true, Reponse = refreshReponse, AccessToken = accessToken, IdToken = idToken };
        }

        private async Task<BRIDATOOpenIdResult> RecupererTokenInteractif(Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration config,
                                                                     HttpClient httpClient, 
                                                                     CancellationToken cancellationToken)
        {
            #region Affichage de la page d'authentification de l'autorité
            string codeVerifier;
            // The verifier is kept locally because it must be posted with the code in the token
            // request below.
            var authentificationMessage = GenererMessageAuthentification(config, out codeVerifier);

            // Ouverture de la fenêtre d'authentification
            var result = await ExecuterRequeteAffichageIdentification(authentificationMessage.CreateAuthenticationRequestUrl(), cancellationToken);
            // A canceled result has Canceled true and Success false.
            if (result.ResultType == BRIDATOOpenIdBrowser.ResultType.UserCancel)
            {
                // L'utilisateur à fermé la fenêtre du mot de passe
                return new BRIDATOOpenIdResult { Canceled = true, ErrorMessage = "Demande de jeton annulée par l'utilisateur" };
            }

            if (result.ResultType != BRIDATOOpenIdBrowser.ResultType.Success)
            {
                // Any other non-success browser result is thrown, and LoginAsync's catch turns it
                // into an ErrorMessage.
                throw new Exception(result.Response);
            }

            // On récupère la réponse
            System.Collections.Specialized.NameValueCollection dict = HttpUtility.ParseQueryString(result.Response);
            // The redirect query string is turned into a dictionary and then into JSON because the
            // message constructor takes JSON. For a repeated key, NameValueCollection returns the
            // values joined by commas.
            BRIDATOOpenIdConnectMessage messageReponse = new BRIDATOOpenIdConnectMessage(Newtonsoft.Json.JsonConvert.SerializeObject(dict.Keys.Cast<string>().ToDictionary(k => k, k => dict[k])));

            // On vérifie les jetons de la reponse
            ValiderReponseAuthentification(authentificationMessage, messageReponse);
            #endregion
            
            #region Récupération des tokens
            // On poste le code reçu en paramètre
            HttpResponseMessage httpResponse = await httpClient.PostAsync(config.TokenEndpoint,
                                                                          GenererPostDataToken(messageReponse.Code, codeVerifier),
                                                                          cancellationToken);

            // Lecture de la réponse JSON
            string reponse = await httpResponse.Content.ReadAsStringAsync();
            if (!httpResponse.IsSuccessStatusCode)
            {
                // Unlike the refresh path, a token endpoint error here is thrown rather than
                // returned.
                throw new Exception(reponse);
            }

            // Lecture de la réponse
            BRIDATOOpenIdConnectMessage tokenReponse = new BRIDATOOpenIdConnectMessage(reponse);
            // The token response is checked against the original authentication message that
            // carried the state and nonce.
            var (idToken, accessToken) = await ValiderReponseToken(config, authentificationMessage, tokenReponse);
            #endregion
            
            return new BRIDATOOpenIdResult { Success = true, Reponse = tokenReponse, AccessToken = accessToken, IdToken = idToken };
        }
    }
}
