/*
 * Carries the outcome of a login: success or cancellation flags, error text, the raw token
 * response and the parsed JWTs.
 */
using BRIDATO.Util.OpenId.Modeles;
using System.IdentityModel.Tokens.Jwt;

namespace BRIDATO.Util.OpenId.Client
{
    public class BRIDATOOpenIdResult
    {
        public bool Success { set; get; }
        public bool Canceled { set; get; }
        
        public string ErrorMessage { set; get; }
        public BRIDATOOpenIdConnectMessage Reponse { set; get; }
        public JwtSecurityToken AccessToken { get; set; }
        public JwtSecurityToken IdToken { get; set; }
    }
}
