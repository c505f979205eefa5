using System.Net;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace BRIDATO.Util
{
    public class BRIDATOInformationClient
    {
        private readonly DataInfoClient _data = null;
        public DataInfoClient Data => _data;

        /// <summary>
        /// Data stays null unless uuid, sbase and serveur are all non-empty, so callers must test
        /// Data before use.
        /// </summary>
        public BRIDATOInformationClient(string uuid, string sbase, string serveur,
            string codeclient = "", string numerocontrat = "", bool exclu = false, TypeBase? typedeBase = TypeBase.AucuneModification)
        {
            if (!string.IsNullOrEmpty(uuid) && !string.IsNullOrEmpty(sbase) && !string.IsNullOrEmpty(serveur))
            {
                // typeEnregistrement is null both for AucuneModification and for a null argument,
                // so only a real base change carries a value.
                _data = new DataInfoClient()
                {
                    uuid = uuid,
                    sBase = sbase,
                    serveur = serveur,
                    codeClient = codeclient,
                    numContrat = numerocontrat,
                    bExclu = exclu,
                    typeEnregistrement = (typedeBase != TypeBase.AucuneModification) ? typedeBase : null,
                    lstRubriqueValeur = null
                };
            }
        }

        #region ENUM

        /// <summary>
        /// Enumération des programmes pouvant envoyer des informations au webservice
        /// </summary>
        public enum BRIDATOEnumProgramme
        {
            /// <summary>
            /// Si le programme n'est pas répertorié ou non défini
            /// </summary>
            Default,
            /// <summary>
            /// Description gives the display name, which can differ from the identifier. Default
            /// has value 0, so an unset field reads as Default.
            /// </summary>
            [Description("Comptabilité")]
            Comptabilite,
            [Description("Salaire Expert")]
            SalaireExpert,
            [Description("Compta Web")]
            ComptaWeb,
            [Description("DiaClient")]
            DiaClient,
            [Description("iSuiteExpert")]
            iSuiteExpert,
            [Description("BRIDATOSentinel")]
            BRIDATOSentinel,
            [Description("API SuiteExpert")]
            APISuiteExpert,
            [Description("BRIDATOPaie")]
            BRIDATOPaie,
            [Description("Dia-Paie")]
            DiaPaie,
            [Description("Proxy Authentification")]
            ProxyAuthentification,
            [Description("API Espace Client")]
            APIEspaceClient,
        }

        /// <summary>
        /// Nom des webservices pouvant être appelés
        /// </summary>
        public enum BRIDATOEnumInfoClientWebServices
        {
            /// <summary>
            /// Webservice qui permet d'enregistrer le clé client les informataions du logiciel et de la licence utilisée
            /// </summary>
            ADD_INFO_CLIENT,
            /// <summary>
            /// Webservice qui permet de vérifier si l'uuid en cours n'est pas une base de test alors que l'uuid
            /// de la base de production existe
            /// </summary>
            RECUP_INFO_BASE_PROD
        }

        /// <summary>
        /// The explicit values fix the integer of each member. Renumbering changes what an already
        /// stored or sent number means.
        /// </summary>
        public enum TypeBase
        {
            AucuneModification = 0,
            NouvelleBaseProd = 1,
            NouvelleBaseTest = 2,
            RemplacementBaseProd = 3
        }

        #endregion ENUM

        #region CLASSES INTERNES

        /// <summary>
        /// Informations client
        /// </summary>
        public class DataInfoClient
        {
            /// <summary>
            /// Uuid de la base
            /// </summary>
            public string uuid;

            /// <summary>
            /// Code SBase de la base
            /// </summary>
            public string sBase;

            /// <summary>
            /// Nom du serveur
            /// </summary>
            public string serveur;

            /// <summary>
            /// Code client de la licence
            /// </summary>
            public string codeClient;

            /// <summary>
            /// Numéro de contrat de la licence
            /// </summary>
            public string numContrat;

            /// <summary>
            /// Permet de définir si la licence n'envoi jamais d'informations (Exclu)
            /// </summary>
            public bool bExclu;

            /// <summary>
            /// Permet de définir une liste de rubrique/valeur client
            /// </summary>
            public List<DataRubriqueValeur> lstRubriqueValeur;

            /// <summary>
            /// Null means there is no base change to record.
            /// </summary>
            public TypeBase? typeEnregistrement = null;
        }

        public class DataRubriqueValeur
        {
            public string rubrique;
            public string valeur;

            /// <summary>
            /// The parameterless constructor is kept for serializers that create the object before
            /// filling its fields.
            /// </summary>
            public DataRubriqueValeur() { }
            public DataRubriqueValeur(string rubrique, string valeur)
            {
                this.rubrique = rubrique;
                this.valeur = valeur;
            }
        }

        public class DataRubriqueValeursMultiples
        {
            public string MoisCourant { get; set; }
            public string MoisPrecedent { get; set; }
        }

        public class RetourInfoEstBaseProd
        {
            /// <summary>
            /// When nothing sets it, the field reads as 0, that is production.
            /// </summary>
            public int BaseActuelleType = 0; // 0 pour Prod, 1 pour Test
            public DataInfoClient AutreBaseProd = null;
        }

        #endregion CLASSES INTERNES

        /// <summary>
        /// Objet mémoire pour conservation des informations de la demande
        /// </summary>
        public class RequestState
        {
            /// <summary>
            /// Request is fixed at construction. Response stays null until assigned.
            /// </summary>
            public HttpWebRequest Request { get; }

            public HttpWebResponse Response { get; set; }

            public RequestState(HttpWebRequest request)
            {
                Request = request;
            }
        }
    }
}
