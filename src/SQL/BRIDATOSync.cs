using System;
using System.Linq;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Journalisation des requêtes pour la réplication des nomades : une ligne LOG par requête et sa ligne LOG_CLES
    /// (valeur de la clé primaire et rubriques de filtre que PARAM_REPLIQUE nomme pour la table)
    /// </summary>
    internal class BRIDATOSync
    {
        public enum BRIDATOSyncTypeRq
        {
            REQ_INSERT,
            REQ_UPDATE,
            REQ_DELETE
        }

        private readonly BRIDATOBddCnx cnx;

        public BRIDATOSync(BRIDATOBddCnx cnx)
        {
            this.cnx = cnx;
        }

        /// <summary>
        /// Journalise la requête d'un enregistrement
        /// </summary>
        public void Sync(string sRequete, BRIDATOSyncTypeRq typeRq, BRIDATOEnr enregistrement)
        {
            BRIDATOAttributTableBdd table = (BRIDATOAttributTableBdd)enregistrement.GetType().GetCustomAttributes(typeof(BRIDATOAttributTableBdd), false)[0];
            BRIDATOAttributRubriqueBdd cle = BRIDATOGestionEnr.getRubriques(enregistrement.GetType()).First(a => a.bClePrimaire);
            journalise(sRequete, typeRq, table.sNomTable, cle.sNomRubrique, cle.property.GetValue(enregistrement), () => enregistrement);
        }

        /// <summary>
        /// Journalise la requête d'un blob ; les rubriques de filtre sont lues sur la ligne si elle existe encore
        /// </summary>
        public void SyncBlob(string sRequete, BRIDATOSyncTypeRq typeRq, BRIDATOAttributTableBdd shema, object clePrimaire)
        {
            journalise(sRequete, typeRq, shema.sNomTable, shema.rubriqueClePrimaire.sNomRubrique, clePrimaire, () =>
            {
                object table = Activator.CreateInstance(((BRIDATOEnr)Activator.CreateInstance(shema.typeEnr, true)).getTypeBRIDATOTable(), cnx);
                return (BRIDATOEnr)table.GetType().GetMethod("SelectUnEnregistrement").Invoke(table, new object[] { clePrimaire, null });
            });
        }

        private void journalise(string sRequete, BRIDATOSyncTypeRq typeRq, string sTable, string sNomCle, object valeurCle, Func<BRIDATOEnr> enregistrement)
        {
            DateTime maintenant = DateTime.Now;
            BRIDATOEnrLog log = new BRIDATOTableLog(cnx).SauvegardeEnregistrement(new BRIDATOEnrLog
            {
                idRep = cnx.getRepId(),
                sTable = sTable,
                iTypereq = (int)typeRq,
                sDate = maintenant.ToString("yyyyMMdd"),
                sHeure = maintenant.ToString("HHmmssff"),
                sNomPrimary = sNomCle,
                sRequete = sRequete
            });

            BRIDATOEnrLogCles cles = new BRIDATOEnrLogCles { idLog = log.idId, sPrimaryVal = Convert.ToString(valeurCle) };
            BRIDATOEnrParamReplique param = new BRIDATOTableParamReplique(cnx).SelectUnEnregistrement(sTable);
            if (param != null && !string.IsNullOrEmpty(param.sRubriquesFiltre))
            {
                BRIDATOEnr enr = enregistrement();
                if (param.bAdrId)
                    cles.idAdr = Convert.ToInt64(valeurRubrique(enr, "ADR_ID"));
                if (param.bExoCode)
                    cles.sExoCode = Convert.ToString(valeurRubrique(enr, "EXO_CODE"));
                if (param.bColCode)
                    cles.sColCode = Convert.ToString(valeurRubrique(enr, "COL_CODE"));
            }
            new BRIDATOTableLogCles(cnx).SauvegardeEnregistrement(cles);
        }

        // Valeur de la rubrique de l'enregistrement, null s'il ne l'a pas
        private static object valeurRubrique(BRIDATOEnr enr, string sNomRubrique)
        {
            BRIDATOAttributRubriqueBdd rubrique = enr == null ? null : BRIDATOGestionEnr.getRubriques(enr.GetType())
                .FirstOrDefault(a => string.Equals(a.sNomRubrique, sNomRubrique, StringComparison.OrdinalIgnoreCase));
            return rubrique?.property.GetValue(enr);
        }
    }
}
