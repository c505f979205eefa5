/*
 * Plain SMTP settings read by the batch sender; for OpenId, password holds the serialized token,
 * which is replaced with new JSON when the token is refreshed.
 */
using BRIDATO.Util.OpenId.Modeles;

namespace BRIDATO.Util
{
    public class BRIDATOSmtpConfig
    {
        public string host;
        public int port;
        public BRIDATOEmailEnumSecurite typeSecurite;
        public string username;
        public string password;
        public BRIDATOOpenIdOptions openIdOptions;
        public BRIDATOOpenIdTokenEmail openIdTokenEmail;
    }
}
