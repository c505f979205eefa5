using System;
using System.Reflection;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Attribut d'un champ de type enregistrement : la table de ce type est jointe par sNomRubriqueLocal = sNomRubriqueTableLie (sous la forme TABLE.RUBRIQUE)
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class BRIDATOAttributCleExterneBdd : Attribute
    {
        public string sNomRubriqueLocal;
        public string sNomRubriqueTableLie;

        /// <summary>
        /// 0 : jointure externe (LEFT JOIN), 1 : jointure stricte (INNER JOIN, la clé est obligatoire)
        /// </summary>
        public int iTypeJointure;

        /// <summary>
        /// Nom sous lequel on demande le tableau des enregistrements de la table liée
        /// </summary>
        public string sNomArrayAUtiliser;

        public int VersionBase;

        /// <summary>
        /// Valeur de la clé de la table liée pour l'enregistrement en cours
        /// </summary>
        public string sValeurJointure;

        public BRIDATOAttributTableBdd tableLocal;
        public BRIDATOAttributTableBdd tableLie;

        /// <summary>
        /// Champ de l'enregistrement portant l'enregistrement lié
        /// </summary>
        public FieldInfo property;

        public BRIDATOAttributCleExterneBdd(string nomRubriqueLocal, string nomRubriqueTableLie, int typeJointure = 0, string nomArrayAUtiliser = null, int versionBase = 0)
        {
            sNomRubriqueLocal = nomRubriqueLocal;
            sNomRubriqueTableLie = nomRubriqueTableLie;
            iTypeJointure = typeJointure;
            sNomArrayAUtiliser = nomArrayAUtiliser;
            VersionBase = versionBase;
        }

        public string sConditionJointure
        {
            get { return sNomRubriqueLocal + "=" + sNomRubriqueTableLie; }
        }

        public string getTypeJointure()
        {
            return iTypeJointure == 1 ? "INNER JOIN " : "LEFT JOIN ";
        }
    }
}
