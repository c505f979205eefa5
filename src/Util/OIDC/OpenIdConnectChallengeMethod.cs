/*
 * Values for code_challenge_method: S256 sends the SHA-256 hash of the verifier, and plain sends
 * the verifier unchanged.
 */
namespace BRIDATO.Util.OIDC
{
    public static class OpenIdConnectChallengeMethod
    {
        public const string SHA256 = "S256";
        
        public const string PLAIN = "plain";
    }
}
