using BRIDATO.Util;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Erreur SQL transportable dans une faute SOAP : le message et la requête en cause
    /// </summary>
    [System.Serializable]
    public class BRINORELException : BRIDATOErrorException
    {
        public string sSql;

        public BRINORELException(string psMessage, string psSql) : base(psMessage)
        {
            sSql = psSql;
        }

        public BRINORELException()
        {
        }
    }
}
