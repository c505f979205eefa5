/*
 * Allowed values of the access_type request parameter, whose name is defined in
 * BRIDATOOpenIdConnectParameterNames.
 */
namespace BRIDATO.Util.OIDC
{
    public static class OpenIdConnectAccessType
    {
        public const string Online = "online";
        /// <summary>
        /// https://openid.net/specs/openid-connect-core-1_0.html#OfflineAccess </summary>
        public const string Offline = "offline";
    }
}
