using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Attribut décrivant la table d'un enregistrement ; sert aussi de schéma à l'exécution (rubriques, tables liées, cache des enregistrements)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BRIDATOAttributTableBdd : Attribute
    {
        /// <summary>
        /// Nom de la table en base
        /// </summary>
        internal string _sNomTable;

        /// <summary>
        /// Valeurs des deux options de l'attribut ; rien ne les lit encore
        /// </summary>
        public bool bArchivable;
        public bool bReplicable;

        /// <summary>
        /// Alias de la table dans les requêtes (A, B, C...)
        /// </summary>
        public string sNomAlias;

        /// <summary>
        /// Rubriques de la table, dans l'ordre du SELECT
        /// </summary>
        public BRIDATOAttributRubriqueBdd[] tabRubrique = new BRIDATOAttributRubriqueBdd[0];

        /// <summary>
        /// Tables liées par clé externe, dans l'ordre du SELECT
        /// </summary>
        public BRIDATOAttributTableBdd[] tabTables = new BRIDATOAttributTableBdd[0];

        public BRIDATOAttributRubriqueBdd rubriqueClePrimaire;

        /// <summary>
        /// Jointure par laquelle cette table est liée à sa table mère (null pour la table principale)
        /// </summary>
        public BRIDATOAttributCleExterneBdd conditionJointure;

        /// <summary>
        /// Cache des enregistrements lus, par valeur de clé primaire
        /// </summary>
        public Dictionary<string, BRIDATOEnr> enregistrements;

        public bool bRecupValeursTablesLies;

        /// <summary>
        /// Champ non public de l'enregistrement qui porte son objet de gestion
        /// </summary>
        public FieldInfo gestionEnrProperty;

        public Type typeEnr;

        private bool bModeArchive;

        public BRIDATOAttributTableBdd(string nomTable, bool archivable, bool replicable)
        {
            _sNomTable = nomTable;
            bArchivable = archivable;
            bReplicable = replicable;
        }

        public string sNomTable
        {
            get { return _sNomTable; }
        }

        /// <summary>
        /// Position de la clé primaire parmi les colonnes de la table dans le SELECT
        /// </summary>
        public int positionClePrimaire
        {
            get { return Array.IndexOf(tabRubrique, rubriqueClePrimaire); }
        }

        /// <summary>
        /// Nombre de colonnes que prend la table dans le SELECT : ses rubriques puis celles de ses tables liées
        /// </summary>
        public int getDecalage()
        {
            return tabRubrique.Length + tabTables.Sum(a => a.getDecalage());
        }

        /// <summary>
        /// Remplace dans une phrase SQL les TABLE.RUBRIQUE par ALIAS.RUBRIQUE
        /// </summary>
        public string replaceTable(string p)
        {
            if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(sNomAlias))
                return p;
            return Regex.Replace(p, @"\b" + Regex.Escape(sNomTable) + @"\.", sNomAlias + ".", RegexOptions.IgnoreCase);
        }

        public void setModeArchive()
        {
            bModeArchive = true;
        }

        public bool isModeArchive()
        {
            return bModeArchive;
        }
    }
}
