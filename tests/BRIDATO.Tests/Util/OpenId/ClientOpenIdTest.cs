// Client OpenID des tests : joue le navigateur en suivant la page d'identification du fournisseur stand-in
// et rend la requête de retour (code, state), ou une annulation.
using BRIDATO.Stubs;
using BRIDATO.Util.OpenId.Client;
using BRIDATO.Util.OpenId.Modeles;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRIDATO.Tests.Util.OpenId
{
    /// <summary>
    /// Replaces the browser step. It fetches the authorization URL itself and returns the query of
    /// the redirect target.
    /// </summary>
    public class ClientOpenIdTest : BRIDATOOpenIdClient
    {
        /// <summary>
        /// When true, each display request returns UserCancel without any HTTP call.
        /// </summary>
        public bool Annuler;
        /// <summary>
        /// Counts every display request, cancelled ones included, because it is incremented before
        /// Annuler is checked.
        /// </summary>
        public int NombreAffichages;
        /// <summary>
        /// Applied to the returned query; identity by default, so tests can swap it to alter code
        /// or state.
        /// </summary>
        public Func<string, string> ModifierRetour = s => s;

        public ClientOpenIdTest(FournisseurOpenId fournisseur) : base(Options(fournisseur))
        {
        }

        /// <summary>
        /// The RedirectUri is never contacted, since the redirect is read from the Location header
        /// rather than followed.
        /// </summary>
        public static BRIDATOOpenIdOptions Options(FournisseurOpenId fournisseur) => new BRIDATOOpenIdOptions
        {
            Authority = fournisseur.Authority,
            ClientId = FournisseurOpenId.ClientId,
            ClientSecret = FournisseurOpenId.ClientSecret,
            Scope = "openid email offline_access",
            RedirectUri = "http://127.0.0.1/retour"
        };

        public override async Task<BRIDATOOpenIdBrowser.Result> ExecuterRequeteAffichageIdentification(string url, CancellationToken cancellationToken)
        {
            NombreAffichages++;
            if (Annuler)
            {
                return new BRIDATOOpenIdBrowser.Result { ResultType = BRIDATOOpenIdBrowser.ResultType.UserCancel };
            }

            // With AllowAutoRedirect off, the provider's redirect response is kept so that its
            // Location header can be read.
            using (HttpClient navigateur = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                HttpResponseMessage page = await navigateur.GetAsync(url, cancellationToken);
                // TrimStart('?') strips Uri.Query's leading '?', so "?code=x&state=y" becomes
                // "code=x&state=y".
                return new BRIDATOOpenIdBrowser.Result
                {
                    ResultType = BRIDATOOpenIdBrowser.ResultType.Success,
                    Response = ModifierRetour(page.Headers.Location.Query.TrimStart('?'))
                };
            }
        }
    }
}
