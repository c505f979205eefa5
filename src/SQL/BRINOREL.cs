using System;
using System.Collections.Generic;
using System.IO;
using BRIDATO.Util;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Objet SQL des tables : crée le driver de la connexion, signale chaque requête avant et après son envoi et transmet le reste au driver
    /// </summary>
    internal class BRINOREL : IDisposable
    {
        public delegate void SQLRqEnvoi(string psRequete);
        public delegate void SQLRqEnvoye(string psRequete);

        public event SQLRqEnvoi eveSQLRqEnvoi;
        public event SQLRqEnvoye eveSQLRqEnvoye;

        /// <summary>
        /// Driver de la connexion
        /// </summary>
        public BRIDATOBdd bdd;

        public BRINOREL(BRIDATOBddCnx cnx)
        {
            if (cnx is BRIDATOBddMySQLCnx cnxMySQL)
                bdd = new BRIDATOBddMySQL(cnxMySQL);
            else
                throw new BRIDATOException("Aucun driver pour la connexion " + (cnx == null ? "null" : cnx.GetType().Name) + ".");
        }

        public bool Exec(string maRequeteSQL)
        {
            eveSQLRqEnvoi?.Invoke(maRequeteSQL);
            bool bResultat = bdd.Exec(maRequeteSQL);
            eveSQLRqEnvoye?.Invoke(maRequeteSQL);
            return bResultat;
        }

        public int ExecClose(string maRequeteSQLSansResultat)
        {
            eveSQLRqEnvoi?.Invoke(maRequeteSQLSansResultat);
            int iResultat = bdd.ExecClose(maRequeteSQLSansResultat);
            eveSQLRqEnvoye?.Invoke(maRequeteSQLSansResultat);
            return iResultat;
        }

        public bool Suivant() => bdd.Suivant();

        public string Col(int iindex) => bdd.Col(iindex);

        public int ColInt(int iindex) => bdd.ColInt(iindex);

        public decimal ColDecimal(int iindex) => bdd.ColDecimal(iindex);

        public byte[] ColBytes(int iindex, int taille) => bdd.ColByte(iindex, taille);

        public int getNbColonnes() => bdd.getNbColonnes();

        /// <summary>
        /// Valeurs des iNbColonnes premières colonnes de la ligne courante
        /// </summary>
        public object[] Colonnes(int iNbColonnes)
        {
            object[] valeurs = new object[iNbColonnes];
            for (int i = 0; i < iNbColonnes; i++)
                valeurs[i] = bdd.readDataReader(i);
            return valeurs;
        }

        /// <summary>
        /// Valeurs en texte de iNbColonnes colonnes de la ligne courante à partir de la colonne iDebut
        /// </summary>
        public string[] ColonnesToString(int iNbColonnes, int iDebut)
        {
            string[] valeurs = new string[iNbColonnes];
            for (int i = 0; i < iNbColonnes; i++)
                valeurs[i] = bdd.Col(iDebut + i);
            return valeurs;
        }

        /// <summary>
        /// Index de la première colonne du résultat portant ce nom, -1 si aucune
        /// </summary>
        public int getIndexColonne(string sNomColonne)
        {
            for (int i = 0; i < bdd.getNbColonnes(); i++)
            {
                if (string.Equals(bdd.getNomColonne(i), sNomColonne, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string GetNomBaseActive() => bdd.GetNomBaseActive();

        public bool ExecModifierBlob(string requeteSQL, Dictionary<string, object> parametres) => bdd.ExecModifierBlob(requeteSQL, parametres);

        public bool ExecRecupererBlob(string requeteSQL, Dictionary<string, object> parametres, ref Stream outStream) => bdd.ExecRecupererBlob(requeteSQL, parametres, ref outStream);

        public bool ExecRecupererBlob(string requeteSQL, Dictionary<string, object> parametres, out Stream streamResultat, out FileInfo fichierResultat, int limiteMemoire = BRIDATOBdd.LimiteMemoireBlob)
            => bdd.ExecRecupererBlob(requeteSQL, parametres, out streamResultat, out fichierResultat, limiteMemoire);

        public long getAZUUID(string sNomTable, int idPlageMin, int idPlageMax, int iPasIncrementation = 1) => bdd.getAZUUID(sNomTable, idPlageMin, idPlageMax, iPasIncrementation);

        public void Dispose()
        {
            bdd.Dispose();
        }
    }
}
