/*
 * Holds the client's provider settings and round-trips them through JSON. ClientSecret is stored
 * encrypted by BRIDATOCrypto in the JSON and held decrypted in memory.
 */
using BRIDATO.Secu;
using Newtonsoft.Json;

namespace BRIDATO.Util.OpenId.Modeles
{
    public class BRIDATOOpenIdOptions
    {
        public string Authority { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; } = string.Empty;

        public string Scope { get; set; }

        public string RedirectUri { get; set; }

        #region Divers

        public BRIDATOOpenIdOptions()
        {
        }

        public BRIDATOOpenIdOptions(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                // A null or empty string leaves every property at its default, with ClientSecret
                // set to an empty string.
                return;
            }
                
           BRIDATOOpenIdOptions option = JsonConvert.DeserializeObject<BRIDATOOpenIdOptions>(json);

            Authority = option.Authority;
            ClientId = option.ClientId;
            ClientSecret = BRIDATOCrypto.BRIDATODecrypte(option.ClientSecret, false, 69);
            Scope = option.Scope;
            RedirectUri = option.RedirectUri;
        }

        public string GenererJson()
        {
            // Working on a shallow clone means encrypting the secret for output leaves this
            // instance's plain secret unchanged.
            BRIDATOOpenIdOptions sortie = (BRIDATOOpenIdOptions)this.MemberwiseClone();

            sortie.ClientSecret = BRIDATOCrypto.BRIDATOCrypte(sortie.ClientSecret, false, 69);

            // Non-ASCII characters are escaped, so the JSON itself is pure ASCII.
            return JsonConvert.SerializeObject(sortie, new Newtonsoft.Json.JsonSerializerSettings() { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii, Formatting = Formatting.None });
        }

        #endregion
    }
}
