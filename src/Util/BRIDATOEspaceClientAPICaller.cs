using System.Net;
using System.Text;

namespace BRIDATO.Util
{
    /// <summary>
    /// Appels de l'API de l'espace client : le corps JSON est envoyé à serveur + service + chemin.
    /// </summary>
    public class BRIDATOEspaceClientAPICaller
    {
        private readonly string _urlService;
        private readonly string _urlServeur;

        protected BRIDATOEspaceClientAPICaller(string urlService, string urlServeur)
        {
            this._urlService = urlService;
            this._urlServeur = urlServeur;
        }

        /// <summary>
        /// Envoie la requête et retourne le texte de la réponse ; une réponse en erreur ou un serveur injoignable lève une BRIDATOException.
        /// </summary>
        protected string EnvoyerRequeteAPI(string chemin, string corps, string methode)
        {
            string sUrl = this._urlServeur + this._urlService + chemin;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    // Une requête GET ne peut porter de corps.
                    return methode == "GET" ? client.DownloadString(sUrl) : client.UploadString(sUrl, methode, corps);
                }
                catch (WebException e)
                {
                    throw new BRIDATOException("Erreur lors de l'appel de l'API " + sUrl + " : " + e.Message);
                }
            }
        }
    }
}
