using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace BRIDATO.Util.OIDC.Client
{
    /// <summary>
    /// Client-side sign-in: reuses a valid token, else tries a refresh, else an interactive browser
    /// login with a code exchange.
    /// </summary>
    public class BRIDATOOpenIdClient : BRIDATOOpenId
    {
        public delegate void ResultEventHandler(BRIDATOOpenIdResult result);
        public event ResultEventHandler EventFinDemande;
        public BRIDATOOpenIdClient(BRIDATOOpenIdOptions options ) : base(options)
        {
          
        }

        /// <summary>
        /// Default reports a user cancel, so a subclass must override this to show the browser and
        /// return its response.
        /// </summary>
        public virtual async Task<BRIDATOOpenIdBrowser.Result> ExecuterRequeteAffichageIdentification(string url, CancellationToken cancellationToken)
        {
           return await Task.FromResult(new BRIDATOOpenIdBrowser.Result() { ResultType = BRIDATOOpenIdBrowser.ResultType.UserCancel } );
        }



        /// <summary>
        /// Fire-and-forget wrapper: the result reaches callers only through EventFinDemande, raised
        /// even on failure or cancel.
        /// </summary>
        public async void Login(BRIDATOOpenIdToken bridatoToken = null, bool interactif = true, CancellationToken cancellationToken = default(CancellationToken) )
        {
            BRIDATOOpenIdResult res = await LoginAsync(bridatoToken, interactif, cancellationToken);
            if (EventFinDemande != null)
                EventFinDemande(res);
        }

        /// <summary>
        /// Never throws for network or validation errors; they end up in ErrorMessage with Success
        /// false.
        /// </summary>
        public async Task<BRIDATOOpenIdResult> LoginAsync(BRIDATOOpenIdToken bridatoToken = null, bool interactif = true, CancellationToken cancellationToken = default(CancellationToken) )
        {
            BRIDATOOpenIdResult result = new BRIDATOOpenIdResult();
            if (bridatoToken != null && !string.IsNullOrEmpty(bridatoToken.AccessToken))
            {
                // Five-minute margin: a token valid until 10:00 UTC is reused only before 9:55
                // UTC, so it won't expire mid-call.
                if (DateTime.UtcNow < bridatoToken.AccessTokenValidTo.AddMinutes(-5))
                {
                    result.Success = true;
                    result.Token = bridatoToken;
                    return result;
                }
            }



            try
            {
                using (HttpClient httpClient = new HttpClient())
                { 
                //Récupérer la Configuration
                OpenIdConnectConfiguration config = await RecupererOIDCConfiguration(httpClient, cancellationToken);

                //Si on a un token rafraichissable, on l'utilise pour récupérer un nouveau token
                if (bridatoToken != null && !string.IsNullOrEmpty(bridatoToken.RefreshToken))
                {
                    // A rejected refresh returns Success false with the server body as
                    // ErrorMessage, so the interactive fallback below is still reached.
                    result = await RecupererTokenAvecRefresh(config, httpClient, bridatoToken.RefreshToken, cancellationToken);
                }

                // Also reached when there was no refresh token, since result is still the fresh
                // unsuccessful instance.
                if (!result.Success)
                {
                    //Si on a pas de Token rafraichissable ,
                    //Si mode interactif, on demande un token par l'interface
                    if (interactif)
                    {
                        result = await RecupererTokenInteractif(config, httpClient, cancellationToken);
                    }
                    else
                    {
                        //Sinon, on renvoi une erreur
                        if (bridatoToken == null || string.IsNullOrEmpty(bridatoToken.RefreshToken))
                        {
                            // Non-interactive and nothing to refresh with: nothing else can
                            // produce a token.
                            result.Success = false;
                            result.ErrorMessage = "Token invalide";
                        }
                    }
                }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // The inner message is preferred, as it usually carries the underlying network or
                // protocol cause.
                result.ErrorMessage = ex.InnerException != null?ex.InnerException.Message:ex.Message;
            }
            
            return result;
        }
        private async Task<BRIDATOOpenIdResult> RecupererTokenAvecRefresh(OpenIdConnectConfiguration config, HttpClient httpClient, string refreshToken, CancellationToken cancellationToken)
        {

            //On envoi le message REFRESH
            HttpResponseMessage httpResponse = await httpClient.PostAsync(config.TokenEndpoint, GenererPostDataRefresh(refreshToken), cancellationToken);

            // The body is read before the status check so that an error response becomes the
            // error message.
            string responseStr = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
                return new BRIDATOOpenIdResult() { Success = false, ErrorMessage = responseStr };


            // On success the body is the token endpoint JSON, parsed as a message for validation.
            BRIDATOOpenIdConnectMessage tokenMessage = new BRIDATOOpenIdConnectMessage(responseStr);

            //On valide la réponse et on renvoi un jeton 
            BRIDATOOpenIdToken bridatoToken = await ValiderReponseRefresh(config, tokenMessage, refreshToken);

            return new BRIDATOOpenIdResult() { Success = true, Token = bridatoToken };
        }

        private async Task<BRIDATOOpenIdResult> RecupererTokenInteractif(OpenIdConnectConfiguration config, HttpClient httpClient, CancellationToken cancellationToken)
        {
            // Kept only in memory and sent with the code exchange; it must match the challenge
            // placed in the authentication request.
            string codeVerifier;

            //On génére le message d'authentification
            BRIDATOOpenIdConnectMessage authentificationMessage = GenererMessageAuthentification(config, out codeVerifier);
            
            //On exécute la demande d'autorisation. Cette fonction doit être définie dans les clients. C'est lui qui affiche le Web browser etc.
            BRIDATOOpenIdBrowser.Result res = await ExecuterRequeteAffichageIdentification(authentificationMessage.CreateAuthenticationRequestUrl(),cancellationToken);

            // A cancel is not an error: Canceled is set and Success stays false with no message.
            if (res.ResultType == BRIDATOOpenIdBrowser.ResultType.UserCancel)
                return  new BRIDATOOpenIdResult() { Canceled = true };
            
            // Any other non-complete outcome throws with the browser response as the message.
            if (res.ResultType != BRIDATOOpenIdBrowser.ResultType.Complete )
                throw new Exception(res.Response);

            //On parse la réponse
            var dict = HttpUtility.ParseQueryString(res.Response);

            // The query string is turned into a JSON object so the same message type can parse it
            // as a token response.
            BRIDATOOpenIdConnectMessage messageReponse = new BRIDATOOpenIdConnectMessage(JsonConvert.SerializeObject(dict.Keys.Cast<string>().ToDictionary(k => k, k => dict[k])));

            //On valide la réponse d'authentification
            ValiderReponseAuthentification(authentificationMessage, messageReponse);
            
            //On envoie le message de récupération du Code
            HttpResponseMessage httpResponse = await httpClient.PostAsync(config.TokenEndpoint, GenererPostDataToken(messageReponse.Code, codeVerifier), cancellationToken);

            string responseStr = await httpResponse.Content.ReadAsStringAsync();

            if (!httpResponse.IsSuccessStatusCode)
                throw new Exception(responseStr);


            BRIDATOOpenIdConnectMessage tokenMessage = new BRIDATOOpenIdConnectMessage(responseStr);
            
            //On valide la réponse et on renvoi le message
            BRIDATOOpenIdToken bridatoToken = await ValiderReponseToken(config, authentificationMessage,tokenMessage);

            
            return new BRIDATOOpenIdResult() { Success = true, Token = bridatoToken };
        }

    }
}
