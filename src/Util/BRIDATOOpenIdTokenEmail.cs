#nullable enable
using BRIDATO.Secu;
using BRIDATO.SQL;
using BRIDATO.Util.OpenId.Client;
using BRIDATO.Util.OpenId.Modeles;
using System;
using System.Linq;
using System.Security.Claims;

namespace BRIDATO.Util
{
	/// <summary>
	/// Token OpenId avec en plus l'email de l'utilisateur qui s'est authentifié
	/// </summary>
	public class BRIDATOOpenIdTokenEmail : BRIDATOOpenIdToken
	{
		/// <summary>
		/// Adresse email de l'utilisateur ayant généré le token
		/// </summary>
		public string EmailAddress { get; set; }

		/// <summary>
		/// Constructeur public pour la sérialisation
		/// </summary>
		public BRIDATOOpenIdTokenEmail() : base() { }

		/// <summary>
		/// Constructeur par copie depuis le résultat de l'authentification OpenId
		/// </summary>
		/// <param name="result"></param>
		public BRIDATOOpenIdTokenEmail(BRIDATOOpenIdResult result) : base(result)
		{
			// L'email peut être stocké sous des claim types 'email' ou bien 'unique_name'
			// Récupérer l'email dans les claims de l'id_token sinon l'access token
			string? email = result.IdToken.Claims.FirstOrDefault(x => x.Type == "email")?.Value;
			// The id_token "email" claim takes priority, and the access token's "unique_name"
			// claim is the fallback. Both can be absent, which leaves the email null.
			if (email == null)
			{
				email = result.AccessToken.Claims.FirstOrDefault(x => x.Type == "unique_name")?.Value;
			}
			EmailAddress = email;

		}

		/// <summary>
		/// Constructeur par copie depuis un autre token
		/// </summary>
		/// <param name="token"></param>
		public BRIDATOOpenIdTokenEmail(BRIDATOOpenIdTokenEmail token) : base(token)
		{
			EmailAddress = token.EmailAddress;
		}


		/// <summary>
		/// Constructeur à partir d'un json
		/// </summary>
		/// <param name="json">Json json contenant le résultat d'une authentification OpenId</param>
		public BRIDATOOpenIdTokenEmail(string? json)
		{
			if (string.IsNullOrEmpty(json))
			{
				// Null or empty JSON leaves an empty token with every property at its default.
				return;
			}

			BRIDATOOpenIdTokenEmail data = Newtonsoft.Json.JsonConvert.DeserializeObject<BRIDATOOpenIdTokenEmail>(json);
			EmailAddress = data.EmailAddress;
			// The tokens are stored encrypted in JSON and are decrypted here, which mirrors
			// GenererJson.
			AccessToken = BRIDATOCrypto.BRIDATODecrypte(data.AccessToken);
			AccessTokenValidTo = data.AccessTokenValidTo;
			RefreshToken = BRIDATOCrypto.BRIDATODecrypte(data.RefreshToken);
		}

		/// <summary>
		/// Génère le json représentant le résultat d'une authentification OpenId
		/// </summary>
		/// <returns></returns>
		public string GenererJson()
		{
			// Encryption is applied to a shallow copy so that the tokens of this instance stay in
			// clear.
			BRIDATOOpenIdTokenEmail data = (BRIDATOOpenIdTokenEmail)MemberwiseClone();
			data.AccessToken = BRIDATOCrypto.BRIDATOCrypte(data.AccessToken);
			data.RefreshToken = BRIDATOCrypto.BRIDATOCrypte(data.RefreshToken);

			return Newtonsoft.Json.JsonConvert.SerializeObject(data, 
				new Newtonsoft.Json.JsonSerializerSettings
				{
					Formatting = Newtonsoft.Json.Formatting.None,
					StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii
				});
		}
	}
}
