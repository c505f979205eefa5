/*
 * Tracks whether one record came from the database and which of its columns and foreign-key fields
 * have changed since a reference snapshot. razModifications takes the snapshot from the attached
 * record's current field values. tabRubriquesModifies and tabClesExternesModifies compare the live
 * values against that snapshot, or against a freshly built instance of the same type when there is
 * no snapshot. bModifie, bSQLInsert and bSQLUpdate are derived from those comparisons. The record
 * is attached only through BRIDATOEnr.gestionEnr, so callers must go through that property before
 * these members can see it. Column and foreign-key field lists are built by reflection once per
 * type and cached in two static dictionaries shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BRIDATO.Util;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Etat d'un enregistrement vis à vis de la base : lu ou nouveau, rubriques et clés externes modifiées
    /// depuis les valeurs notées à la lecture ou à la sauvegarde (razModifications)
    /// </summary>
    public class BRIDATOGestionEnr
    {
        /// <summary>
        /// Rubriques et champs de clé externe de chaque type d'enregistrement
        /// </summary>
        private static readonly ConcurrentDictionary<Type, BRIDATOAttributRubriqueBdd[]> rubriquesParType = new ConcurrentDictionary<Type, BRIDATOAttributRubriqueBdd[]>();
        /// <summary>
        /// Once cached, each per-type array is returned as the same array, so value arrays built
        /// from it at different times line up by index.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> clesExternesParType = new ConcurrentDictionary<Type, FieldInfo[]>();

        /// <summary>
        /// False for a record built in code, because the BRIDATOEnr constructor passes false;
        /// together with bSQLDelete it chooses between insert and update.
        /// </summary>
        public bool bFromBDD;
        public bool bAnalyseSynchroBddEffectue;

        /// <summary>
        /// Posé par l'appelant pour demander la suppression de l'enregistrement à la synchronisation
        /// </summary>
        public bool bSQLDelete;

        /// <summary>
        /// Enregistrement suivi, rattaché par BRIDATOEnr.gestionEnr
        /// </summary>
        internal BRIDATOEnr enregistrement;

        // valeurs de référence des rubriques et des clés externes (null : celles d'un enregistrement neuf)
        private object[] valeursNotees;
        private object[] clesExternesNotees;
        /// <summary>
        /// Guards the snapshot: if the attached record's type differs from the noted one, the
        /// snapshot is ignored because its indexes would not match that type's fields.
        /// </summary>
        private Type typeNote;
        /// <summary>
        /// Default-constructed instance, reused as the reference for as long as the record's type
        /// stays the same.
        /// </summary>
        private BRIDATOEnr enrNeuf;
        /// <summary>
        /// Foreign keys flagged by hand through AjouterModificationCleExterne; they are kept until
        /// the next razModifications.
        /// </summary>
        private readonly List<BRIDATOAttributCleExterneBdd> lsClesExternesAjoutees = new List<BRIDATOAttributCleExterneBdd>();
        private readonly Dictionary<FieldInfo, BRIDATOAttributCleExterneBdd> clesExternes = new Dictionary<FieldInfo, BRIDATOAttributCleExterneBdd>();

        public BRIDATOGestionEnr(bool bFromBDD)
        {
            this.bFromBDD = bFromBDD;
        }

        public bool bModifie
        {
            get { return tabRubriquesModifies.Any() || tabClesExternesModifies.Any(); }
        }

        public bool bSQLInsert
        {
            // True for any record that was not read from the database and is not marked for
            // deletion, even if none of its fields differs from the defaults.
            get { return !bFromBDD && !bSQLDelete; }
        }

        public bool bSQLUpdate
        {
            // A record read from the database with no changed field produces no update.
            get { return bFromBDD && !bSQLDelete && bModifie; }
        }

        /// <summary>
        /// Note les valeurs actuelles de l'enregistrement : plus rien n'est modifié
        /// </summary>
        public void razModifications()
        {
            // Cleared before the null check, so hand-flagged keys are dropped even when no record
            // is attached.
            lsClesExternesAjoutees.Clear();
            if (enregistrement == null)
                return;
            valeursNotees = valeursRubriques(enregistrement);
            clesExternesNotees = valeursClesExternes(enregistrement);
            typeNote = enregistrement.GetType();
        }

        public bool isRubriqueModifiee(string sNomRubrique)
        {
            return tabRubriquesModifies.Any(a => string.Equals(a.sNomRubrique, sNomRubrique, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<BRIDATOAttributRubriqueBdd> tabRubriquesModifies
        {
            get
            {
                if (enregistrement == null)
                    return new BRIDATOAttributRubriqueBdd[0];
                BRIDATOAttributRubriqueBdd[] rubriques = getRubriques(enregistrement.GetType());
                object[] references = valeursReference(true);
                object[] valeurs = valeursRubriques(enregistrement);
                // Columns are compared with Equals on boxed values. For example, a new ContactEnr
                // with only sNom set to "Alice" reports CON_NOM (null against "Alice") but not
                // CON_ID, since its 0 equals the fresh instance's 0.
                return rubriques.Where((r, i) => !Equals(valeurs[i], references[i])).ToArray();
            }
        }

        public IEnumerable<BRIDATOAttributCleExterneBdd> tabClesExternesModifies
        {
            get
            {
                List<BRIDATOAttributCleExterneBdd> ls = new List<BRIDATOAttributCleExterneBdd>();
                if (enregistrement != null)
                {
                    FieldInfo[] champs = getClesExternes(enregistrement.GetType());
                    object[] references = valeursReference(false);
                    object[] valeurs = valeursClesExternes(enregistrement);
                    for (int i = 0; i < champs.Length; i++)
                    {
                        // Linked records are compared by reference: putting a different object in
                        // the field counts as a change, but editing the linked object in place
                        // does not.
                        if (!ReferenceEquals(valeurs[i], references[i]))
                            ls.Add(getCleExterne(champs[i]));
                    }
                }
                // Hand-flagged keys are appended without repeating a key that the comparison
                // already found.
                ls.AddRange(lsClesExternesAjoutees.Where(a => !ls.Contains(a)));
                return ls;
            }
        }

        public void AjouterModificationCleExterne(BRIDATOAttributCleExterneBdd cle)
        {
            if (!lsClesExternesAjoutees.Contains(cle))
                lsClesExternesAjoutees.Add(cle);
        }

        public void declencheBRIDATOException()
        {
            throw new BRIDATOException("L'enregistrement " + (enregistrement == null ? "" : enregistrement.GetType().Name + " " + enregistrement.ToString() + " ") + "n'est pas valide.");
        }

        // Valeurs notées, ou celles d'un enregistrement neuf du même type
        private object[] valeursReference(bool bRubriques)
        {
            // With no snapshot yet, or a snapshot taken for another type, the reference falls back
            // to a default-constructed instance.
            if (valeursNotees == null || typeNote != enregistrement.GetType())
            {
                if (enrNeuf == null || enrNeuf.GetType() != enregistrement.GetType())
                    enrNeuf = (BRIDATOEnr)Activator.CreateInstance(enregistrement.GetType(), true);
                return bRubriques ? valeursRubriques(enrNeuf) : valeursClesExternes(enrNeuf);
            }
            return bRubriques ? valeursNotees : clesExternesNotees;
        }

        private static object[] valeursRubriques(BRIDATOEnr enr)
        {
            return getRubriques(enr.GetType()).Select(a => a.property.GetValue(enr)).ToArray();
        }

        private static object[] valeursClesExternes(BRIDATOEnr enr)
        {
            return getClesExternes(enr.GetType()).Select(a => a.GetValue(enr)).ToArray();
        }

        // Attribut propre à cet enregistrement : la table y note la valeur de jointure avant l'update
        private BRIDATOAttributCleExterneBdd getCleExterne(FieldInfo champ)
        {
            BRIDATOAttributCleExterneBdd cle;
            if (!clesExternes.TryGetValue(champ, out cle))
            {
                // Indexing with [0] relies on getClesExternes keeping only fields that carry this
                // attribute.
                cle = (BRIDATOAttributCleExterneBdd)champ.GetCustomAttributes(typeof(BRIDATOAttributCleExterneBdd), false)[0];
                cle.property = champ;
                clesExternes.Add(champ, cle);
            }
            return cle;
        }

        private static IEnumerable<FieldInfo> getChamps(Type type)
        {
            // Walks from the concrete type up to BRIDATOEnr but not into it, so the base class's
            // _gestionEnr and _bArchive are never picked up.
            for (Type t = type; t != null && t != typeof(BRIDATOEnr); t = t.BaseType)
            {
                foreach (FieldInfo champ in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    yield return champ;
            }
        }

        /// <summary>
        /// Rubriques d'un type d'enregistrement, avec leur champ
        /// </summary>
        internal static BRIDATOAttributRubriqueBdd[] getRubriques(Type type)
        {
            // The property is set once on the cached attribute instance, and fields without the
            // attribute are dropped.
            return rubriquesParType.GetOrAdd(type, t => getChamps(t)
                .Select(champ =>
                {
                    BRIDATOAttributRubriqueBdd rubrique = (BRIDATOAttributRubriqueBdd)champ.GetCustomAttributes(typeof(BRIDATOAttributRubriqueBdd), false).FirstOrDefault();
                    if (rubrique != null)
                        rubrique.property = champ;
                    return rubrique;
                })
                .Where(a => a != null).ToArray());
        }

        internal static FieldInfo[] getClesExternes(Type type)
        {
            return clesExternesParType.GetOrAdd(type, t => getChamps(t).Where(a => a.IsDefined(typeof(BRIDATOAttributCleExterneBdd), false)).ToArray());
        }
    }
}
