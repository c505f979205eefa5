/*
 * Outcome of a login: Success with a Token, Canceled when the user cancels the browser step,
 * otherwise an ErrorMessage.
 */
namespace BRIDATO.Util.OIDC.Client
{
    public class BRIDATOOpenIdResult
    {
        public bool Success { get; set; }
        public bool Canceled { get; set; }
        public string ErrorMessage  { get; set; }

        public BRIDATOOpenIdToken Token { get; set; }

    }
}
