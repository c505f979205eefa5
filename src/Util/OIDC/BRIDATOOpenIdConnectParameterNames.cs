/*
 * Names of extra OpenID Connect request parameters: access_type, and the PKCE code challenge, its
 * method and the code verifier.
 */
namespace BRIDATO.Util.OIDC
{
    public static class BRIDATOOpenIdConnectParameterNames
    {
        public const string AccessType = "access_type";
        
        public const string CodeChallenge = "code_challenge";
        
        public const string CodeChallengeMethod = "code_challenge_method";
        
        public const string CodeVerifier = "code_verifier";
    }
}
