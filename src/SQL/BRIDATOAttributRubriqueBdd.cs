using System;
using System.Reflection;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Attribut décrivant une rubrique (colonne) d'un enregistrement
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class BRIDATOAttributRubriqueBdd : Attribute
    {
        /// <summary>
        /// Constantes SQL utilisables comme valeur par défaut
        /// </summary>
        public enum BRINORELConst
        {
            NOW,
            Null
        }

        public string sNomRubrique;
        public bool bClePrimaire;

        /// <summary>
        /// Valeur par défaut envoyée à l'insertion quand la rubrique n'est pas modifiée (null : aucune)
        /// </summary>
        public object ValeurSQL;

        /// <summary>
        /// Faux si sNomRubrique est une expression où {0} est remplacé par l'alias de la table
        /// </summary>
        public bool bAvecAliasDeTable;
        public bool bNullable;

        /// <summary>
        /// Version de base à partir de laquelle la rubrique existe (0 : toutes)
        /// </summary>
        public int VersionBase;

        /// <summary>
        /// Taille de la rubrique ; rien ne la lit encore
        /// </summary>
        public int iTaille;

        /// <summary>
        /// Champ de l'enregistrement portant la rubrique
        /// </summary>
        public FieldInfo property;

        /// <summary>
        /// Position de la rubrique dans sa classe
        /// </summary>
        public int iPos;

        public BRIDATOAttributRubriqueBdd(string nomRubrique, bool clePrimaire, object valeurSQL, bool avecAliasDeTable, bool nullable, int versionBase, int taille)
        {
            sNomRubrique = nomRubrique;
            bClePrimaire = clePrimaire;
            ValeurSQL = valeurSQL;
            bAvecAliasDeTable = avecAliasDeTable;
            bNullable = nullable;
            VersionBase = versionBase;
            iTaille = taille;
        }

        public bool haveDefaultValue
        {
            get { return ValeurSQL != null; }
        }
    }
}
