// Stand-in for the customer portal API that BRIDATOEspaceClient calls: an HttpListener on 127.0.0.1 (free port)
// answering its six routes from EspaceClient.json, embedded: programs with their versions and readmes, accounts, contracts.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BRIDATO.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIDATO.Stubs
{
    public class EspaceClientStub : ServeurHttpStub
    {
        public const string Service = "/v1/espace-client";
        private readonly JObject _donnees;

        /// <summary>
        /// Adresse du serveur, par exemple http://127.0.0.1:41234
        /// </summary>
        public string UrlServeur => sAdresse;

        public EspaceClientStub()
        {
            using (StreamReader donnees = new StreamReader(typeof(EspaceClientStub).Assembly.GetManifestResourceStream("BRIDATO.Stubs.EspaceClient.json")))
                _donnees = JObject.Parse(donnees.ReadToEnd());
        }

        protected override void Traiter(HttpListenerContext contexte)
        {
            int iStatut = 200;
            string sReponse;
            try
            {
                string sCorps = new StreamReader(contexte.Request.InputStream, Encoding.UTF8).ReadToEnd();
                sReponse = Repondre(contexte.Request.HttpMethod, contexte.Request.Url.AbsolutePath, contexte.Request.QueryString, sCorps);
                if (sReponse == null)
                {
                    iStatut = 404;
                    sReponse = "introuvable";
                }
            }
            catch (Exception e)
            {
                iStatut = 400;
                sReponse = e.Message;
            }
            byte[] octets = Encoding.UTF8.GetBytes(sReponse);
            contexte.Response.StatusCode = iStatut;
            contexte.Response.OutputStream.Write(octets, 0, octets.Length);
            contexte.Response.Close();
        }

        /// <summary>
        /// Réponse d'une route, null quand rien ne correspond.
        /// </summary>
        private string Repondre(string sMethode, string sChemin, NameValueCollection parametres, string sCorps)
        {
            switch (sMethode + " " + sChemin)
            {
                case "POST " + Service + "/programmes":
                    string[] noms = JsonConvert.DeserializeObject<string[]>(sCorps);
                    return new JArray(Programmes().Where(p => noms.Contains((string)p["nomProgramme"])).Select(p => Programme(p, DerniereVersion(p)))).ToString();
                case "POST " + Service + "/programmes/compatibilite":
                    JObject controle = JObject.Parse(sCorps);
                    // Les programmes à mettre à jour sont ceux dont la version envoyée est plus ancienne que la dernière
                    JArray aMettreAJour = new JArray(controle["versionsProgrammes"].Select(v => new { envoi = v, p = ProgrammeParId((long)v["idProgramme"]) })
                        .Where(t => t.p != null && new Version((string)t.envoi["version"]) < DerniereVersion(t.p))
                        .Select(t => Programme(t.p, DerniereVersion(t.p))));
                    controle["estCompatible"] = aMettreAJour.Count == 0;
                    controle["versionsProgrammes"] = aMettreAJour;
                    controle["message"] = aMettreAJour.Count + " programme(s) à mettre à jour";
                    return controle.ToString();
                case "POST " + Service + "/programmes/derniere-version":
                    JObject programme = ProgrammeParId((long)JObject.Parse(sCorps)["idProgramme"]);
                    return programme == null ? null : Programme(programme, DerniereVersion(programme)).ToString();
                case "POST " + Service + "/programmes/version":
                    JObject demande = JObject.Parse(sCorps);
                    JToken contrat = _donnees["comptes"].Where(c => (long)c["id"] == (long)demande["adrId"]).SelectMany(c => c["contrats"])
                        .FirstOrDefault(c => (string)c["numeroContrat"] == (string)demande["numeroContrat"] && (long)c["idProgramme"] == (long)demande["idProgramme"]);
                    return contrat == null ? null : Programme(ProgrammeParId((long)contrat["idProgramme"]), new Version((string)contrat["version"])).ToString();
                case "POST " + Service + "/dossiers":
                    JObject connexion = JObject.Parse(sCorps);
                    string sMdp = BRIDATOCryptographie.DecryptageAES128((string)connexion["mdp"]);
                    return new JArray(_donnees["comptes"].Where(c => (string)c["identifiant"] == (string)connexion["identifiant"] && (string)c["mdp"] == sMdp)
                        .Select(c => new JObject { ["id"] = c["id"], ["identifiant"] = c["identifiant"] })).ToString();
                case "GET " + Service + "/programmes/lisez-moi":
                    JObject programmeLu = ProgrammeParId(long.Parse(parametres["idProgramme"]));
                    return (string)programmeLu?["versions"][parametres["version"]];
            }
            return null;
        }

        private JObject[] Programmes() => _donnees["programmes"].Cast<JObject>().ToArray();

        private JObject ProgrammeParId(long idProgramme) => Programmes().FirstOrDefault(p => (long)p["idProgramme"] == idProgramme);

        private static Version DerniereVersion(JObject programme) => ((JObject)programme["versions"]).Properties().Select(v => new Version(v.Name)).Max();

        private static JObject Programme(JObject programme, Version version) => new JObject
        {
            ["idProgramme"] = programme["idProgramme"],
            ["nomProgramme"] = programme["nomProgramme"],
            ["version"] = version.ToString(),
            ["lienTelechargement"] = programme["lienTelechargement"]
        };
    }
}
