/*
 * Wraps a client-area web API. Most methods serialize their argument to JSON with Newtonsoft, send
 * it as a POST through the inherited EnvoyerRequeteAPI using a path relative to the service URL,
 * and deserialize the reply into the nested data classes. After a compatibility check, the reply
 * is turned locally into a user-facing message. The login lookup encrypts the password before
 * sending and reads the id from the first array entry.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRIDATO.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIDATO.Util
{
    public class BRIDATOEspaceClient : BRIDATOEspaceClientAPICaller
    {
        public class BRIDATOProgramme
        {
            public long idProgramme { get; set; }
            public string nomProgramme { get; set; }
            public string version { get; set; }
            public string lienTelechargement { get; set; }
        }
        public class BRIDATOProgrammeCompatibilite
        {
            public long adrId { get; set; }
            public bool estCompatible { get; set; }
            public string message { get; set; }
            public BRIDATOProgramme[] versionsProgrammes { get; set; }
        }
        public class BRIDATOProgrammeVersion
        {
            public long adrId { get; set; }
            public string numeroContrat { get; set; }
            public long idProgramme { get; set; }
            public string version { get; set; }
        }
        /// <summary>
        /// The base constructor takes the service path first and the server URL second, which is
        /// the reverse of this constructor's parameter order.
        /// </summary>
        public BRIDATOEspaceClient(string urlServeur = "", string urlService = "/v1/espace-client") : base(urlService, urlServeur) { }

        public BRIDATOProgramme[] RecupererIdProgrammes(string[] programmes)
        {
            return JsonConvert.DeserializeObject<BRIDATOProgramme[]>(EnvoyerRequeteAPI("/programmes", JsonConvert.SerializeObject(programmes), "POST"));
        }
        public BRIDATOProgrammeCompatibilite TesterCompatibilite(BRIDATOProgrammeCompatibilite programmeCompatibilite)
        {
            BRIDATOProgrammeCompatibilite controle = JsonConvert.DeserializeObject<BRIDATOProgrammeCompatibilite>(EnvoyerRequeteAPI("/programmes/compatibilite", JsonConvert.SerializeObject(programmeCompatibilite), "POST"));
            // When deserialization yields no object, message building is skipped and null is
            // returned to the caller.
            if (controle != null)
                ConstruireMessageCompatibilite(controle);
            return controle;
        }
        public BRIDATOProgramme RecupererDerniereVersion(BRIDATOProgrammeVersion programme)
        {
            return JsonConvert.DeserializeObject<BRIDATOProgramme>(EnvoyerRequeteAPI("/programmes/derniere-version", JsonConvert.SerializeObject(programme), "POST"));
        }
        public BRIDATOProgramme RecupererVersionProgramme(BRIDATOProgrammeVersion programme)
        {
            return JsonConvert.DeserializeObject<BRIDATOProgramme>(EnvoyerRequeteAPI("/programmes/version", JsonConvert.SerializeObject(programme), "POST"));
        }
        public long RecupererAdrIdClient(string identifiant, string motDePasse)
        {
            // The identifier is sent unchanged, while the password goes through the AES helper and
            // is sent under the "mdp" key.
            JObject envoi = new JObject() { ["identifiant"] = identifiant, ["mdp"] = BRIDATOCryptographie.CryptageAES128(motDePasse) };
            // The reply must be a JSON array whose first element has an "id" field. An empty array
            // or a missing field throws, and nothing here catches it.
            return (long)JArray.Parse(EnvoyerRequeteAPI("/dossiers", envoi.ToString(), "POST"))[0]["id"];
        }
        public string RecupererLienLisezMoi(string nomProgramme, string numeroVersion)
        {
            // Any exception, whether from the request or from parsing, gives the same empty string
            // as an unknown program.
            try
            {
                // Resolves the program id from its name through the same endpoint as
                // RecupererIdProgrammes, keeping the first match. A null reply also leads to the
                // empty-string branch.
                BRIDATOProgramme programme = JsonConvert.DeserializeObject<List<BRIDATOProgramme>>(EnvoyerRequeteAPI("/programmes", JsonConvert.SerializeObject(new List<string> { nomProgramme }), "POST"))?.FirstOrDefault();
                // The GET reply text is returned as the link without parsing.
                if (programme != null)
                    return EnvoyerRequeteAPI($"/programmes/lisez-moi?idProgramme={programme.idProgramme}&version={numeroVersion}", "", "GET");
                else
                    return "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Replaces any message from the server. For example, a compatible result listing two
        /// versions produces two update lines and no incompatibility line.
        /// </summary>
        private void ConstruireMessageCompatibilite(BRIDATOProgrammeCompatibilite programmeCompatibilite)
        {
            StringBuilder messageControle = new StringBuilder();
            if (!programmeCompatibilite.estCompatible)
                messageControle.AppendLine("Les versions des vos programmes ne sont pas compatibles.");
            // An update line is added for each returned version, even when the programs are
            // compatible.
            foreach (BRIDATOProgramme programme in programmeCompatibilite.versionsProgrammes)
                messageControle.AppendLine($"Veuillez mettre à jour votre programme {programme.nomProgramme} en version {programme.version}.");
            programmeCompatibilite.message = messageControle.ToString();
        }

    }
}
