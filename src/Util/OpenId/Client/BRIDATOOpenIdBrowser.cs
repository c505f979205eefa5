namespace BRIDATO.Util.OpenId.Client
{
    /// <summary>
    /// Issue de l'affichage de la page d'identification : Response porte la requête de retour (code, state...)
    /// </summary>
    public class BRIDATOOpenIdBrowser
    {
        public enum ResultType
        {
            Success,
            UserCancel
        }

        public class Result
        {
            public ResultType ResultType { get; set; }

            public string Response { get; set; }
        }
    }
}
