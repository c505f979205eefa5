using System;
using System.Linq;
using BRIDATO.Util;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Classe mère des enregistrements : des champs publics marqués BRIDATOAttributRubriqueBdd, la classe marquée BRIDATOAttributTableBdd
    /// </summary>
    public abstract class BRIDATOEnr
    {
        /// <summary>
        /// Gestion de l'enregistrement ; non public car la table le retrouve par réflexion parmi les champs non publics
        /// </summary>
        protected BRIDATOGestionEnr _gestionEnr;

        /// <summary>
        /// Indique si l'enregistrement a été lu en mode archive
        /// </summary>
        internal bool _bArchive;

        protected BRIDATOEnr()
        {
            _gestionEnr = new BRIDATOGestionEnr(false);
        }

        public BRIDATOGestionEnr gestionEnr
        {
            get
            {
                if (_gestionEnr != null)
                    _gestionEnr.enregistrement = this;
                return _gestionEnr;
            }
            // interne : la copie d'un enregistrement dans un autre (propriétés à accesseur public) ne prend pas sa gestion
            internal set
            {
                _gestionEnr = value;
                if (value != null)
                    value.enregistrement = this;
            }
        }

        /// <summary>
        /// Type de la classe table de l'enregistrement
        /// </summary>
        public abstract Type getTypeBRIDATOTable();

        /// <summary>
        /// Contrôle de l'enregistrement avant sa sauvegarde
        /// </summary>
        public virtual bool isValide()
        {
            return true;
        }

        public bool isRubriqueExiste(string sNomRubrique)
        {
            return BRIDATOGestionEnr.getRubriques(GetType()).Any(a => string.Equals(a.sNomRubrique, sNomRubrique, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appelée après la lecture de l'enregistrement : note ses valeurs et celles des enregistrements liés lus avec lui
        /// </summary>
        public virtual void afterSelect()
        {
            gestionEnr.razModifications();
            foreach (var champ in BRIDATOGestionEnr.getClesExternes(GetType()))
            {
                BRIDATOEnr enrLie = champ.GetValue(this) as BRIDATOEnr;
                if (enrLie != null && enrLie.gestionEnr != null && enrLie.gestionEnr.bFromBDD)
                    enrLie.afterSelect();
            }
        }

        /// <summary>
        /// La valeur de la clé primaire : les caches des tables indexent les enregistrements ainsi
        /// </summary>
        public override string ToString()
        {
            BRIDATOAttributRubriqueBdd cle = BRIDATOGestionEnr.getRubriques(GetType()).FirstOrDefault(a => a.bClePrimaire);
            if (cle == null)
                return base.ToString();
            object valeur = cle.property.GetValue(this);
            return valeur == null ? "" : valeur.ToString();
        }
    }
}
