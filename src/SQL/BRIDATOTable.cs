using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Collections;
using System.IO;
using System.Reflection;
using BRIDATO.Util;
using BRIDATO.Log;
using System.Diagnostics;

namespace BRIDATO.SQL
{
	/// <summary>
	/// Produce type-safe Access to table using the contents of the table, defined by T
	/// </summary>
	[Serializable()]
	public abstract class BRIDATOTable<T> where T: BRIDATOEnr
	{
		/// <summary>
		/// Indique si la table est utilisée en mode archive.
		/// </summary>
		internal bool barchive;

		/// <summary>
		///  Eclaration du shema contenant la description de la table (champs)
		/// </summary>
		[NonSerialized]
		private BRIDATOAttributTableBdd _shema;		
		
		/// <summary>
		/// Objet permettant d'effectuer des traitements sur les chaines SQL.
		/// </summary>
		public BRIDATO.Util.BRIDATOChaineSQL outilSQL;

        /// <summary>
        /// Evenements SQL.
        /// </summary>
        public BRIDATOLogRequete evenementsSQL;

		/// <summary>
		/// L'objet de connexion.
		/// </summary>
		[NonSerialized]
		protected BRIDATOBddCnx cnx;

		/// <summary>
		/// Permet de savoir si les requêtes doivent être journalisées pour les nomades.
		/// </summary>
		protected bool _bLogRequeteSiNomade = true;
        #region Constructeur
		/// <summary>
		/// This is called during base construction, through init and the shema getter, before any
		/// derived constructor body runs. It must not rely on state set by the derived class.
		/// </summary>
		protected abstract Type getTypeEnregistrement();
		/// <summary>
		/// Constructeur de l'objet.
        /// Dans cet objet, nous avons l'abstration de c# qui transforme tous les enregistrements en liste.
		/// </summary>		
		public BRIDATOTable(BRIDATOBddCnx clcnx, bool archive = false)
		{
			// barchive and cnx are assigned before init() because init builds the schema, which
			// needs both the archive flag and the connection.
			barchive = archive;
			evenementsSQL = clcnx.evenementsSQL;
			cnx = clcnx;
			outilSQL = new BRIDATOChaineSQL(cnx);
			init();
		}
		#endregion
		#region Initialisation objet
		/// <summary>
		/// Fonction d'initialisation.
		/// </summary>
		private void init()
		{
			//initialise la variable qui permet de savoir si il faut forcer le
			//chargement de toutes les tables liées
			bRecuperesTousLesEnregistrementsDesTablesLies = false;
			// The backing field starts false, so this assignment always takes the setter's change
			// branch. The schema is built and the linked caches emptied at this point.
			bRecuperesLesValeursDesTablesLies = true;
		}		
		#endregion
		/// <summary>
		/// Indique si les requêtes doivent être journalisées pour les nomades.
		/// </summary>
		public bool bLogRequete
		{
			get
			{
				// Requests are logged for replication only when both this instance and the
				// connection allow it.
				return _bLogRequeteSiNomade && cnx.logRequetes();
			}
		}
		#region "Evenements SQL"
		#region SQL LECTURE
		private void requeteLectureEnvoi(string psRequete)
		{
			BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.RequeteLecture, psRequete);
			evenementsSQL.requeteLectureEnvoi(psRequete);
		}
		private void requeteLectureEnvoye(string psRequete)
		{
			evenementsSQL.requeteLectureEnvoye(psRequete);
		}
		#endregion
		#region SQL ECRITURE
		private void requeteEcritureEnvoi(string psRequete)
		{
			BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.RequeteEcriture, psRequete);
			evenementsSQL.requeteEcritureEnvoi(psRequete);
		}
		private void requeteEcritureEnvoye(string psRequete)
		{
			evenementsSQL.requeteEcritureEnvoye(psRequete);
		}
		#endregion
		#endregion
		#region Functions de L'objet
        /// <summary>
        /// permet d'acceder à l'objet de connexion.
        /// </summary>
        /// <returns>l'objet de connexion</returns>
        public BRIDATOBddCnx getCnx()
        {
            return cnx;
        }
        /// <summary>
        /// L'objet shema de la table.
        /// </summary>
        protected BRIDATOAttributTableBdd shema
        {
            get
            {
                // The schema is built once and cached until the setter of
                // bRecuperesLesValeursDesTablesLies resets it. The main table's alias is always A.
                if (_shema == null) {
                    char caliasprincipal = 'A';
                    _shema = getShemaClass(getTypeEnregistrement(), ref caliasprincipal, bRecuperesLesValeursDesTablesLies, false, barchive);
                }
                return _shema;
            }
        }
		/// <summary>
		/// Permet de savoir si les clés étrangères doivent être récupérer.
        /// Par défaut elle sont récupérées.
		/// </summary>
        private bool _bRecuperesLesValeursDesTablesLies;
		protected bool bRecuperesLesValeursDesTablesLies {
			get {
                return _bRecuperesLesValeursDesTablesLies;
			}
			set {
				// Only a real change of value resets the schema and the linked caches.
				if (_bRecuperesLesValeursDesTablesLies != value) {
					_bRecuperesLesValeursDesTablesLies = value;
					// réinitialise les valeurs du contenu du schéma
					_shema = null;
					// This goes through the shema getter after _shema was cleared, so the schema
					// is rebuilt at once with the new value.
					razArrayTableLie();
				}
			}
		}
		
		/// <summary>
		/// Permet de savoir si la table doit récupérer l'ensemble des records des
		/// tables liées.
		/// </summary>
		[NonSerialized]
		public bool  bRecuperesTousLesEnregistrementsDesTablesLies = false;

		#region niv 0
		/// <summary>
		/// creation d'une liste statique d'enregistrement à visualiser
		/// </summary>
        internal T[] private_enregistrements;
		public T[] enregistrements
		{
			get
			{
				// The first access loads every record under the security rules. An empty result is
				// an empty array, not null, so it is not loaded again.
				if (private_enregistrements == null) {
					recupAllavecSecurité();
				}
                return private_enregistrements;
			}
		}
		
		/// <summary>
		/// Permet de récupérer le premier enregistrement d'une table.
        /// Si aucun enregistrement est sélectionné null sera retourné.
		/// </summary>
		public T PremierEnregistrementOuNull()
		{
			if (!premierEnregistrementExist()) {
				return null;
			}
			return enregistrements[0];
		}

		/// <summary>
        /// Permet de récupérer le premier enregistrement d'une table
        /// Si aucun enregistrement est sélectionné, la fonction retourne false.
		/// </summary>
		/// <param name="enr">L'enregistrement à récupérer</param>
		/// <returns>Si aucun enregistrement n'existe, nous aurons l'enr = null avec une valeur de retour false.</returns>
		public bool premierEnregistrementExist(out T enr)
		{
			enr = default(T);
			if (premierEnregistrementExist()) {
				enr = enregistrements[0];
			}
			// This returns false when there is no record, and also when the first record is null.
			return enr != null;
		}

		/// <summary>
		/// Procedure testant l'existance de premier enregistrement en accedant à la propriete enregistrements.
		/// </summary>
		/// <returns>True si il exste sinon False</returns>
        public bool premierEnregistrementExist()
        {
            // Reading enregistrements may trigger the initial load.
            return enregistrements.Length > 0;
        }
		#endregion
		#region niv 1
		/// <summary>
        /// Récupère tous les enregistrements d'une table.
		/// </summary>
		public virtual void recupAll()
		{
			SQLSelectEnregistrements();
			// Linked tables are completed only when the flag asks for all of their records.
			if (bRecuperesTousLesEnregistrementsDesTablesLies) {
				completeArrayTablesLie();
			}
		}

        /// <summary>
        /// Récupère tous les records en appliquant les règles de sécurité.
        /// </summary>
        public virtual void recupAllavecSecurité()
        {
            // Without any security attribute, the plain load is used.
            if (!possedeSecurite(false)) {
                recupAll();
            } else {
                SQLSelectEnregistrementsAvecSecurite();
                if (bRecuperesTousLesEnregistrementsDesTablesLies) {
                    completeArrayTablesLie();
                }
            }
        }
		/// <summary>
		/// fonction permettant d'obtenir le shema d'une array passé en paramètre contenant l'ensemble de ses enregistements
		/// </summary>
		/// <param name="psNomArrayLie">la clé (i.e. psKeyLinkTable) dans la HashTable de table lié du shéma {fkn getTableLinkShemaFromKeyLink}</param>
		protected BRIDATOEnr[] getArrayTableLie(string psNomArrayLie)
		{

			foreach (BRIDATOAttributTableBdd schemaPosTableLink in shema.tabTables) {
				// Links are matched on the join's array name; null is returned when no link has
				// that name.
				if ((schemaPosTableLink.conditionJointure.sNomArrayAUtiliser == psNomArrayLie)) {
					return schemaPosTableLink.enregistrements.Values.Cast<BRIDATOEnr>().ToArray();
				}
			}
			return null;
		}
		/// <summary>
		/// Complète le tableau contenant l'ensemble des records d'une table liée.
		/// </summary>		
		public int completeArrayTableLie(string psNomArrayLie)
		{
			return completeArrayTableLie(psNomArrayLie, shema);
		}

		/// <summary>
		/// Complète le tableau contenant l'ensemble des records d'une table liée.
        /// </summary>		
        public int completeArrayTableLie(string psNomArrayLie, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            foreach (BRIDATOAttributTableBdd schemaPosTableLink in shemaAUtiliser.tabTables) {
                if ((schemaPosTableLink.conditionJointure.sNomArrayAUtiliser == psNomArrayLie)) {
                    return recupAllTableLie(schemaPosTableLink);
                }
            }
            throw new BRIDATOException("La collection de clés étrangère " + psNomArrayLie + " n'a pas était trouvé.");
        }
        /// <summary>
        /// Recupere tous les enregistrements des tables liees
        /// </summary>
        /// <returns></returns>
        public int completeArrayTablesLie()
        {
            int iTotEnr = 0;
            foreach (BRIDATOAttributTableBdd schemaPosTableLink in shema.tabTables) {
                iTotEnr += recupAllTableLie(schemaPosTableLink);
            }

            return iTotEnr;
        }
		/// <summary>
		/// This loads every row of the linked table, with no condition, and adds only those whose
		/// key is not cached yet. It returns how many were added and keeps the cached instances.
		/// </summary>
		private int recupAllTableLie(BRIDATOAttributTableBdd shemaAUtiliser)
		{
			//récuperation des records
			Dictionary<string, BRIDATOEnr> htcTable = shemaAUtiliser.enregistrements;
			BRIDATOEnr[] tabEnregistrements = SQLSelectEnregistrements(shemaAUtiliser, cnx);
			int recordsTotal = 0;
			foreach (BRIDATOEnr oEnregistrement in tabEnregistrements) {
				// A null key throws on ToString().
				object cleEnrBdd = shemaAUtiliser.rubriqueClePrimaire.property.GetValue(oEnregistrement);
				if (!htcTable.ContainsKey(cleEnrBdd.ToString())) {
					htcTable.Add(cleEnrBdd.ToString(), oEnregistrement);
					recordsTotal += 1;
				}
			}
			return recordsTotal;
		}
		/// <summary>
		/// désallocation de toutes les tables liées
		/// </summary>
		private void razArrayTableLie()
		{
			// Only the direct linked tables are emptied, not the tables linked to them.
			foreach (BRIDATOAttributTableBdd schemaPosTableLink in shema.tabTables) {
				schemaPosTableLink.enregistrements.Clear();
			}
		}
		
		#endregion
		public string getNomTable()
		{
			return shema.sNomTable;
		}

		public virtual bool isRubriqueExiste(string nomrubrique)
		{
			return ((BRIDATOEnr)Activator.CreateInstance(shema.typeEnr)).isRubriqueExiste(nomrubrique);
		}

		public virtual T SauvegardeEnregistrement(T enregistrement)
		{
            // The same instance is returned, saved in place.
            return SQLSauvegardeEnregistrements(new[] { enregistrement })[0];
		}

		public virtual T[] SauvegardeEnregistrements(T[] enregistrements)
		{
            return SQLSauvegardeEnregistrements(enregistrements);
		}

		public virtual bool DeleteEnregistrement(T enregistrement)
		{
			SQLSupprimeEnregistrements(new[] { enregistrement });
			return true;
		}
        ///<summary>
        /// Permet de supprimer un enregistrement en indiquant la clé primaire.
        ///</summary>
        ///<param name="clePrimaire">la clé primaire de l'enregistrement à supprimer</param>
		public  virtual bool DeleteEnregistrement(object clePrimaire)
        {            
			// Only the key is set on the instance passed to the delete.
			T enregistrement = (T)Activator.CreateInstance(getTypeEnregistrement());
			shema.rubriqueClePrimaire.property.SetValue(enregistrement, clePrimaire);
			SQLSupprimeEnregistrements(new[] { enregistrement });
			return true;
		}

		public virtual bool DeleteEnregistrements(string condition)
		{
			SQLSupprimeEnregistrements(condition);
			return true;
		}

		public virtual bool DeleteEnregistrements(T[] enregistrements)
		{
			SQLSupprimeEnregistrements(enregistrements);
			return true;
		}

		public virtual bool UpdateEnregistrements(string champs, string valeur, string condition)
		{
            SQLUpdateEnregistrement(champs, valeur, condition, shema, cnx);
            return true;
		}

        
        private void Lock(bool write = true)
        {
            // Lock list order is this table, then every linked table depth first, then each table
            // named by the security attributes, using its name as alias. UnLock must build the
            // same list.
            List<BRIDATOBddCnx.TableLock> lsTblLockAnte = new List<BRIDATOBddCnx.TableLock>();

            BRIDATOBddCnx.TableLock tblLockNew = new BRIDATOBddCnx.TableLock();
            tblLockNew.snomTable = shema.sNomTable;
            tblLockNew.snomAlias=shema.sNomAlias;
            tblLockNew.write=write;
            lsTblLockAnte.Add(tblLockNew);

            lsTblLockAnte.AddRange(Lockshema(shema, write));

            // Passing inherit true means security attributes declared on base table classes count
            // as well.
            IACDAttributSecurite[] securites = (IACDAttributSecurite[])this.GetType().GetCustomAttributes(typeof(IACDAttributSecurite), true);
            List<string> tablesecu = new List<string>();
            // ToArray forces the lazy Select to run the lambda. Without it, tablesecu stays empty
            // and the security tables are never locked.
            securites.Select(a =>
                {
                    string[] Jointure = a.getTablesJointureSecurite(cnx);
                    if (Jointure != null)
                    {
                        tablesecu.AddRange(Jointure);
                    }
                    return a;
                }).ToArray();
            if (tablesecu.Count > 0)
                foreach (string snomtable in tablesecu)
                {
                    tblLockNew = new BRIDATOBddCnx.TableLock();
                    tblLockNew.snomTable = snomtable;
                    tblLockNew.snomAlias = snomtable;
                    tblLockNew.write = write;
                    lsTblLockAnte.Add(tblLockNew); 
                }
            cnx.locktable(lsTblLockAnte.ToArray());
        }
        private void UnLock()
        {
            // This is the same list Lock builds, only without the write flag.
            List<BRIDATOBddCnx.TableLock> lsTblLockAnte = new List<BRIDATOBddCnx.TableLock>();

            BRIDATOBddCnx.TableLock tblLockNew = new BRIDATOBddCnx.TableLock();
            tblLockNew.snomTable = shema.sNomTable;
            tblLockNew.snomAlias = shema.sNomAlias;
            lsTblLockAnte.Add(tblLockNew);

            lsTblLockAnte.AddRange(UnLockshema(shema));

            IACDAttributSecurite[] securites = (IACDAttributSecurite[])this.GetType().GetCustomAttributes(typeof(IACDAttributSecurite), true);
            List<string> tablesecu = new List<string>();
            // As in Lock, ToArray is what makes the lambda run and fill tablesecu.
            securites.Select(a =>
            {
                string[] Jointure = a.getTablesJointureSecurite(cnx);
                if (Jointure != null)
                {
                    tablesecu.AddRange(Jointure);
                }
                return a;
            }).ToArray();
            if (tablesecu.Count > 0)
                foreach (string snomtable in tablesecu)
                {
                    tblLockNew = new BRIDATOBddCnx.TableLock();
                    tblLockNew.snomTable = snomtable;
                    tblLockNew.snomAlias = snomtable;
                    lsTblLockAnte.Add(tblLockNew);
                }

            cnx.unlocktable(lsTblLockAnte.ToArray());
        }

        /// <summary>
        /// The recursion goes through tabTables, so a table reached by several paths appears once
        /// per path.
        /// </summary>
        private BRIDATOBddCnx.TableLock[] Lockshema(BRIDATOAttributTableBdd shemaAUtiliser, bool write=true)
        {
            List<BRIDATOBddCnx.TableLock> lsTblLockAnte = new List<BRIDATOBddCnx.TableLock>();
            if (shemaAUtiliser.tabTables != null)
                foreach (BRIDATOAttributTableBdd tableLiee in shemaAUtiliser.tabTables)
                {
                    BRIDATOBddCnx.TableLock tblLockNew = new BRIDATOBddCnx.TableLock();
                    tblLockNew.snomTable = tableLiee.sNomTable;
                    tblLockNew.snomAlias = tableLiee.sNomAlias;
                    tblLockNew.write = write;
                    lsTblLockAnte.Add(tblLockNew);
                    lsTblLockAnte.AddRange(Lockshema(tableLiee,write));
                }
            return lsTblLockAnte.ToArray();
        }
        private BRIDATOBddCnx.TableLock[] UnLockshema(BRIDATOAttributTableBdd shemaAUtiliser)
        {
            List<BRIDATOBddCnx.TableLock> lsTblLockAnte = new List<BRIDATOBddCnx.TableLock>();
            if (shemaAUtiliser.tabTables != null)
                foreach (BRIDATOAttributTableBdd tableLiee in shemaAUtiliser.tabTables)
                {
                    BRIDATOBddCnx.TableLock tblLockNew = new BRIDATOBddCnx.TableLock();
                    tblLockNew.snomTable = tableLiee.sNomTable;
                    tblLockNew.snomAlias = tableLiee.sNomAlias;
                    lsTblLockAnte.Add(tblLockNew);
                    lsTblLockAnte.AddRange(UnLockshema(tableLiee));
                }
            return lsTblLockAnte.ToArray();
        }

        private void SQLUpdateEnregistrement(string champs, string valeur, string condition, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser)
        {
            // The field name is checked against a fresh instance of the record type before
            // anything is locked or sent.
            if ((!((BRIDATOEnr)Activator.CreateInstance(getTypeEnregistrement())).isRubriqueExiste(champs)))
            {
                throw new BRIDATOException("La rubrique " + champs + "n'existe pas dans la table " + shema.sNomTable);
            }
            IACDAttributSecurite[] securites = (IACDAttributSecurite[])this.GetType().
                GetCustomAttributes(typeof(IACDAttributSecurite), true);
            // This is a reference to the cache as it stood before the call. The selects below swap
            // in new dictionaries, so this one keeps the instances callers already hold.
            Dictionary<string, BRIDATOEnr> HashOldRecords = schemaAUtiliser.enregistrements;

            //Log synchro minimum (Retrieve les enregistrements, update la base puis Retrieve les enregistrements)
            if (bLogRequete)
            {
                // The reads before and after the update, and the update itself, all run while the
                // tables are locked. The finally block releases the locks even when the update
                // throws.
                Lock();
                Dictionary<string, BRIDATOEnr> HashOldRecordsPostUpdate;
                try
                {
                    // This select and the one after the update both go through shema. The logged
                    // path therefore assumes schemaAUtiliser is shema, which is what
                    // UpdateEnregistrements passes.
                    SQLSelectEnregistrements(condition);//Retrieve les enregistrements

                    // This reference is taken between the two selects. The second select replaces
                    // the cache, so this dictionary is left holding the pre-update instances.
                    HashOldRecordsPostUpdate = schemaAUtiliser.enregistrements;
                    using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
                    {
                        //Execution de la requete
                        string sRequete = cnx.construitRequeteUpdate(champs, valeur, condition, schemaAUtiliser,securites);
                        clSQLExecute.ExecClose(sRequete);
                    }
            
                    SQLSelectEnregistrements(condition);//Retrieve les enregistrements apres l'update de la base
                }
                finally
                {
                    UnLock();
                }
                foreach (BRIDATOEnr oNewEnr in schemaAUtiliser.enregistrements.Values)
                {
                    BRIDATOEnr oOldEnr;
                    // Pre-update and post-update records are matched through ToString(). The
                    // post-update values are copied into the pre-update instances.
                    if (HashOldRecordsPostUpdate.TryGetValue(oNewEnr.ToString(), out oOldEnr))
                    {
                        //MAJ des MODIFS
                        copieEnrToEnr(oOldEnr, shema, oNewEnr, shema, cnx);
                    }
                }
                // Only pre-update records whose gestionEnr reports bSQLUpdate are sent to
                // replication, each as its own UPDATE built from the record.
                BRIDATOEnr[] EnsSelectionA = HashOldRecordsPostUpdate.Values.Where(a => a.gestionEnr.bSQLUpdate).ToArray();
                foreach (BRIDATOEnr eref in EnsSelectionA)
                {
                    string sRequete = cnx.construitRequeteUpdate(eref, shema);
                    cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_UPDATE, eref);
                }
            }
            else//Pas de LOG requete (UPDATE directement)
            {
                //Execution de la requete
                using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
                {
                    string sRequete = cnx.construitRequeteUpdate(champs, valeur, condition, schemaAUtiliser,securites);
                    clSQLExecute.ExecClose(sRequete);
                }
            }

            // Records that were cached before the call are reloaded by primary key and refreshed
            // in place. Instances held elsewhere then see the new values and lose their pending
            // changes.
            if (HashOldRecords != null && HashOldRecords.Count() > 0)
            {
                // String keys are put in the IN list as strings; every other key type goes through
                // Convert.ToInt64. A key that cannot be converted makes that call throw.
                object[] Tabclesprimaires = HashOldRecords.Values.Select(a => schemaAUtiliser.rubriqueClePrimaire.property.GetValue(a)).ToArray();
                //update des enregistrements déjà existant
                if (schemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(string))
                    SQLSelectEnregistrements(outilSQL.construitConditionIn(Tabclesprimaires.Select(a => (string)a).ToArray(), schemaAUtiliser.rubriqueClePrimaire.sNomRubrique));
                else
                    SQLSelectEnregistrements(outilSQL.construitConditionIn(Tabclesprimaires.Select(a => Convert.ToInt64(a)).ToArray(), schemaAUtiliser.rubriqueClePrimaire.sNomRubrique));
                // enregistrements now holds the reloaded rows, because the select just above
                // replaced private_enregistrements.
                foreach (T enr in enregistrements)
                {
                    BRIDATOEnr eref = enr;
                    BRIDATOEnr eenr;
                    if (HashOldRecords.TryGetValue(eref.ToString(), out eenr))
                    {
                        copieEnrToEnr(eenr, schemaAUtiliser, eref, schemaAUtiliser, cnxAUtiliser);
                        eenr.gestionEnr.razModifications();
                        eenr.gestionEnr.bFromBDD = true;
                        eenr.gestionEnr.bAnalyseSynchroBddEffectue = false;
                    }
                }
            }
        }
        ///<summary>
        ///Permet de supprimer un ensemble d'enregistrements.
        ///</summary>
        ///<param name="enregistrementsASupprimer">le tableau des enregistrements à supprimer.</param> 
        private void SQLSupprimeEnregistrements(T[] enregistrementsASupprimer)
        {
            //synchronisation
            if (bLogRequete) {
                foreach (T x in enregistrementsASupprimer) {
                    SQLDeleteEnregistrement(x, shema, cnx, true);
                }
            } else {
                SQLDeleteEnregistrements(enregistrementsASupprimer, shema, cnx);
            }
        }
        ///<summary>
        ///Permet de supprimer un ensemble d'enregistrements via un filtre sql. Attention, le filtre doit absolument utiliser l'alias et non pas le nom de la table
        ///</summary>
        ///<param name="condition">le filtre sql à appliquer pour effectuer la recherche.</param> 
        private void SQLSupprimeEnregistrements(string condition)
        {            
            // With logging on, the matching rows are read first so each can be deleted and
            // replicated on its own.
            if (bLogRequete) {
                //synchro touchées
                Type type =GetType();
                // A separate instance of the concrete table is used so this object's records and
                // cache are not replaced by the select. The derived type needs a public
                // constructor that takes only the connection, because Activator does not fill
                // optional parameters.
                BRIDATOTable<T> cl = (BRIDATOTable<T>)Activator.CreateInstance(type, new object[] { cnx });
                // The read applies security only when the table type carries security attributes.
                if (((IACDAttributSecurite[])type.GetCustomAttributes(typeof(IACDAttributSecurite), true)).Length == 0) {
                    cl.SQLSelectEnregistrements(condition);
                } else {
                    cl.SQLSelectEnregistrementsAvecSecurite(condition);
                }
                foreach (T x in cl.enregistrements) {
                    SQLDeleteEnregistrement(x, shema, cnx, true);
                }
            } else {
                // Without logging, a single DELETE is sent with the condition.
                SQLDeleteEnregistrements(condition, shema, cnx);
            }
        }

        ///<summary>
        ///Permet de sauvegarder un ensemble d'enregistrements.
        ///</summary>
        ///<param name="enregistrementsASauvegarder">le tableau des enregistrements a sauvegarder.</param> 
        ///<return>la liste des enregistrements rechargés à partir de la base de donnée.</return> 
        private T[] SQLSauvegardeEnregistrements(T[] enregistrementsASauvegarder)
        {
            // Records go one at a time whenever replication is on, or when there is only one
            // record. Each statement can then be replicated and any generated key read back per
            // record.
            if (bLogRequete || enregistrementsASauvegarder.Length == 1)
            {
                foreach (T rec in enregistrementsASauvegarder)
                {
                    // A record not from the database is inserted. A record from the database is
                    // written only when bModifie is set; otherwise it is skipped.
                    if (!rec.gestionEnr.bFromBDD)
                    {
                        if (this.shema.rubriqueClePrimaire.property.FieldType == typeof(string))
                        {
                            // An empty or null string key is rejected before any SQL is sent.
                            if ((string)this.shema.rubriqueClePrimaire.property.GetValue(rec) == "" || this.shema.rubriqueClePrimaire.property.GetValue(rec) == null) {
                                throw new BRIDATOException("Une clé primaire de type chaine ne peut pas être vide.");
                            }
                        }
                        // Passing bLogRequete means this insert is replicated only when logging is
                        // on.
                        SQLInsertEnregistrement(rec, shema, cnx, bLogRequete);
                    }
                    else if (rec.gestionEnr.bModifie)
                        SQLUpdateEnregistrement(rec, shema, cnx, bLogRequete);
                }
                
            }
            else
            {
                //Séparation des enregistrements
                T[] tabEnregistrementsAInserer = enregistrementsASauvegarder.Where(a => a.gestionEnr.bSQLInsert || !a.gestionEnr.bFromBDD).ToArray();
                // A record from the database that has bSQLInsert can land in both sets, and is
                // then both updated and inserted.
                T[] tabEnregistrementsAModifier = enregistrementsASauvegarder.Where(a => a.gestionEnr.bSQLUpdate).ToArray();

                //On filtre les rec pour verifier si il faut vraiment les insérer ou faire un update.
                foreach (T rec in enregistrementsASauvegarder)
                {
                    // Every record is checked, foreign-keyed and validated before any write. One
                    // invalid record aborts the whole batch before anything is sent.
                    if (this.shema.rubriqueClePrimaire.property.FieldType == typeof(string))
                    {
                        if ((string)this.shema.rubriqueClePrimaire.property.GetValue(rec) == "" || this.shema.rubriqueClePrimaire.property.GetValue(rec) == null) {
                            throw new BRIDATOException("Une clé primaire de type chaine ne peut pas être vide.");
                        }
                    }
                    if (!rec.isValide())
                    {
                        rec.gestionEnr.declencheBRIDATOException();
                    }
                    remplieValeursCleEtrangereEntite(rec, shema, cnx);
                }

                using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnx))
                {
                    //on commence par l'update
                    if (tabEnregistrementsAModifier.Count() > 0) {
                        // Updates are sent before inserts.
                        foreach (T rec in tabEnregistrementsAModifier) {
                            SQLUpdateEnregistrement(rec, shema, cnx, bLogRequete);
                        }
                    }

                    //Insertion d'un tableau d'enregistrements
                    if (tabEnregistrementsAInserer.Count() > 0) {
                        // bLogRequete is false on this path, which SQLInsertEnregistrements
                        // requires.
                        SQLInsertEnregistrements(tabEnregistrementsAInserer, shema, cnx);
                    }
                }
            }
            // The same array is returned. Inserted records carry their generated keys in place.
            return enregistrementsASauvegarder;
        }

        ///<summary>
        ///Permet d'insérer d'un enregistrement dans la table.
        ///</summary>
        ///<param name="enregistrement">l'enregistrements à ajouter o la table.</param>
        ///<param name="schemaAUtiliser">Le schéma de la table.</param>
        ///<param name="cnxAUtiliser">La connexion à utiliser.</param>
        ///<param name="blognomade">Variable paramètrable pour savoir si il faut ecrire la ligne dans la table de gestion des requetes nomades.</param>
        private void SQLInsertEnregistrement(T enregistrement, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser
            ,bool blognomade=false)
        {
            // Foreign key values are resolved before validation and before the INSERT is built.
            remplieValeursCleEtrangereEntite(enregistrement, schemaAUtiliser, cnx);
            //Verification si l'objet est valide au moment de la sauvegarde
            if (!enregistrement.isValide())
            {
                enregistrement.gestionEnr.declencheBRIDATOException();
            }
            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
            {
                //Execution de la requete
                string sRequete = cnx.construitRequeteInsert(enregistrement, schemaAUtiliser);
                clSQLExecute.ExecClose(sRequete);

                // These are boxed comparisons. int.Equals matches only a boxed int 0 and
                // long.Equals only a boxed Int64 0, so between them both key types are covered.
                int iempty = 0;
                long lempty = 0;//Cast en long necessaire
                //MAJ des clés primaire des enregistrements insérés dans la BDD
                if (schemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(int) || schemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(Int64))
                {
                    if (iempty.Equals(schemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement)) || lempty.Equals(schemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement)))
                    {
                        // The generated id is converted to the key's type. For an int key, an id
                        // beyond the Int32 range makes Convert.ChangeType throw OverflowException.
                        object lastid = Convert.ChangeType(clSQLExecute.bdd.getLastInsertId(), shema.rubriqueClePrimaire.property.FieldType);
                        //Mise à jour de la clé primaire dans l'enregistrement
                        schemaAUtiliser.rubriqueClePrimaire.property.SetValue(enregistrement, lastid);
                    }
                }
                //on considère qu'il est enregistré en base de donne
                enregistrement.gestionEnr.razModifications();
                enregistrement.gestionEnr.bFromBDD = true;
                enregistrement.gestionEnr.bAnalyseSynchroBddEffectue = false;
                //Synchro derniere chose pour eviter pb cle primaire non renseigné.
                if (blognomade)
                {
                    cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_INSERT, enregistrement);
                }
                
                //Ajout de l'enregistrement dans le schema
                if (schemaAUtiliser.enregistrements == null) {
                    schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
                }
                // Add throws ArgumentException if a record with the same ToString() is already in
                // the cache.
                schemaAUtiliser.enregistrements.Add(enregistrement.ToString(), enregistrement);
            }
        }
        ///<summary>
        ///Permet d'insérer un tableau d'enregistrements dans la table.
        ///</summary>
        ///<param name="enregistrements">le tableau d'enregistrements à ajouter o la table.</param> 
        private void SQLInsertEnregistrements(T[] enregistrements ,BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser)
        {
            // The multi-row path sends no replication, so it is refused when logging is on.
            // SQLSauvegardeEnregistrements takes the per-record path in that case.
            if (bLogRequete) 
                throw new BRIDATOException("Impossible d'utiliser cette methode avec des nomades. Utiliser la methode SauvegardeEnregistrements()");
            
            // Every record has its foreign keys resolved and is validated before any statement is
            // sent.
            foreach (T rec in enregistrements)
            {
                remplieValeursCleEtrangereEntite(rec, schemaAUtiliser, cnx);
                if (!rec.isValide())
                {
                    rec.gestionEnr.declencheBRIDATOException();
                }
            }
            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnx))
            {
                //Si l'on a pas le multiinsert sur ce SGBD on insert un à un les records.
                if (!cnx.isMultiInsert()) {
                    foreach (T x in enregistrements) {
                        // bLogRequete is always false here because of the check at the top, so
                        // these inserts are not replicated.
                        SQLInsertEnregistrement(x, shema, cnx, bLogRequete);
                    }
                } else {
                    //multiple
                    //Execution de la requete
                    string sRequete = cnx.construitRequeteInsert(enregistrements, shema);
                    clSQLExecute.ExecClose(sRequete);

                    //MAJ des clés primaire des enregistrements insérés dans la BDD
                    object clefprimaire = shema.rubriqueClePrimaire.property.GetValue(enregistrements[0]);
                    // Whether keys are numbered here is decided on the first record alone.
                    if (!cnx.isAzUUID(shema, clefprimaire))
                    {
                        if (schemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(int) || schemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(Int64))
                        {
                            // lastid is treated as the key of the first inserted row and goes up
                            // by one per row. A row that already has a key resets the count to
                            // that key plus one. For example, lastid 100 with keys 0, 0, 250, 0
                            // gives 100, 101, 250, 251.
                            Int64 lastid = clSQLExecute.bdd.getLastInsertId();
                            //Ajout de l'enregistrement dans le schema
                            if (schemaAUtiliser.enregistrements == null) {
                                schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
                            }
                            foreach (T rec in enregistrements) {
                                clefprimaire = schemaAUtiliser.rubriqueClePrimaire.property.GetValue(rec);
                                // The key is compared as text, so both an int 0 and an Int64 0
                                // count as unset.
                                if (clefprimaire.ToString() == "0") {
                                    object plid = Convert.ChangeType(lastid, shema.rubriqueClePrimaire.property.FieldType);
                                    //Mise à jour de la clé primaire dans l'enregistrement
                                    schemaAUtiliser.rubriqueClePrimaire.property.SetValue(rec, plid);
                                } else if (clefprimaire is int) {
                                    lastid = (int)clefprimaire;
                                } else {
                                    // This branch unboxes to Int64, which only works when the key
                                    // is a boxed Int64.
                                    lastid = (Int64)clefprimaire;
                                }
                                lastid++;
                                // Only this branch adds the records to the schema cache. Add
                                // throws if a record with the same ToString() is already cached.
                                schemaAUtiliser.enregistrements.Add(rec.ToString(), rec);
                            }
                        }
                    }
                }

                // Every record is marked as saved, whichever branch ran.
                foreach (T rec in enregistrements)
                {
                    //on considère qu'il est enregistré en base de donnée
                    rec.gestionEnr.razModifications();
                    rec.gestionEnr.bFromBDD = true;
                    rec.gestionEnr.bAnalyseSynchroBddEffectue = false;
                }

            }
        }
        ///<summary>
        ///Permet de mettre à jour d'un enregistrement dans la table.
        ///</summary>
        ///<param name="enregistrement">l'enregistrements à ajouter o la table.</param> 
        private void SQLUpdateEnregistrement(T enregistrement, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser,bool blognomade=false)
        {
            remplieValeursCleEtrangereEntite(enregistrement, schemaAUtiliser, cnx);
            
            //Verification si l'objet est valide au moment de la sauvegarde

            if (!enregistrement.isValide())
            {
                enregistrement.gestionEnr.declencheBRIDATOException();
            }
            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
            {
                //Execution de la requete
                string sRequete = cnx.construitRequeteUpdate(enregistrement, schemaAUtiliser);
                clSQLExecute.ExecClose(sRequete);

                //on considère qu'il est enregistré en base de donnée
                enregistrement.gestionEnr.razModifications();
                enregistrement.gestionEnr.bFromBDD = true;
                enregistrement.gestionEnr.bAnalyseSynchroBddEffectue = false;
                //Synchro derniere chose pour eviter pb cle primaire non renseigné.
                if (blognomade)
                {
                    cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_UPDATE, enregistrement);
                }
                //Ajout de l'enregistrement dans le schema
                if (schemaAUtiliser.enregistrements== null) {
                    schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
                }
                // Remove then Add replaces the cache entry with this instance.
                if (schemaAUtiliser.enregistrements.ContainsKey(enregistrement.ToString()))
                {
                    schemaAUtiliser.enregistrements.Remove(enregistrement.ToString());
                }
                schemaAUtiliser.enregistrements.Add(enregistrement.ToString(), enregistrement);
            }
        }
        ///<summary>
        ///Permet de supprimer un enregistrement.
        ///</summary>
        ///<param name="enregistrement">l'enregistrements à supprimer de la table.</param> 
        private void SQLDeleteEnregistrement(T enregistrement, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser, bool blognomade = false)
        {
            object clefprimaire = schemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement);
            // null, empty and "0" keys are all refused before any SQL is sent, "0" being the unset
            // value of numeric keys.
            if (clefprimaire == null) 
                throw new BRIDATOException("La clé primaire n'est pas renseignée.");
            if (clefprimaire.ToString() == "")
                throw new BRIDATOException("La clé primaire n'est pas renseignée.");
            if (clefprimaire.ToString() == "0")
                throw new BRIDATOException("La clé primaire n'est pas renseignée.");

            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
            {
                //Execution de la requete
                string sRequete = cnx.construitRequeteDelete(enregistrement, schemaAUtiliser);
                clSQLExecute.ExecClose(sRequete);

                if (blognomade)
                {
                    cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_DELETE, enregistrement);
                }
                //Suppression dans le shema
                if (schemaAUtiliser.enregistrements == null) {
                    schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
                }
                if (schemaAUtiliser.enregistrements.ContainsKey(enregistrement.ToString()))
                {
                    schemaAUtiliser.enregistrements.Remove(enregistrement.ToString());
                }
                enregistrement = null;
            }
        }
        ///<summary>
        ///Permet de supprimer un enregistrement.
        ///</summary>
        ///<param name="enregistrements">le tableau d'enregistrements à supprimer.</param> 
        private void SQLDeleteEnregistrements(T[] enregistrements, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser, bool blognomade = false)
        {            
            // Every key is checked first, so one bad key aborts before the single DELETE is sent.
            foreach (T rec in enregistrements)
            {
                object clefprimaire = schemaAUtiliser.rubriqueClePrimaire.property.GetValue(rec);
                if (clefprimaire == null) 
                    throw new BRIDATOException("La clé primaire n'est pas renseignée.");
                if (clefprimaire.ToString() == "")
                    throw new BRIDATOException("La clé primaire n'est pas renseignée.");
                if (clefprimaire.ToString() == "0")
                    throw new BRIDATOException("La clé primaire n'est pas renseignée.");
            }

            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
            {
                //Execution de la requete
                string sRequete = cnx.construitRequeteDelete(enregistrements, schemaAUtiliser);
                clSQLExecute.ExecClose(sRequete);
                            
                //Suppression dans le shema
                if (schemaAUtiliser.enregistrements == null) {
                    schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
                }

                for (int index = 0; index < enregistrements.Length; index++)
                {
                    T rec = enregistrements[index];
                    if (schemaAUtiliser.enregistrements.ContainsKey(rec.ToString()))
                    {
                        schemaAUtiliser.enregistrements.Remove(rec.ToString());
                    }
                    rec = null;
                }
            }
        }
        ///<summary>
        ///Permet de supprimer un ensemble d'enregistrements via un filtre sql. Attention, le filtre doit absolument utiliser l'alias et non pas le nom de la table
        ///</summary>
        ///<param name="condition">le filtre sql à appliquer pour effectuer la recherche.</param> 
        private void SQLDeleteEnregistrements(string condition, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser)
        {            
            // A delete by condition cannot be replicated row by row, hence the refusal when
            // logging is on.
            if (bLogRequete)
                throw new BRIDATOException("Impossible d'utiliser cette methode avec des nomades. Utiliser la methode DeleteEnregistrement()");

            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnxAUtiliser))
            {
                string sRequete;
                //Execution de la requete
                IACDAttributSecurite[] securites = (IACDAttributSecurite[])this.GetType().
                    GetCustomAttributes(typeof(IACDAttributSecurite), true);
                // Security attributes are applied to the DELETE. Afterwards the schema cache is
                // replaced with an empty one, since the deleted keys are not known.
                sRequete = cnx.construitRequeteDelete(condition, schemaAUtiliser, securites);
                clSQLExecute.ExecClose(sRequete);

                //Suppression dans le shema                
                schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
            }
        }

        private void considereEnregistrementsOk(BRIDATOEnr[] enregistrements, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            foreach (BRIDATOEnr obj in enregistrements)
            {
                considereEnregistrementOk(obj);
            }
            // Records are marked as saved, along with every cached record of each linked table,
            // recursively.
            foreach (BRIDATOAttributTableBdd objSchema in shemaAUtiliser.tabTables)
            {
                BRIDATOEnr[] enregistrementsSous = objSchema.enregistrements.Values.Cast<BRIDATOEnr>().ToArray();
                considereEnregistrementsOk(enregistrementsSous, objSchema);
            }

        }
        private void considereEnregistrementOk(BRIDATOEnr enregistrement)
        {
            enregistrement.gestionEnr.razModifications();
            enregistrement.gestionEnr.bFromBDD = true;
            enregistrement.gestionEnr.bAnalyseSynchroBddEffectue = false;
        }

        /// <summary>
        /// Permet de sélectionner un enregistrement dans la table.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement</param>
        /// <param name="bavecsecurite">Si pas indiqué avec securite </param>
        /// <returns></returns>
		private T SQLSelectUnEnregistrement(object clePrimaire, bool? bavecsecurite = null)
		{
            // null means security is applied if the table type has security attributes.
            if (bavecsecurite == null)
                bavecsecurite = possedeSecurite(false);
            if (shema.rubriqueClePrimaire.property.FieldType == typeof(string))
			{
				// An empty string key returns null without running a query; a null key throws on
				// ToString().
				if (clePrimaire.ToString() == "")
					return null;
			}
			// The condition uses the alias when there is one, otherwise the table name.
			string sCondition = (string.IsNullOrEmpty(shema.sNomAlias) ? shema.sNomTable : shema.sNomAlias) + "." + shema.rubriqueClePrimaire.sNomRubrique + "=";
            if (shema.rubriqueClePrimaire.property.FieldType == typeof(string))
            {
                // Only string keys are quoted; other keys are written as their ToString() text.
                sCondition += outilSQL.Quote(clePrimaire.ToString());
            } else
            {
                sCondition += clePrimaire.ToString();
            }

            if (bavecsecurite==true)
                SQLSelectEnregistrementsAvecSecurite(sCondition);
            else
                SQLSelectEnregistrements(sCondition);
			// The result also replaces enregistrements.
			if (premierEnregistrementExist()) {
				return enregistrements[0];
			}
			return null;
		}

        /// <summary>
        /// Permet de sélectionner un enregistrement dans la table.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement</param>
        /// <param name="bavecsecurite">Si pas indiqué avec securite</param>
		public virtual T SelectUnEnregistrement(object clePrimaire, bool? bavecsecurite = null)
		{
            return SQLSelectUnEnregistrement(clePrimaire, bavecsecurite);
		}

		/// <summary>
		/// Procedure permettant de selection l'ensemble des champs d'une table en fonction des critères d'enregistrements indiqués.
		/// Ceci est une fonction public mais elle ne devrait être utilisée que par les classes héritées de cette classe avec des core à 1 Description pour BRIDATOEnr
		/// </summary>
		/// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
		/// <param name="psOrderBy">Order By SQL (s/i not exist ORDER BY)</param>
        /// <param name="psLimit">Pour indiquer le nombre de records maximal à traiter</param>
		/// <returns>Le nombre d'enregistrement</returns>
        protected int SQLSelectEnregistrements(string psCondition = "", string psOrderBy = "",string psLimit="")
        {
            // Linked caches are emptied first, so they only hold records met in this query.
            razArrayTableLie();
            // The cast holds because the private overload builds the array with shema.typeEnr, the
            // type returned by getTypeEnregistrement.
            T[] temp = (T[])this.SQLSelectEnregistrements(shema, cnx, string.Empty, psCondition, psOrderBy, securites: null,psLimit:psLimit);
            this.private_enregistrements = temp;
            return temp.Count();
        }
        /// <summary>
        /// Procedure permettant de selection l'ensemble des champs d'une table en fonction des critères d'enregistrements indiqués.
        /// Ceci est une fonction public mais elle ne devrait être utilisée que par les classes héritées de cette classe.
        /// </summary>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <param name="psOrderBy">Order By SQL (s/i not exist ORDER BY)</param>
        /// <param name="psLimit">Pour indiquer le nombre de records maximal à traiter</param>
        /// <returns>Le nombre d'enregistrement</returns>
        protected int SQLSelectEnregistrementsAvecSecurite(string psCondition = "", string psOrderBy = "", string psLimit = "")
        {
            // This throws when the type has no security attribute.
            possedeSecurite(true);
            IACDAttributSecurite[] securites = (IACDAttributSecurite[])this.GetType().
                GetCustomAttributes(typeof(IACDAttributSecurite), true);
            razArrayTableLie();
            T[] temp = (T[])this.SQLSelectEnregistrements(shema, cnx, string.Empty, psCondition, psOrderBy, securites,psLimit:psLimit);
            this.private_enregistrements = temp;
            return temp.Count();
        }
        /// <summary>
        /// Permet de récupérer un grand nombre de cas différents d'enregistrement via un simple appel. les parametres doivent tous être renseignés.
        /// </summary>
        /// <param name="condition">Condition SQL (s/i not exist WHERE)</param>
        /// <param name="jointure"></param>
        /// <param name="orderBy">Order By SQL (s/i not exist ORDER BY)</param>
        /// <param name="securite">Securité à appliquer sur la récupération des données</param>
        /// <returns></returns>
        protected T[] SelectEnregistrements(string condition="", string jointure="", string orderBy="",
            string limit = "", bool? securite = null)
        {
            // null lets the presence of security attributes decide. false skips security even when
            // attributes exist.
            if (securite == null)
                securite = possedeSecurite(false);
            IACDAttributSecurite[] securites = null;
            if (securite.Value)
                securites = (IACDAttributSecurite[])this.GetType().
                    GetCustomAttributes(typeof(IACDAttributSecurite), true);
            
            razArrayTableLie();
            T[] temp = (T[])this.SQLSelectEnregistrements(shema, cnx, jointure, condition, orderBy, securites:securites, psLimit:limit);
            this.private_enregistrements = temp;
            return temp;
        }
        /// <summary>
        /// Permet de savoir si l'objet/classe dérivée possède des securites.
        /// </summary>
        /// <param name="bThrowException">Si l'on souhaite envoyer un DException</param>
        /// <returns>Vrai si au moins une securite existe</returns>
        protected bool possedeSecurite(bool bThrowException=false)
        {
            Type type=this.GetType();
            // Inherited attributes count.
            int ipossecurite = ((IACDAttributSecurite[])type.GetCustomAttributes(typeof(IACDAttributSecurite), true)).Count();
            if (bThrowException && ipossecurite==0)
                throw new BRIDATOException("Erreur description type " + type + " aucun attribut BRIDATOAttributSecurite trouvé.");
            return ipossecurite >0;
        }

        #region "Opérations d'agrégation"

        /// <summary>
        /// Permet d'effectuer un distinct, le tableau de retour est sous la forme suivante 1ere dimension=record 2eme=colonne.
        /// </summary>
        /// <param name="listeRubriques">Liste des rubriques du distinct</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <param name="psOrderBy">Order By SQL (s/i not exist ORDER BY)</param>
        /// <param name="pbAvecJointures">Les rubriques sont elles dans la table</param>
        /// <returns>Le tableau des données</returns>
        protected object[][] SQLDistinct(string[] listeRubriques, string psCondition = "", string psOrderBy = "",
             bool pbAvecJointures = false)
        {
            List<object[]> listeResultat = new List<object[]>();            
            string sRequeteDistinct = cnx.construitRequeteDistinct(shema, listeRubriques, psCondition, psOrderBy,
                pbAvecJointures);

            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                //Execution de la requete
                if (clSQLRequete.Exec(sRequeteDistinct))
                {
                    while (clSQLRequete.Suivant())
                    {
                        // Each row is read as an array holding as many columns as rubriques were
                        // requested.
                        listeResultat.Add(clSQLRequete.Colonnes(listeRubriques.Count()));
                    }
                }
            }
            return listeResultat.ToArray();
        }


        /// <summary>
        /// Permet d'exécuter une opération de count simple sans autre rubrique de sélection.
        /// </summary>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>Le Count</returns>
        protected int SQLCompte(string psCondition = "")
        {
            // decimal.ToInt32 throws OverflowException above the Int32 range.
            return decimal.ToInt32(SQLExecOperationSimple(cnx.ConstruitRequeteOperation(shema, "*", psCondition, "count")));
        }

        /// <summary>
        /// Permet d'exécuter une opération de count avec regroupement.
        /// </summary>
        /// <param name="rubriquesRegroupement">Liste des rubriques de regroupement</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <param name="rubriquedansCount">Rubrique de travail dans le count</param>
        /// <returns>La Dictionary de résultat avec clé le tableaux des rubriques de regroupement.</returns>
        protected Dictionary<string[], decimal> SQLCompte(string[] rubriquesRegroupement, string psCondition = "", string rubriquedansCount = "*")
        {
            return SQLExecOperation(rubriquesRegroupement, cnx.ConstruitRequeteOperation(shema, rubriquedansCount, rubriquesRegroupement, psCondition, "count"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Maximu simple sans autre rubrique de sélection.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans le Maximum</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>Le Maximum</returns>
        protected decimal SQLMaximum(string psRubrique, string psCondition = "")
        {
            return SQLExecOperationSimple(cnx.ConstruitRequeteOperation(shema, psRubrique, psCondition, "max"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Maximum avec regroupement.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans le Maximum</param>
        /// <param name="rubriquesRegroupement">Liste des rubriques de regroupement</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>La Dictionary de résultat avec clé le tableaux des rubriques de regroupement.</returns>
        protected Dictionary<string[], decimal> SQLMaximum(string psRubrique, string[] rubriquesRegroupement, string psCondition = "")
        {
            return SQLExecOperation(rubriquesRegroupement, cnx.ConstruitRequeteOperation(shema, psRubrique, rubriquesRegroupement, psCondition, "max"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Minimum simple sans autre rubrique de sélection.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans le Minimum</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>Le Minimum</returns>
        protected decimal SQLMinimum(string psRubrique, string psCondition = "")
        {
            return SQLExecOperationSimple(cnx.ConstruitRequeteOperation(shema, psRubrique, psCondition, "min"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Minimum avec regroupement.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans le Minimum</param>
        /// <param name="rubriquesRegroupement">Liste des rubriques de regroupement</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>La Dictionary de résultat avec clé le tableaux des rubriques de regroupement.</returns>
        protected Dictionary<string[], decimal> SQLMinimum(string psRubrique, string[] rubriquesRegroupement, string psCondition = "")
        {
            return SQLExecOperation(rubriquesRegroupement, cnx.ConstruitRequeteOperation(shema, psRubrique, rubriquesRegroupement, psCondition, "min"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Somme simple sans autre rubrique de sélection.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans laquelle calculer la somme</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>Le Resultat de Somme</returns>
        protected decimal SQLSomme(string psRubrique, string psCondition = "")
        {
            return SQLExecOperationSimple(cnx.ConstruitRequeteOperation(shema, psRubrique, psCondition, "sum"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Somme avec regroupement.
        /// </summary>
        /// <param name="psRubrique">Rubrique dans laquelle calculer la somme</param>
        /// <param name="rubriquesRegroupement">Liste des rubriques de regroupement</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>La Dictionary de résultat avec clé le tableaux des rubriques de regroupement.</returns>
        protected Dictionary<string[], decimal> SQLSomme(string psRubrique, string[] rubriquesRegroupement, string psCondition = "")
        {
            return SQLExecOperation(rubriquesRegroupement, cnx.ConstruitRequeteOperation(shema, psRubrique, rubriquesRegroupement, psCondition, "sum"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Moyenne simple sans autre rubrique de sélection.
        /// </summary>
        /// <param name="psRubrique">Rubrique ou effectuer la moyenne</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>Le résultat de la Moyenne</returns>
        protected decimal SQLMoyenne(string psRubrique, string psCondition = "")
        {
            return SQLExecOperationSimple(cnx.ConstruitRequeteOperation(shema, psRubrique, psCondition, "avg"));
        }

        /// <summary>
        /// Permet d'exécuter une opération de Moyenne avec regroupement.
        /// </summary>
        /// <param name="psRubrique">Rubrique ou effectuer la moyenne</param>
        /// <param name="rubriquesRegroupement">Liste des rubriques de regroupement</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <returns>La Dictionary de résultat avec clé le tableaux des rubriques de regroupement.</returns>
        protected Dictionary<string[], decimal> SQLMoyenne(string psRubrique, string[] rubriquesRegroupement, string psCondition = "")
        {
            return SQLExecOperation(rubriquesRegroupement, cnx.ConstruitRequeteOperation(shema, psRubrique, rubriquesRegroupement, psCondition, "avg"));
        }

        #endregion

        /// <summary>
        /// Procedure permettant la synchronisation d'un ensemble d'enregistrements.
        /// </summary>
        /// <param name="enregistrements">Tableau d'enregistrements</param>
        protected bool SQLSynchroGestionEnregistrements(T[] enregistrements)
        {
            // An empty array returns false without opening a connection.
            if (enregistrements.Count() == 0)
                return false;
            //Séparation des enregistrements
            T[] EnsSelectionAAction = enregistrements.Where(a => a.gestionEnr.bSQLDelete || a.gestionEnr.bSQLInsert || a.gestionEnr.bSQLUpdate).ToArray();
            T[] tabEnrAsupprimer = enregistrements.Where(a => a.gestionEnr.bSQLDelete).ToArray();
            T[] tabEnrAinserer = enregistrements.Where(a => a.gestionEnr.bSQLInsert).ToArray();
            T[] tabEnrAmodifier = enregistrements.Where(a => a.gestionEnr.bSQLUpdate).ToArray();

            string sRequete;
            foreach (T enrTemp in EnsSelectionAAction)
            {
                // Foreign keys are resolved for every record to act on, deletes included. Only
                // records not being deleted are validated.
                remplieValeursCleEtrangereEntite(enrTemp, shema, cnx);
                if (this.shema.rubriqueClePrimaire.property.FieldType == typeof(string))
                {
                    if ((string)this.shema.rubriqueClePrimaire.property.GetValue(enrTemp) == "" || this.shema.rubriqueClePrimaire.property.GetValue(enrTemp) == null) {
                        throw new BRIDATOException("Une clé primaire de type chaine ne peut pas être vide.");
                    }
                }
                if (!enrTemp.gestionEnr.bSQLDelete) {
                    //Verification si l'objet est valide au moment de la sauvegarde
                    if (!enrTemp.isValide()) {
                        enrTemp.gestionEnr.declencheBRIDATOException();
                    }
                }
            }
            using (BRINOREL clSQLRequete = getObjetSQLPourEcritures(cnx))
            {
                // Statement order is one DELETE for all records, then one UPDATE per record, then
                // the inserts.
                if (tabEnrAsupprimer.Count() > 0)
                {
                    sRequete = cnx.construitRequeteDelete(tabEnrAsupprimer, shema);
                    clSQLRequete.ExecClose(sRequete);
                }

                if (tabEnrAmodifier.Count() > 0)
                {
                    foreach (T enrTemp in tabEnrAmodifier)
                    {
                        sRequete = cnx.construitRequeteUpdate(enrTemp, shema);
                        clSQLRequete.ExecClose(sRequete);
                    }
                }

                if (tabEnrAinserer.Count() > 0)
                {
                    //MAJ des clés primaire des enregistrements insérés dans la BDD
                    sRequete = cnx.construitRequeteInsert(tabEnrAinserer, shema);
                    // The insert text is split on ";" followed by CRLF, and each statement is sent
                    // on its own with its ";" restored.
                    string[] tabRequetes = sRequete.Split(new[] { ";" + "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    for (int ipos = 0; ipos < tabRequetes.Length; ipos++) {
                        sRequete = tabRequetes[ipos];
                        clSQLRequete.ExecClose(sRequete + ";");
                    }

                    object clefprimaire = shema.rubriqueClePrimaire.property.GetValue(tabEnrAinserer[0]);
                    if (!cnx.isAzUUID(shema, clefprimaire))
                    {
                        // The test uses the boxed key of the first record, so only int and long
                        // keys are numbered. Numbering follows the same rule as
                        // SQLInsertEnregistrements: lastid stands for the first row and goes up by
                        // one per row, and an explicit key resets it.
                        if (clefprimaire is long || clefprimaire is int)
                        {
                            Int64 lastid = clSQLRequete.bdd.getLastInsertId();
                            foreach (T enrTemp in tabEnrAinserer) {
                                Int64 eid = Convert.ToInt64(shema.rubriqueClePrimaire.property.GetValue(enrTemp));
                                if (eid == 0) {
                                    object plid = Convert.ChangeType(lastid, shema.rubriqueClePrimaire.property.FieldType);
                                    //Mise à jour de la clé primaire dans l'enregistrement
                                    shema.rubriqueClePrimaire.property.SetValue(enrTemp, plid);
                                } else {
                                    lastid = eid;
                                }
                                lastid++;
                            }
                        }
                    }
                }
            }
                        
            // Nothing here is replicated and the schema cache is not updated; the records are only
            // marked as saved.
            foreach (T enrTemp in EnsSelectionAAction)
            {
                //on considère qu'il est enregistré en base de donnée
                enrTemp.gestionEnr.razModifications();
                enrTemp.gestionEnr.bFromBDD = true;
                enrTemp.gestionEnr.bAnalyseSynchroBddEffectue = false;
            }
            return true;
        }

        /// <summary>
        /// Permet d'effectuer la synchronisation ou la sauvegarde d'un enregistrement lorsque l'on a ce qu'il faut en gestiionEnr pour le faire de manière Auto.
        /// </summary>
        /// <param Name="enregistrement"></param>
        protected string SQLSynchroGestionEnregistrement(T enregistrement)
        {
            return SQLSynchroGestionEnregistrement(enregistrement, shema, cnx);
        }
        ///<summary>
        ///Permet d'effectuer la synchronisation ou la sauvegarde d'un enregistrement lorsque l'on a ce qu'il faut en gestiionEnr pour le faire de manière Auto.
        ///</summary>
        ///<param Name="enregistrement"></param>
        ///<param Name="shemaAUtiliser">Le schéma de la table.</param>
        ///<param Name="cnxAUtiliser">La connexion à utiliser.</param>
        protected string SQLSynchroGestionEnregistrement(BRIDATOEnr enregistrement, BRIDATOAttributTableBdd shemaAUtiliser, BRIDATOBddCnx cnxAUtiliser)
        {
            // A null record does nothing and yields an empty key.
            if (enregistrement == null) { return ""; }

            if (enregistrement.gestionEnr == null)
            {
                throw new BRIDATOException("La clé de gestion doit être renseigné pour que DumpEnrToTable fonctionne.");
            }

            if (shemaAUtiliser.enregistrements == null)
            {
                shemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
            }

            //Test sur la raison effective de l'enregistrement
            bool bInsert = enregistrement.gestionEnr.bSQLInsert;
            bool bUpdate = enregistrement.gestionEnr.bSQLUpdate;
            bool bDelete = enregistrement.gestionEnr.bSQLDelete;

            //permet de tester s'il faut synchroniser la table
            if (bDelete || bInsert || bUpdate)
            {
                // Linked keys are resolved before the parent is written. The linked records
                // themselves are written afterwards, in the loop at the end.
                remplieValeursCleEtrangereEntite(enregistrement, shemaAUtiliser, cnxAUtiliser);

                if (shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(string))
                {
                    if ((string)shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement) == "" || shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement) == null) {
                        throw new BRIDATOException("Une clé primaire de type chaine ne peut pas être vide.");
                    }
                }

                using (BRINOREL clSQLRequete = getObjetSQLPourEcritures(cnxAUtiliser))
                {
                    // Delete takes precedence over the other flags. It returns at once, removes
                    // the record from the cache and leaves its linked records untouched.
                    if (bDelete)
                    {
                        //Exécution de la requete de mise à jour de la ligne dans la base               
                        string sRequete = cnx.construitRequeteDelete(enregistrement, shemaAUtiliser);
                        clSQLRequete.ExecClose(sRequete);

                        if (bLogRequete)
                            //replication
                            cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_DELETE, enregistrement);
                        //on supprime l'enregistrement du cache
                        if (shemaAUtiliser.enregistrements.ContainsKey(enregistrement.ToString())) {
                            shemaAUtiliser.enregistrements.Remove(enregistrement.ToString());
                        }
                        enregistrement = null;
                        return "";
                    }
                                    
                    //Verification si l'objet est valide au moment de la sauvegarde
                    if (!enregistrement.isValide())
                    {
                        enregistrement.gestionEnr.declencheBRIDATOException();
                    }

                    //recherche s'il n'a pas été déjà modifé par un insert update (utile quand l'on a des synchro en cascade)
                    if (bUpdate)
                    {
                        //Exécution de la requete de mise à jour de la ligne dans la base               
                        string sRequete = cnx.construitRequeteUpdate(enregistrement, shemaAUtiliser);
                        // When both flags are set, the UPDATE runs before the INSERT.
                        clSQLRequete.ExecClose(sRequete);

                        if (bLogRequete) {
                            //replication
                            cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_UPDATE, enregistrement);
                        }
                    }
                    if (bInsert)
                    {
                        //Execution de la requete
                        string sRequete = cnx.construitRequeteInsert(enregistrement, shemaAUtiliser);
                        clSQLRequete.ExecClose(sRequete);

                        //MAJ des clés primaire des enregistrements insérés dans la BDD
                        if (shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(int) || shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(Int64)) {
                            // A 0 key is replaced by the generated id before replication, so the
                            // replicated record carries that id.
                            if (Convert.ToInt64(shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement)) == 0) {
                                object lastid = Convert.ChangeType(clSQLRequete.bdd.getLastInsertId(), shema.rubriqueClePrimaire.property.FieldType);
                                //Mise à jour de la clé primaire dans l'enregistrement
                                shemaAUtiliser.rubriqueClePrimaire.property.SetValue(enregistrement, lastid);

                            }
                        }
                        if (bLogRequete) {
                            //replication
                            cnx.getObjectSynchro().Sync(sRequete, BRIDATOSync.BRIDATOSyncTypeRq.REQ_INSERT, enregistrement);
                        }
                    }
                }

                //Mise à jour de l'enregistrement dans le cache
                enregistrement.gestionEnr.razModifications();
                enregistrement.gestionEnr.bFromBDD = true;
                enregistrement.gestionEnr.bAnalyseSynchroBddEffectue = false;

                // Remove then Add, so the cache holds this instance under its current key text.
                if (shemaAUtiliser.enregistrements.ContainsKey(enregistrement.ToString())) {
                    shemaAUtiliser.enregistrements.Remove(enregistrement.ToString());
                }
                shemaAUtiliser.enregistrements.Add(enregistrement.ToString(), enregistrement);

            }


            //Boucle sur les sous tables
            foreach (BRIDATOAttributTableBdd tablesous in shemaAUtiliser.tabTables)
            {
                // Each linked record is written after its parent, through its own schema and on
                // the same connection.
                BRIDATOEnr enregsous = (BRIDATOEnr)tablesous.conditionJointure.property.GetValue(enregistrement);
                if (enregsous != null)
                {
                    SQLSynchroGestionEnregistrement(enregsous, tablesous, cnxAUtiliser);
                }
            }
            // The key is returned as text, or "" when it is null.
            var sreturn = shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement);
            return sreturn == null ? "" : sreturn.ToString();
        }
        #endregion fonctions de l'objet
        #region Allocation mémoire de relation de tables
		/// <summary>
		/// Fonction initialisant le schéma de la classe qui utilise le T.
		/// </summary>
		/// <param name="typeT">Le type de l'enregistrement</param>
		/// <param name="sAlias">alias de la table</param>
        /// <param name="pbAvecTableLie">calcule de la clé secondaire, récupération ou non des enregistrement liés</param>
        /// <param name="barchive">Si le schéma doit être en mode archive</param>
		/// <returns>le schéma de la table</returns>
        internal static BRIDATOAttributTableBdd getShemaClass(Type typeT, ref char sAlias, bool pbAvecTableLie, bool pbTableSecondaire = false, bool barchive = false)
        {
            #region Description
			//Prinicpe de fonctionnement de la fonction en recursif:
			//recherche si l'enregistrement contient une des clés externe propre à la table de future gestion qui sera la table principal
			//par exemple FACEnr RecordName, on recherefera les clé secondaire pour la table FACEnr. clé secondaire dépendant de la propriété indiquée en BRIDATO.Util.BRIDATOAttributCleExterneBdd au niveau du type de la variable FACEnr.record.fko_facture FactureEnr fko_facture (fac_code de type string)
			//La clé secondaire définie par le type de la variable dans VARParametrageEnr (VAREnr.FactureEnr.fko_facture) défini elle même par VARAttributTableBdd.bdd_lin_key (Lkey :factureEnr.record.fko_facture) indique le champs de lecture de la classe VARParametrageEnr permettant de trouver la table lié.
			//Présentation du Schéma de récursivité.
			//Table 1 : clé primaire : VoegEnr.record.voe_id type récuperer en la situant en isolation string || Clé externe : VoegEnr.record.fko_voegemet type VoegemetEnr
			//   Table 1.1 : clé primaire : VoegemetEnr.record.vom_id  type récuperer en la situant dans elle même string || Clé externe VoegemetEnr.record.fko_votyp  type VotypEnr
			//       Table 1.1.1 : clé primaire : VotypEnr.record.vot_id  type récuperer en la situant dans elle même string || Clé externe Aucun
			//   Table 1.2 : clé primaire : VotypEnr.record.vot_id  type récuperer en la situant dans elle même string || Clé externe Aucun
			//Exemple d ecle externe VoegEnr (VoegEnr record : fko_voegemet, type intermédiaire dans elle même VoegemetEnr, clé primaire de VoegemetEnr vom_id)
            #endregion

			#region Variables locales

			//List des propriétés de l'enregistrement à explorer
			List<BRIDATOAttributRubriqueBdd> lsRubrique = new List<BRIDATOAttributRubriqueBdd>();
			//Liste des shemas à récupere pour les tables liées
			List<BRIDATOAttributTableBdd> lsTable = new List<BRIDATOAttributTableBdd>();
			//Description du type de l'enregistrement grace aux attributs de propriétés en description (BRIDATODescript)
			BRIDATOAttributTableBdd[] attrTabl = (BRIDATOAttributTableBdd[])typeT.GetCustomAttributes(typeof(BRIDATOAttributTableBdd), false);
			//On verifie que l'on possède bien la description en dur dans le corps de l'enregistrement (BRIDATOTableBdd)
			if (attrTabl.Count() == 0) {
				// A record type must carry BRIDATOAttributTableBdd; only the first one found is
				// used.
				throw new BRIDATOException("Erreur description type " + typeT + " aucun attribut BRIDATOTableBdd trouvé.");
			}
			//Récupération de l'attribut BRIDATOTableBdd rattaché au Type (aucun intêret avoir plusieurs car on ne peut pas avoir la même classe pour 2 nom de tables différents)
			BRIDATOAttributTableBdd attrTableBdd = attrTabl[0];
			// Archive mode is set on the attribute instance that is returned as the schema.
			if (barchive) {
				attrTableBdd.setModeArchive();
			}

			attrTableBdd.bRecupValeursTablesLies = pbAvecTableLie;
			// Aliases are handed out depth first through the shared ref char. The main table gets
			// A, its first linked table B, that table's first linked table C, and so on, one
			// letter per schema.
			attrTableBdd.sNomAlias = sAlias.ToString();
			// 'A' is 65, so the next alias is 'B', 66. The count has no upper bound, so after 'Z'
			// the aliases go on with the characters that follow it.
			int ipos = Convert.ToInt32(sAlias);
			ipos += 1;
			sAlias = Convert.ToChar(ipos);
			//Source du type d'objet, afin de refaire à chaque nouveau type explorer le cheminement.
			Type typet = typeT;
			#endregion Variables locales

			// Gestion du type pour info le type est le même problème que le enr en 2 parties. 1 partie ce que l'on expose 2eme partie la réalisation vérit
			while (typeT.BaseType != typeT && typeT != typeof(BRIDATOEnr)) {
				#region recupération des attributs décrit dans la classe (variable de classe)
				//récupération de l'ensemble des propriété de la classe
				FieldInfo[] arrpi = typeT.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
				//Evaluation de la position
				int ipocelibre = 0;
				//exploration de l'ensemble des propriétés
				foreach (FieldInfo pInfo in arrpi) {
					//on s'intéresse pas aux propriétés qui ne sont pas marquées en BRIDATO.Util.BRIDATOAttributCleExterneBdd
					//récupération de la marque de la propriété en BRIDATOAttributRubriqueBdd si elle est présente.
					object[] ArrBRIDATOAttributRubriqueBdd = pInfo.GetCustomAttributes(typeof(BRIDATOAttributRubriqueBdd), false);
					// Fields are scanned from the most derived class up to BRIDATOEnr, excluding
					// BRIDATOEnr itself. iPos restarts at 0 for each class in that chain.
					if (ArrBRIDATOAttributRubriqueBdd.Count() > 0) {
						//On a trouvé un attribut marqué en BRIDATO.Util.BRIDATOAttributRubriqueBdd, record en fait la recherche dans le record.
						BRIDATOAttributRubriqueBdd aBRIDATOAttributRubriqueBdd = (BRIDATOAttributRubriqueBdd)ArrBRIDATOAttributRubriqueBdd[0];
						aBRIDATOAttributRubriqueBdd.property = pInfo;
						aBRIDATOAttributRubriqueBdd.iPos = ipocelibre;
						ipocelibre+=1;
						lsRubrique.Add(aBRIDATOAttributRubriqueBdd);
						// If several fields are marked as primary key, the last one scanned wins.
						if (aBRIDATOAttributRubriqueBdd.bClePrimaire) {
							attrTableBdd.rubriqueClePrimaire = aBRIDATOAttributRubriqueBdd;
						}
					}
					if (pbAvecTableLie) {                        
                        //Si la recherche comporte les tables liées (valeur par défaut pour cette fonction after rebuild api)
                        //on s'intéresse pas aux propriétés qui ne sont pas marquées en BRIDATO.Util.BRIDATOAttributCleExterneBdd
                        //- Si le nom de la variable est le même que le nom du type passé en paramètre on saute
                        //-record permet d'éviter l'explosion pour la table principal comme par exemple FacfacEnr
                        //-    en effet il possède une clé externe FacfacEnr.record.fko_facfac de type FacfacEnr,
                        //-    Ceci pose un pb car il est impossible de récupérer la colonne fko_facfac dans FacfacEnr car le nom est le même que le type
                        //-    de ce fait il est nécessaire de skipper. FacfacEnr.record.fko_facfac n'interviendra qu'en tant que clé secondaire pour les prochaines tables après FacfacEnr,
                        //-    sachant que le clé secondaire est géré via le PropertyName de FacfacEnr.record.fko_facfac (RecordName) et non TypeName (FacfacEnr)
                        //- ceci permet de récupérer la donnée dans l'enregistrement fac du type de FacfacEnr (ie FactureEnr)
                        //- et FKO est donnée par record (RecordName dans record)
                        //- donc la relation record/FKO == FKO (RecordName),
                        //- il est important de déclarer la clé secondaire en précisant le nom de la variable dans VARParametrageEnr
                        //- sinon le type de datakey précisé lors de l'appel à la propriété si les deux ne match pas le programme plantera en boucle infinie
                        #region recupération des tables liées
                        object[] aBRIDATOAttributCleExterneBdd = pInfo.GetCustomAttributes(typeof(BRIDATOAttributCleExterneBdd), false);
						if (aBRIDATOAttributCleExterneBdd.Count() > 0) {
							// A field whose type is the type being described is followed only for
							// the main table. Inside a linked schema it is skipped, which ends the
							// recursion on self-referencing types.
							if (pInfo.FieldType.ToString() != typeT.ToString() || !pbTableSecondaire) {
                                // GetFields also returns fields inherited from base classes, and
                                // the loop visits those again at the base level. A foreign key
                                // field already joined is not joined a second time.
                                if (!lsTable.Any(a => a.conditionJointure.property.Name == pInfo.Name))
                                {
                                    //On a trouvé un attribut marqué en BRIDATO.Util.BRIDATOAttributCleExterneBdd
                                    //paramètrage des valeurs dans le schéma en retour
                                    BRIDATOAttributTableBdd shemacondobjdestination = getShemaClass(pInfo.FieldType, ref sAlias, true, true, barchive);
                                    // The foreign key attribute becomes the join condition of the
                                    // linked schema and records which field holds the linked
                                    // record.
                                    shemacondobjdestination.conditionJointure = (BRIDATOAttributCleExterneBdd)aBRIDATOAttributCleExterneBdd[0];
                                    shemacondobjdestination.conditionJointure.property = pInfo;
                                    // Each linked schema gets its own empty cache, keyed by
                                    // primary key text.
                                    shemacondobjdestination.enregistrements = new Dictionary<string, BRIDATOEnr>();

                                    // Both ends of the join are recorded, so the join can be
                                    // walked from either table.
                                    shemacondobjdestination.conditionJointure.tableLocal = attrTableBdd;
                                    shemacondobjdestination.conditionJointure.tableLie = shemacondobjdestination;

                                    // Join column names are rewritten through replaceTable of the
                                    // table on each side of the join.
                                    shemacondobjdestination.conditionJointure.sNomRubriqueLocal = attrTableBdd.replaceTable(shemacondobjdestination.conditionJointure.sNomRubriqueLocal);
                                    shemacondobjdestination.conditionJointure.sNomRubriqueTableLie = shemacondobjdestination.replaceTable(shemacondobjdestination.conditionJointure.sNomRubriqueTableLie);
                                    lsTable.Add(shemacondobjdestination);
                                }
                                else
                                {
                                    Console.WriteLine("test");
                                }
							}
						}
						#endregion recupération des tables liées
					}
				}
				#endregion recupération des attributs décrit dans la classe (variable de classe)
				typeT = typeT.BaseType;
			}
            #region recherche de l'objet du type de gestion des enregistrements
            // The gestion field is looked up on the most derived type, among instance and static
            // non-public fields. If several match, the last one found wins; if none match,
            // gestionEnrProperty is left unset here.
            foreach (FieldInfo pInfo in typet.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)) {
                if (pInfo.FieldType == typeof(BRIDATOGestionEnr)) {
                    attrTableBdd.gestionEnrProperty = pInfo;                    
                }
            }
            #endregion  recherche de l'objet du type de gestion des enregistrements
            // The returned attribute is the schema. It carries the fields, the linked schemas and
            // the concrete record type.
            attrTableBdd.tabRubrique = lsRubrique.ToArray();
			attrTableBdd.tabTables = lsTable.ToArray();
            attrTableBdd.typeEnr = typet;
			return attrTableBdd;
		}
		#endregion

        /// <summary>
        /// Calcule l'état de gestion des enregistrements par rapport aux enregistrements de référence.
        /// </summary>
        /// <param name="enregistrementsReferences">Les enregistrements de référence</param>
        /// <param name="enregistrements">Les enregistrements à comparer</param>
        /// <returns>Les enregistrements de référence suivis des nouveaux enregistrements</returns>
        protected T[] calculGestionEnregistrement(T[] enregistrementsReferences, T[] enregistrements)
        {
            Dictionary<string, T> htcReferences = new Dictionary<string, T>();
            List<T> lsNouveaux = new List<T>();
            BRIDATOAttributTableBdd shemaEnCours = shema;
            foreach (T enrReference in enregistrementsReferences)
            {
                object cleReference = shemaEnCours.rubriqueClePrimaire.property.GetValue(enrReference);
                // Duplicate reference keys make Dictionary.Add throw.
                htcReferences.Add(cleReference.ToString(), enrReference);
            }
            foreach (T enr in enregistrements)
            {
                // null entries are skipped; an entry with a null key throws.
                if (enr == null)
                    continue;
                object cle = shemaEnCours.rubriqueClePrimaire.property.GetValue(enr);
                if (cle == null)
                    throw new BRIDATOException("Clé primaire obligatoire.");
                string sCle = cle.ToString();
                if (htcReferences.ContainsKey(sCle))
                {
                    BRIDATOEnr enrReference = htcReferences[sCle];
                    char caliasReference = 'A';
                    // The reference gets its own schema, built from its actual type and never in
                    // archive mode.
                    BRIDATOAttributTableBdd shemaReference = getShemaClass(enrReference.GetType(), ref caliasReference, bRecuperesLesValeursDesTablesLies, false, false);
                    copieEnrToEnr(enrReference, shemaReference, enr, shemaEnCours, cnx);
                }
                else
                {
                    nouvelleEnregistrementDansLaBase(enr, shemaEnCours);
                    lsNouveaux.Add(enr);
                }
            }
            // The result holds every reference, matched or not, followed by the new records in
            // input order.
            List<T> lsResultat = new List<T>(htcReferences.Values);
            lsResultat.AddRange(lsNouveaux);
            return lsResultat.ToArray();
        }

        /// <summary>
        /// Marque une entité comme nouvelle et contrôle ses enregistrements liés.
        /// </summary>
        private void nouvelleEnregistrementDansLaBase(BRIDATOEnr entite, BRIDATOAttributTableBdd schemaAUtiliser)
        {
            // A record without gestion gets a new one created with false. An existing gestion is
            // kept, and only bFromBDD is cleared.
            if (entite.gestionEnr == null)
                entite.gestionEnr = new BRIDATOGestionEnr(false);
            else
                entite.gestionEnr.bFromBDD = false;
            // This throws if a linked record has gestion and does not come from the database.
            remplieValeursCleEtrangereEntite(entite, schemaAUtiliser, cnx);
            foreach (BRIDATOAttributTableBdd tableLiee in schemaAUtiliser.tabTables)
            {
                BRIDATOEnr enrLie = (BRIDATOEnr)tableLiee.conditionJointure.property.GetValue(entite);
                if (enrLie != null)
                {
                    controlValiditeEnrSousTable(entite, schemaAUtiliser, enrLie, tableLiee);
                }
            }
        }

        /// <summary>
        /// Contrôle l'existence d'un enregistrement lié et le synchronise si nécessaire.
        /// </summary>
        private void controlValiditeEnrSousTable(BRIDATOEnr enregistrementPrincipal, BRIDATOAttributTableBdd shemaTablePrincipal, BRIDATOEnr enrEnJointure, BRIDATOAttributTableBdd shemaTableEnJointure)
        {
            // A missing parent cache is created, and every linked table is loaded before the
            // lookup.
            if (shemaTablePrincipal.enregistrements == null)
            {
                shemaTablePrincipal.enregistrements = new Dictionary<string, BRIDATOEnr>();
                completeArrayTablesLie();
            }
            // A linked record whose ToString() is already a cache key is merged into the cached
            // instance, which then replaces it on the parent. Otherwise the linked record is
            // written through SQLSynchroGestionEnregistrement.
            if (shemaTableEnJointure.enregistrements.ContainsKey(enrEnJointure.ToString()))
            {
                enrEnJointure.gestionEnr = new BRIDATOGestionEnr(true);
                BRIDATOEnr enrExistant = shemaTableEnJointure.enregistrements[enrEnJointure.ToString()];
                copieEnrToEnr(enrExistant, shemaTableEnJointure, enrEnJointure, shemaTableEnJointure, cnx);
                shemaTableEnJointure.conditionJointure.property.SetValue(enregistrementPrincipal, enrExistant);
                return;
            }
            enrEnJointure.gestionEnr = new BRIDATOGestionEnr(false);
            SQLSynchroGestionEnregistrement(enrEnJointure, shemaTableEnJointure, cnx);
        }

        /// <summary>
        /// Exécute une opération avec regroupement.
        /// </summary>
        private Dictionary<string[], decimal> SQLExecOperation(string[] rubriquesRegroupement, string psRequete)
        {
            Dictionary<string[], decimal> htcResultat = new Dictionary<string[], decimal>();
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                if (clSQLRequete.Exec(psRequete))
                {
                    while (clSQLRequete.Suivant())
                    {
                        // Group columns come first and the aggregate follows them, so the
                        // aggregate is read at index rubriquesRegroupement.Count(). The dictionary
                        // keys are string arrays, which Dictionary compares by reference, so a
                        // lookup with a new array finds nothing; enumerate the entries instead.
                        htcResultat.Add(clSQLRequete.ColonnesToString(rubriquesRegroupement.Count(), 0), clSQLRequete.ColDecimal(rubriquesRegroupement.Count()));
                    }
                }
            }
            return htcResultat;
        }

        /// <summary>
        /// Exécute une opération simple et retourne sa valeur, 0 si elle n'est pas numérique.
        /// </summary>
        private decimal SQLExecOperationSimple(string psRequete)
        {
            decimal dResultat = 0;
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                // No row, a NULL or a non-numeric value all give 0. decimal.TryParse uses the
                // current culture.
                if (clSQLRequete.Exec(psRequete) && clSQLRequete.Suivant())
                {
                    string sValeur = clSQLRequete.Col(0);
                    if (!decimal.TryParse(sValeur, out dResultat))
                    {
                        dResultat = 0;
                    }
                }
            }
            return dResultat;
        }

        /// <summary>
        /// Procedure permettant de distribuer les informations de la fonction selectEnregistrement à l'instanceTemplate à utiliser dans SelectEnregistrement
        /// </summary>
        ///<param name="clsql">l'objet connexion</param>
        /// <param name="enregistrement">l'instance à remplir</param>
        /// <param name="schemaAUtiliser">le schéma d'utilisation de la table</param>
        /// <param name="piPosColonne">la position dans les colonnes à récuperer</param>
        /// <returns>la position courante dans les colonnes récupérées</returns>
        private static int remplieInstanceDepuisRequete(BRIDATOEnr enregistrement, BRINOREL clsql, BRIDATOAttributTableBdd schemaAUtiliser, int piPosColonne = 1)
        {
            //position en cours
            int ipos = piPosColonne;
            // This flag comes from the schema, not from the table object. Linked schemas built by
            // getShemaClass are always created with true, so they read their own linked values
            // whatever the main table asks.
            bool bRecuperesLesValeursDesTablesLies = schemaAUtiliser.bRecupValeursTablesLies;
            enregistrement._bArchive = schemaAUtiliser.isModeArchive();
            
            //Est ce que la table courante est déjà presente?
            object objcleprimaire= schemaAUtiliser.rubriqueClePrimaire == null ? null : schemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement);
            // A key that is set and is not "0" means an earlier row of the same result already
            // filled this instance. The method then returns without consuming any column of this
            // row. "0" counts as unset, the same convention the insert and delete code use for
            // numeric keys.
            if (objcleprimaire != null && objcleprimaire.ToString()!="" && objcleprimaire.ToString()!="0")
            {
                return ipos;
            }

            // The row layout this reader expects is fixed. This table's own rubriques come first,
            // one column each, in tabRubrique order. Then comes one block per linked table, in
            // tabTables order. The query builder has to emit columns in that same order, or every
            // later value is assigned to the wrong field.
            ipos = affecteProprieteDepuisRequete(clsql, enregistrement, schemaAUtiliser.tabRubrique, ipos);
            //exploration des tables liées
            if (schemaAUtiliser.tabTables != null)
            {
                foreach (BRIDATOAttributTableBdd SubTableN1 in schemaAUtiliser.tabTables)
                {
                    object objEncours;
                    // The linked table's key column sits positionClePrimaire columns past the
                    // current position. It is read first, before deciding whether to descend into
                    // that table's block.
                    int iPosCourante = (SubTableN1.positionClePrimaire + ipos);
                    object temp = clsql.bdd.readDataReader(iPosCourante);
                    // The recursive call below advances ipos over the linked block by itself. When
                    // no recursion happens, the block is skipped with getDecalage() instead. The
                    // flag keeps the block from being counted twice.
                    bool bAvancePompt = true;
                    if (temp != null)
                    {
                        string sclef = temp.ToString();
                        if (sclef != "")
                        {                            
                            // A key already in the linked cache reuses the cached instance. Every
                            // parent row pointing at the same key therefore shares one object.
                            if (SubTableN1.enregistrements.ContainsKey(sclef))
                            {
                                //test is exist enregistrements ou appartenance
                                objEncours = SubTableN1.enregistrements[sclef];
                                SubTableN1.conditionJointure.property.SetValue(enregistrement, objEncours);
                            }
                            else
                            {
                                objEncours = Activator.CreateInstance(SubTableN1.conditionJointure.property.FieldType);
                                // The new instance is registered in the cache before being filled,
                                // so a later row with the same linked key finds this instance
                                // instead of building another.
                                SubTableN1.enregistrements.Add(sclef, (BRIDATOEnr)objEncours);
                                // The instance gets the same BRIDATOGestionEnr(true) state as
                                // records read at the top level by SQLSelectEnregistrements.
                                object objdetail = new BRIDATOGestionEnr(true);
                                SubTableN1.gestionEnrProperty.SetValue(objEncours, objdetail);
                                SubTableN1.conditionJointure.property.SetValue(enregistrement, objEncours);
                                BRIDATOEnr enr = (BRIDATOEnr)SubTableN1.conditionJointure.property.GetValue(enregistrement);

                                if (bRecuperesLesValeursDesTablesLies)
                                {
                                    // The linked block is read only when the schema asks for
                                    // linked values. Otherwise the placeholder instance only
                                    // receives its key from the column just read.
                                    ipos = remplieInstanceDepuisRequete(enr, clsql, SubTableN1, ipos);
                                    bAvancePompt = false;
                                }
                                else
                                    SubTableN1.rubriqueClePrimaire.property.SetValue(objEncours, temp);
                            }

                            //Prise en compte de la dynamicité de la gestion des object de type FactureEnr pour les rubriques SQL
                            if (SubTableN1.conditionJointure.property.FieldType == typeof(BRIDATOEnr)) {
                                // Fields declared with the base type BRIDATOEnr receive the linked
                                // instance directly, whichever concrete type was created for them.
                                SubTableN1.conditionJointure.property.SetValue(enregistrement, objEncours);
                            }
                            //Prise en compte de la dynamicité de la gestion des object de type List avec FncbaseEnr
                            if (SubTableN1.conditionJointure.property.FieldType == typeof(List<BRIDATOEnr>)) {
                                // The record type must already create this list, otherwise Add
                                // throws NullReferenceException. The list gains one element each
                                // time a row reaches this point for the record.
                                List<BRIDATOEnr> t = (List<BRIDATOEnr>)SubTableN1.conditionJointure.property.GetValue(enregistrement);
                                t.Add((BRIDATOEnr)objEncours);
                            }
                        }
                    }
                    if (bAvancePompt)
                        ipos += SubTableN1.getDecalage();
                }
            }
            return ipos;
        }
        /// <summary>
        /// Affecte les valeurs du reader aux propriétés de l'instance.
        /// </summary>
        /// <param name="clsql">l'objet SQL contenant le résultat de la requête</param>
        /// <param name="enregistrement">l'enregistrement à instancier</param>
        /// <param name="rubriquesBdd">les rubriques de cette instance</param>
        /// <param name="piPosColonne">le numéro de colonne courante.</param>
        /// <returns>le numéro de la colonne en cours.</returns>
        private static int affecteProprieteDepuisRequete(BRINOREL clsql, BRIDATOEnr enregistrement, BRIDATOAttributRubriqueBdd[] rubriquesBdd, int piPosColonne)
        {
            int ipos = piPosColonne;
            foreach (BRIDATOAttributRubriqueBdd objAttrRubriqueBdd in rubriquesBdd) {
                //Récupération des propriété.
                //Si l'on est  dans le cas général du select on utilise l'avancement automatique
                object temp = clsql.bdd.readDataReader(ipos);
                // The position moves on before any conversion. A null, DBNull or skipped value
                // still consumes its column and keeps the layout aligned.
                ipos++;
                if (temp != null) {
                    if (temp.GetType() != typeof(DBNull)) {
                        //CAST DES ENTIERS US (UINT32)
                        if (temp.GetType() == typeof(uint)) {
                            // Unsigned integers are converted through their text. Int32 fields use
                            // int.Parse and every other field uses Int64.Parse. A value above
                            // 2147483647 makes int.Parse throw OverflowException.
                            string stemptemp = temp.ToString();
                            if (objAttrRubriqueBdd.property.FieldType.FullName == "System.Int32") {
                                int itemp = int.Parse(stemptemp);
                                objAttrRubriqueBdd.property.SetValue(enregistrement, itemp);
                            } else {
                                Int64 itemp = Int64.Parse(stemptemp);
                                objAttrRubriqueBdd.property.SetValue(enregistrement, itemp);
                            }
                        } 
                        else if (objAttrRubriqueBdd.property.FieldType.FullName == "System.Boolean" && (temp.GetType() == typeof(SByte)
                                || temp.GetType() == typeof(Int16) || temp.GetType() == typeof(Byte) || temp.GetType() == typeof(Int32)
                                || temp.GetType() == typeof(UInt64))) {
                            //on force le boolean
                            bool btemp;
                            // Only an integer 1 gives true; 0, 2 and -1 all give false. Int64
                            // values are not in the type list above, so they reach the generic
                            // assignment at the end instead.
                            if (temp.ToString() == "1") {
                                btemp = true;
                            } else {
                                btemp = false;
                            }
                            objAttrRubriqueBdd.property.SetValue(enregistrement, btemp);
                        } else if (temp.GetType() == typeof(DateTime) && objAttrRubriqueBdd.property.FieldType.Name == "String") {
                            // A DateTime read into a string field is stored as 12 digits, from
                            // year to minute. Seconds and fractions are dropped.
                            objAttrRubriqueBdd.property.SetValue(enregistrement, ((DateTime)temp).ToString("yyyyMMddHHmm"));
                        } else if (temp.GetType() == typeof(string) && objAttrRubriqueBdd.property.FieldType.FullName != "System.String") {
                            //permet d'éviter d'avoir un pb dans la affectation d'un string dans une rubrique valorisé à null le seul cas
                            //possible est que la valeur du champ SQL soit null, de ce fait utiliser un test d'existance de type
                            //pour valoriser la variable par défaut de type null
                            switch (objAttrRubriqueBdd.property.FieldType.Name) {
                                // This branch is reached when the reader hands back a string for a
                                // non-string field. Each case writes that type's zero value, or
                                // null for Nullable`1 and Boolean fields.
                                case "DateTime":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, new DateTime(0));
                                    break;
                                case "Decimal":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, new decimal(0));
                                    break;
                                case "Double":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, 0.0);
                                    break;
                                case "Int64":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, (Int64)0);
                                    break;
                                case "Nullable`1":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, null);
                                    break;
                                case "Boolean":
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, null);
                                    break;
                                default:
                                    objAttrRubriqueBdd.property.SetValue(enregistrement, 0);
                                    break;
                            }

                        } else {
                            objAttrRubriqueBdd.property.SetValue(enregistrement, temp);
                        }
                    } else {
                        // DBNull clears only rubriques marked nullable. Others keep whatever the
                        // instance already holds, which is the constructor's value on a fresh
                        // instance.
                        if (objAttrRubriqueBdd.bNullable) {
                            objAttrRubriqueBdd.property.SetValue(enregistrement, null);
                        }
                    }
                } else {
                    //Test pour foreceener la valeur de la variable à null en cas d'absence de données en base. (utile pour les array).
                    if (objAttrRubriqueBdd.bNullable) {
                        // A null from the reader is handled exactly like DBNull.
                        objAttrRubriqueBdd.property.SetValue(enregistrement, null);
                    }

                }
            }
            return ipos;
        }
        /// <summary>
        /// Values flow from enregistrement into enregistrementReference: first every rubrique
        /// field, then public settable properties, then the linked records pair by pair. Both
        /// schemas are walked by index, so their tabTables must list the same links in the same
        /// order.
        /// </summary>
        private void copieEnrToEnr(BRIDATOEnr enregistrementReference, BRIDATOAttributTableBdd schemaReferenceAUtiliser,
            BRIDATOEnr enregistrement, BRIDATOAttributTableBdd schemaEnregistrement, BRIDATOBddCnx cnxAUtiliser)
        {
            //les rubriques des enregistrements sont des champs
            foreach (BRIDATOAttributRubriqueBdd rubrique in schemaEnregistrement.tabRubrique)
                rubrique.property.SetValue(enregistrementReference, rubrique.property.GetValue(enregistrement));
            // Non-null properties that are not records are copied across. A null on the source
            // clears the target, unless the target holds a linked record.
            foreach (PropertyInfo pinfo in enregistrementReference.GetType().GetProperties().Where(a => a.GetSetMethod() != null))
            {
                object oelement = pinfo.GetValue(enregistrement, null);
                if (oelement == null)
                {
                    oelement = pinfo.GetValue(enregistrementReference, null);
                    if (oelement is BRIDATOEnr)
                    {
                        for (int ipos = 0; ipos < schemaEnregistrement.tabTables.Count(); ipos++)
                        {

                            BRIDATOAttributTableBdd ereftable = schemaReferenceAUtiliser.tabTables[ipos];
                            BRIDATOAttributTableBdd eenrtable = schemaEnregistrement.tabTables[ipos];

                            bool bCleModifiee = false;
                            foreach (BRIDATOAttributCleExterneBdd cle in enregistrement.gestionEnr.tabClesExternesModifies)
                            {
                                bCleModifiee = eenrtable.conditionJointure.property == cle.property;
                                if (bCleModifiee)
                                    break;
                            }
                            // A linked record held by the reference is put back on the source when
                            // that link is not among the source's modified foreign keys.
                            if (!bCleModifiee && (BRIDATOEnr)ereftable.conditionJointure.property.GetValue(enregistrementReference) == oelement)
                            {
                                eenrtable.conditionJointure.property.SetValue(enregistrement, oelement);
                                break;
                            }

                        }
                    }
                    else
                    {
                        pinfo.SetValue(enregistrementReference, null, null);
                    }
                }
                else
                {
                    if (!(oelement is BRIDATOEnr))
                    {
                        pinfo.SetValue(enregistrementReference, oelement, null);
                    }
                }
            }
            // Join values are refreshed on both sides before the links are compared.
            remplieValeursCleEtrangereEntite(enregistrementReference, schemaReferenceAUtiliser, cnxAUtiliser);
            remplieValeursCleEtrangereEntite(enregistrement, schemaEnregistrement, cnxAUtiliser);
            //on met à jour les champs liés et le smodifications éventuels
            for (int ipos = 0; ipos < schemaEnregistrement.tabTables.Count(); ipos++)
            {
                BRIDATOAttributTableBdd ereftable = schemaReferenceAUtiliser.tabTables[ipos];
                BRIDATOAttributTableBdd eenrtable = schemaEnregistrement.tabTables[ipos];
                BRIDATOEnr enrintertrouve = (BRIDATOEnr)eenrtable.conditionJointure.property.GetValue(enregistrement);

                BRIDATOEnr eref = (BRIDATOEnr)ereftable.conditionJointure.property.GetValue(enregistrementReference);
                // A join value already in the reference cache is reused. Otherwise the linked
                // table is reloaded; if the value is still absent, the linked record is inserted
                // and its new key becomes the join value.
                if (eenrtable.conditionJointure.sValeurJointure!=null)
                {
                    if (ereftable.enregistrements.ContainsKey(eenrtable.conditionJointure.sValeurJointure))
                        {
                        if (enrintertrouve == null)
                            enrintertrouve = eref;
                        else
                        {
                            enrintertrouve.gestionEnr = new BRIDATOGestionEnr(true);
                        }
                    }
                    else 
                    {
                        //si pas exist, on recherche en base podriat eeter fait direct la recherche source pb dans le cas du multi synchro
                        //recherche de l'enregistrement s'il n'est pas chargé
                        recupAllTableLie(ereftable);
                        if (!ereftable.enregistrements.ContainsKey(eenrtable.conditionJointure.sValeurJointure))
                        {
                            //premier rendu non instancié en table
                            enrintertrouve.gestionEnr = new BRIDATOGestionEnr(false);
                            SQLSynchroGestionEnregistrement(enrintertrouve, eenrtable, cnxAUtiliser);
                            eenrtable.conditionJointure.sValeurJointure = eenrtable.rubriqueClePrimaire.property.GetValue(enrintertrouve).ToString();
                            //on récupère à nouveau pour lsite
                            recupAllTableLie(ereftable);
                        }
                        else
                            //recupéré de la BDD
                            enrintertrouve.gestionEnr = new BRIDATOGestionEnr(true);
                    }
                }
                
                //on ne change que les données utiles car le min peut être utile dans mes objets
                if (eenrtable.conditionJointure.sValeurJointure != ereftable.conditionJointure.sValeurJointure)
                {
                    //MAJ de la clé attaché à la table
                    ereftable.conditionJointure.sValeurJointure = eenrtable.conditionJointure.sValeurJointure;
                    //MAJ du cache 
                    BRIDATOGestionEnr maj = (BRIDATOGestionEnr)schemaReferenceAUtiliser.gestionEnrProperty.GetValue(enregistrementReference);
                    // A changed join value is copied to the reference, its linked record is
                    // swapped in, and the change is recorded as a modified foreign key.
                    schemaReferenceAUtiliser.tabTables[ipos].conditionJointure.property.SetValue(enregistrementReference, eenrtable.conditionJointure.property.GetValue(enregistrement));
                    maj.AjouterModificationCleExterne(ereftable.conditionJointure);
                }
                if (eref == null && eenrtable.conditionJointure.sValeurJointure != null)
                {
                    // The indexer throws KeyNotFoundException if the join value is not in the
                    // reference cache.
                    eref = ereftable.enregistrements[eenrtable.conditionJointure.sValeurJointure];
                }

                //Recursivité
                if (enrintertrouve != null && enrintertrouve.gestionEnr != null && !enrintertrouve.gestionEnr.bAnalyseSynchroBddEffectue)
                {
                    // bAnalyseSynchroBddEffectue stops a linked pair from being copied twice in
                    // one analysis; both sides are flagged after the copy.
                    try
                    {
                        copieEnrToEnr(eref, ereftable, enrintertrouve, eenrtable, cnxAUtiliser);
                    }
                    catch (Exception ex)
                    {
                        // The inner message goes to the console and is replaced by one naming the
                        // record type and its text.
                        Console.WriteLine(ex.Message);
                        throw new BRIDATOException("Erreur de synchronisation avec la bdd " + enregistrement.GetType() + " / " + enregistrement.ToString());
                    }
                    eref.gestionEnr.bAnalyseSynchroBddEffectue = true;
                    enrintertrouve.gestionEnr.bAnalyseSynchroBddEffectue = true;                    
                }
                
            }
        }
        public int SQLSelectEnregistrements(T[] enrsFiltre, string psOrderBy = "",string psLimit="")
        {
            string sCondition = "";
            foreach (T obj in enrsFiltre)
            {
                // Each record contributes one parenthesised filter, joined with OR; an empty array
                // gives an empty condition.
                sCondition = outilSQL.ajouteCondition(sCondition, "(" +
                    cnx.construitConditionFiltre(shema, obj) + ")", "OR");
            }
            return SQLSelectEnregistrements(sCondition, psOrderBy,psLimit);
        }

        /// <summary>
        /// Exécute la sélection des enregistrements d'un schéma et met à jour le cache du schéma.
        /// </summary>
        /// <param name="schemaAUtiliser">le schéma de la table</param>
        /// <param name="cnxAUtiliser">la connexion à utiliser</param>
        /// <param name="jointure">Jointure SQL supplémentaire</param>
        /// <param name="psCondition">Condition SQL (s/i not exist WHERE)</param>
        /// <param name="psOrderBy">Order By SQL (s/i not exist ORDER BY)</param>
        /// <param name="securites">Securités à appliquer</param>
        /// <param name="psLimit">Pour indiquer le nombre de records maximal à traiter</param>
        /// <returns>Les enregistrements récupérés</returns>
        private BRIDATOEnr[] SQLSelectEnregistrements(BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser, string jointure = "", string psCondition = "", string psOrderBy = "", IACDAttributSecurite[] securites = null, string psLimit = "")
        {
            // Rows are grouped by the text of the key column, so several rows with the same key
            // map to one instance. remplieInstanceDepuisRequete then skips those repeated rows
            // because the key is already set.
            Dictionary<string, BRIDATOEnr> htcEnregistrements = new Dictionary<string, BRIDATOEnr>();
            List<BRIDATOEnr> lsSansCle = new List<BRIDATOEnr>();
            string sRequete = cnx.construitRequeteSelect(schemaAUtiliser, jointure, psCondition, psOrderBy, securites, psLimit);
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnxAUtiliser))
            {
                if (!clSQLRequete.Exec(sRequete))
                {
                    throw new BRIDATOException("Erreur de définition du type " + schemaAUtiliser.typeEnr + ". Vérifier que les attributs BRIDATOTableBdd / BRIDATORubriqueBdd sont bien présents.");
                }
                // Without a primary key, column 1 is used as the grouping column.
                int iPosCle = schemaAUtiliser.rubriqueClePrimaire != null ? clSQLRequete.getIndexColonne(schemaAUtiliser.rubriqueClePrimaire.sNomRubrique) : 1;
                while (clSQLRequete.Suivant())
                {
                    string sCle = clSQLRequete.Col(iPosCle);
                    BRIDATOEnr oEnregistrement;
                    // The empty-key test keeps keyless rows out of the dictionary, where they
                    // would all collide on "". Each keyless row gets its own instance.
                    if (htcEnregistrements.ContainsKey(sCle) && sCle != "")
                    {
                        oEnregistrement = htcEnregistrements[sCle];
                    }
                    else
                    {
                        BRIDATOGestionEnr gestion = new BRIDATOGestionEnr(true);
                        oEnregistrement = (BRIDATOEnr)Activator.CreateInstance(schemaAUtiliser.typeEnr);
                        schemaAUtiliser.gestionEnrProperty.SetValue(oEnregistrement, gestion);
                        if (sCle != "")
                            htcEnregistrements.Add(sCle, oEnregistrement);
                        else
                            lsSansCle.Add(oEnregistrement);
                    }
                    // Filling always starts at column 1, where this table's rubriques begin.
                    remplieInstanceDepuisRequete(oEnregistrement, clSQLRequete, schemaAUtiliser, 1);
                }
            }
            // The result lists keyed records first, then keyless ones. Keyless records are
            // returned but never enter the schema cache below.
            ArrayList alEnregistrements = new ArrayList(htcEnregistrements.Values);
            alEnregistrements.AddRange(lsSansCle);
            // The cache is replaced by a new dictionary rather than cleared. Any reference taken
            // earlier to the old dictionary still holds the earlier instances, and
            // SQLUpdateEnregistrement relies on that.
            schemaAUtiliser.enregistrements = new Dictionary<string, BRIDATOEnr>();
            if (schemaAUtiliser.rubriqueClePrimaire != null)
            {
                foreach (BRIDATOEnr oEnregistrement in alEnregistrements)
                {
                    // afterSelect runs only for schemas that have a primary key.
                    oEnregistrement.afterSelect();
                    object cleEnrBdd = schemaAUtiliser.rubriqueClePrimaire.property.GetValue(oEnregistrement);
                    // When two records end up with the same key text, the first one stays in the
                    // cache.
                    if (!schemaAUtiliser.enregistrements.ContainsKey(cleEnrBdd.ToString()))
                    {
                        schemaAUtiliser.enregistrements.Add(cleEnrBdd.ToString(), oEnregistrement);
                    }
                }
            }
            // The array is created with typeEnr as its element type, which is what lets callers
            // cast the result to T[].
            return (BRIDATOEnr[])alEnregistrements.ToArray(schemaAUtiliser.typeEnr);
        }

        public long getAzUUID(string sNomTable, int iPasIncrementation = 1)
        {
            return cnx.getAzUUID(sNomTable, iPasIncrementation);
        }

        public long getAzUUID()
        {
            return cnx.getAzUUID(shema.sNomTable, 1);
        }

        /// <summary>
        /// Supprime toutes les lignes de la table.
        /// </summary>
        /// <returns>Le résultat de l'exécution de la requête</returns>
        public int razTable()
        {
            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnx))
            {
                // A plain DELETE of every row. It is not replicated, and the cached records are
                // left as they are.
                return clSQLExecute.ExecClose("DELETE FROM " + shema.sNomTable);
            }
        }


        /// <summary>
        /// Permet de récupérer la valeur d'un blob sous forme d'un tableau d'octet.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement</param>
        /// <param name="nomRubriqueBlob"></param>
        /// <returns></returns>
        protected byte[] getBlob(object clePrimaire, string nomRubriqueBlob)
        {
            Dictionary<string, object> htc = new Dictionary<string, object>();
            //paramètres
            htc.Add("@id", clePrimaire);

            using(BRINOREL clSQLRequete =getObjetSQLPourLectures(cnx))
            {
                //Récupération de la taille du champs.
                string sTailleChamps;
                // BRIDATOBddJetCnx reads a size expression and the whole column. Other connections
                // read through SUBSTRING with @begin and @size, qualified by the active database
                // name. Only @id is supplied here.
                if (cnx is BRIDATOBddJetCnx) {
                    sTailleChamps = cnx.getSizeRubrique(nomRubriqueBlob);
                    sTailleChamps = "SELECT " + sTailleChamps + "," + nomRubriqueBlob + " FROM " + this.shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                } else {
                    // Without an active database, the qualified table name cannot be built.
                    sTailleChamps = clSQLRequete.GetNomBaseActive();
                    if (String.IsNullOrEmpty(sTailleChamps)) 
                        throw new BRIDATOException("Aucune base de données sélectionnée");
                    sTailleChamps = "SELECT SUBSTRING(" + nomRubriqueBlob + ",@begin,@size) FROM " + sTailleChamps + "." + shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                }
                //Execution de la requete
                using (MemoryStream memoire = new MemoryStream())
                {
                    Stream streamResultat = memoire;
                    // A failed read yields null, not an empty array.
                    if (!clSQLRequete.ExecRecupererBlob(sTailleChamps, htc, ref streamResultat))
                        return null;
                    return memoire.ToArray();
                }
            }
        }

        /// <summary>
        /// Permet de récupérer un ensemble de blobs directement dans des fichiers du pc dont on précise les 
        /// noms et chemin d'accès initialement (bien penser à créer les "dossiers" au prealable avec l'aide des bibliothèques directory ou directoryinfo ).
        /// </summary>
        /// <param name="clesFichiers">Stucture contenant la clé primaire en première valeur et le nom de fichier à écrire en deuxième valeur.</param>
        /// <param name="nomRubriqueBlob">Le nompde la rubrique contenant le document.</param>
        /// <param name="decrypter">Si le fichier doit-être décrypter lors de l'extraction.</param>
        protected void RecupererBlobsVersFichiers(Dictionary<object, FileInfo> clesFichiers, string nomRubriqueBlob, bool decrypter=false)
        {
            if (decrypter)
            {
                //Boucle sur l'ensemble des fichiers
                foreach (KeyValuePair<object, FileInfo> fi in clesFichiers)
                {
                    getBlobToFileDecrypDezip(fi.Key, nomRubriqueBlob, fi.Value);
                }
            }
            else
            {
                //Boucle sur l'ensemble des fichiers
                foreach (KeyValuePair<object, FileInfo> fi in clesFichiers)
                {
                    getBlobToFile(fi.Key, nomRubriqueBlob, fi.Value);
                }
            }
        }

        /// <summary>
        /// Permet de récupérer un blob directement dans un fichier du pc dont on précise le 
        /// nom et chemin d'accès initialement (bien penser à créer les "dossiers" au prealable avec l'aide des bibliothèques directory ou directoryinfo ).
        /// </summary>
        /// <param name="clePrimaire">La clé primaire dans la table de l'enregistrement à récupérer.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique contenant le blob.</param>
        /// <param name="fichierResultat">Le fichier dans lequel vont être stockées les données.</param>
        /// <returns>Retourne Vrai si l'opération s'est bien passée.</returns>
        protected bool getBlobToFile(object clePrimaire, string nomRubriqueBlob, FileInfo fichierResultat)
        {
            bool bRetour;

            // Create makes or truncates the file before the read. If the read fails, the file is
            // deleted so no partial file remains.
            using (FileStream fichier = fichierResultat.Create())
			{
                bRetour = getBlobToStream(clePrimaire, nomRubriqueBlob, fichier);
			}
            fichierResultat.Refresh();
            if (!fichierResultat.Exists) {
                return false;
            }

            if (!bRetour)
            {
                fichierResultat.Delete();
                fichierResultat.Refresh();
                return false;
            }

            return bRetour;
        }

        /// <summary>
        /// Permet de récupérer un blob dans un stream donné en paramètre.
        /// </summary>
        /// <param name="clePrimaire">Lapropriete de la clé primaire de la table concernée</param>
        /// <param name="nomRubriqueBlob">le nom de la rubrique en base de donnée contenant le blob</param>
        /// <param name="streamResultat">le Stream dans lequel seront copiées les données</param>
        /// <returns>Vrai si le blob a été récupéré et n'est pas vide.</returns>
        protected bool getBlobToStream(object clePrimaire, string nomRubriqueBlob, Stream streamResultat)
        {
            bool bRetour;

            //paramètres
            Dictionary<string, object> htc = new Dictionary<string, object>();
            htc.Add("@id", clePrimaire);

            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                //Execution de la requete
                string sTailleChamps;
                if (cnx is BRIDATOBddJetCnx) {
                    sTailleChamps = cnx.getSizeRubrique(nomRubriqueBlob);
                    sTailleChamps = "SELECT " + sTailleChamps + "," + nomRubriqueBlob + " FROM " + this.shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                } else {
                    sTailleChamps = clSQLRequete.GetNomBaseActive();
                    if (String.IsNullOrEmpty(sTailleChamps)) {
                        throw new BRIDATOException("Aucune base de données sélectionnée");
                    }
                    sTailleChamps = "SELECT SUBSTRING(" + nomRubriqueBlob + ",@begin,@size) FROM " + sTailleChamps + "." + shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                }
                bRetour = clSQLRequete.ExecRecupererBlob(sTailleChamps, htc, ref streamResultat);
            }
            // An empty result counts as failure. Reading Length requires a seekable stream.
            if (streamResultat.Length == 0)
            {
                return false;
            }
            return bRetour;
        }
        protected bool getBlobToMemoryOrFile(object clePrimaire, string nomRubriqueBlob,out Stream streamResultat,out FileInfo fichierResultat, int limiteMemoire = BRIDATOBdd.LimiteMemoireBlob)
        {
            bool bRetour;

            //paramètres
            Dictionary<string, object> htc = new Dictionary<string, object>();
            htc.Add("@id", clePrimaire);
            // Either out value may stay null. The caller owns both: it must dispose the stream and
            // delete the file when one is set.
            streamResultat = null;
            fichierResultat = null;

            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                //Execution de la requete
                string sTailleChamps;
                if (cnx is BRIDATOBddJetCnx) {
                    sTailleChamps = cnx.getSizeRubrique(nomRubriqueBlob);
                    sTailleChamps = "SELECT " + sTailleChamps + "," + nomRubriqueBlob + " FROM " + this.shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                } else {
                    sTailleChamps = clSQLRequete.GetNomBaseActive();
                    if (String.IsNullOrEmpty(sTailleChamps)) {
                        throw new BRIDATOException("Aucune base de données sélectionnée");
                    }
                    sTailleChamps = "SELECT SUBSTRING(" + nomRubriqueBlob + ",@begin,@size) FROM " + sTailleChamps + "." + shema.sNomTable + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                }

                bRetour = clSQLRequete.ExecRecupererBlob(sTailleChamps, htc, out streamResultat,out fichierResultat, limiteMemoire);
            }
            if (streamResultat == null)
            {
                return false;
            }
            if (streamResultat.Length == 0)
            {
                return false;
            }
            return bRetour;
        }

        /// <summary>
        /// Permet de récupérer un blob, décrypter, dezipper dans un fichier.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à récupérer.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique contenant le blob.</param>
        /// <param name="fichierResultat">Le fichier dans lequel vont être écrit les données.</param>
        /// <returns>Renvoi vrai si l'enregistrement existe, sinon faux.</returns>
        protected bool getBlobToFileDecrypDezip(object clePrimaire, string nomRubriqueBlob, FileInfo fichierResultat)
        {
            #region Flux d'extraction

            FileInfo fichier = null;
            Stream stream = null;
            try
            {
                //on commence par récupérer le blob plus précisametn le stream car le blob est trop grand le clksql il va le mettre dans un fichier temporaire dont on connaît le nom dans ce cas il n'est plus nécessaire de le remettre sur le d=dd
                //par contre il faut le nettoyer à la fin.
                if (!getBlobToMemoryOrFile(clePrimaire, nomRubriqueBlob, out stream, out fichier, BRIDATOBdd.LimiteMemoireBlob))
                {
                    return false;
                }
                // The stream is rewound before decrypting, so the whole of it is read.
                stream.Seek(0, SeekOrigin.Begin);
                //en fait on passe le stream et non le fichier comme ça il est indépendant.
                using (FileStream fichierdecrypte = fichierResultat.Create())
                {
                    //Copie dans le fichier du document décrypté            
                    if (!BRIDATOCryptographie.BRIDATODecrypteDezipDocumentGed(stream, fichierdecrypte))
                    {
                        // When this returns false, the target file has already been created and is
                        // left in place.
                        return false;
                    }
                }
                fichierResultat.Refresh();
            }
            finally
            {
                // The temporary stream and file are released on every exit, early returns
                // included.
                if (stream != null)
                {
                    stream.Dispose();
                }

                if (fichier != null)
                {
                    fichier.Refresh();
                    if (fichier.Exists)
                    {
                        fichier.Delete();
                    }
                }
            }

            #endregion
            return fichierResultat.Exists;
        }

        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister. Le fichier est en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="fichierSource">Le fichier contenant le blob à unsérer.</param>
        protected void addFilecrypziptoblob(object clePrimaire, string nomRubriqueBlob, FileInfo fichierSource)
        {
            using (FileStream stream = fichierSource.OpenRead())
            {                
                addFilecrypziptoblob(clePrimaire, nomRubriqueBlob, stream);
            }
        }


        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister. Le stream est en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="streamSource">Le stream à lire pour remplir la rubrique.</param>
        protected void addFilecrypziptoblob(object clePrimaire, string nomRubriqueBlob, Stream streamSource)
        {
            #region Definition de la procédure de flux d'encryption

            // The zipped and encrypted output is rewound before it is written as the blob.
            Action<Stream> TraiterFlux = (tempStream) =>{
                //Envoi du du flux clef sur la sortie temporary document à crypter
                BRIDATOCryptographie.BRIDATOZipCrypteDocumentGed(streamSource, tempStream);
                //on vient crypter les données
                tempStream.Seek(0, SeekOrigin.Begin);
                addBlob(clePrimaire, nomRubriqueBlob, tempStream);
            };

            #endregion

            // The threshold is tested on the source length. Larger sources go through a temporary
            // file that is deleted in finally; smaller ones go through memory. The source must be
            // seekable to have a Length.
            try
            {
                //La limite à 16 Mo
                if (streamSource.Length > BRIDATOBdd.LimiteMemoireBlob)
                {
                    FileInfo fichier = BRIDATOFile.getFichierTemporaire();
                    try
                    {
                        using (FileStream stream = fichier.Create())
                        {
                            TraiterFlux(stream);
                        }
                    }
                    finally
                    {
                        fichier.Refresh();
                        if (fichier.Exists)
                        {
                            fichier.Delete();
                        }
                    }
                }
                else
                {
                    using (MemoryStream memoire = new MemoryStream())
                    {
                        TraiterFlux(memoire);
                    }
                }
            }
            catch (Exception ex)
            {

                // Any failure is rethrown as a BRIDATOException that carries only the message.
                throw new BRIDATOException(ex.Message);
            }
        }

        /// <summary>
        /// Permet de mettre un blob déjà existant à partir du nom de fichier (en passant par le cryptage).
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement dans lequel mettre le blob.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="fichierSource">Le fichier à utiliser pour le blob.</param>
        protected void setFilecrypziptoblob(object clePrimaire, string nomRubriqueBlob, FileInfo fichierSource)
        {
            using (FileStream stream = fichierSource.OpenRead())
            {
                setFilecrypziptoblob(clePrimaire, nomRubriqueBlob, stream);
            }
        }

        /// <summary>
        /// Permet de mettre un blob déjà existant à partir du flux à récupérer (en passant par le cryptage).
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement dans lequel mettre le blob.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="streamSource">Le flux à utiliser pour le blob.</param>
        protected void setFilecrypziptoblob(object clePrimaire, string nomRubriqueBlob, Stream streamSource)
        {
            #region Flux de cryptage

            Action<Stream> TraiterFlux = (tempStream) =>{
                //Envoi du du flux clef sur la sortie temporary document à crypter
                BRIDATOCryptographie.BRIDATOZipCrypteDocumentGed(streamSource, tempStream);
                //on vient crypter les données
                tempStream.Seek(0, SeekOrigin.Begin);
                // setBlob reports failure by returning false, so this turns it into an exception.
                if (!setBlob(clePrimaire, nomRubriqueBlob, tempStream))
                {
                    throw new BRIDATOException("Erreur sur la modification du blob");
                }
            };

            #endregion

            try
            {
                //La limite à 16 Mo
                if ( streamSource.Length > BRIDATOBdd.LimiteMemoireBlob)
                {
                    FileInfo fichier = BRIDATOFile.getFichierTemporaire();
                    try
                    {
                        using (FileStream stream = fichier.Create())
                        {
                            TraiterFlux(stream);
                        }
                    }
                    finally
                    {
                        fichier.Refresh();
                        if (fichier.Exists)
                        {
                            fichier.Delete();
                        }
                    }
                }
                else
                {
                    using (MemoryStream memoire = new MemoryStream())
                    {
                        TraiterFlux(memoire);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new BRIDATOException(ex.Message);
            }
        }

        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister. Le buffer est en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="buffer">Le tableau d'octet à insérer comme blob.</param>
        protected void addBlob(object clePrimaire, string nomRubriqueBlob, byte[] buffer)
        {
            if (buffer == null)
            {
                throw new BRIDATOException("Buffer non initialisé");
            }
            addBlob(clePrimaire, nomRubriqueBlob,(object)buffer);
        }

        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister. Le fichier est en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="fichier">Le fichier à insérer comme blob.</param>
        protected void addBlob(object clePrimaire, string nomRubriqueBlob, FileInfo fichier)
        {
            if (fichier == null || !fichier.Exists)
            {
                if (fichier == null) {
                    Trace.WriteLine("Aucun fichier passé");
                } else {
                    Trace.WriteLine(fichier.FullName + "n'existe pas");
                }

                throw new BRIDATOException("Fichier inexistant!");
            }
            addBlob(clePrimaire, nomRubriqueBlob,(object)fichier);
        }

        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister. Le stream est en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="stream">Le stream à insérer comme blob.</param>
        protected void addBlob(object clePrimaire, string nomRubriqueBlob, Stream stream)
        {
            if (stream == null)
            {
                throw new BRIDATOException("Stream non initialisé");
            }
            addBlob(clePrimaire, nomRubriqueBlob,(object)stream);
        }

        /// <summary>
        /// Permet d'ajouter un blob en le cryptant au préalable, l'enregistrement doit déjà exister.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="data">Les données à insérer comme blob.</param>
        private void addBlob(object clePrimaire, string nomRubriqueBlob, object data)
        {
            // This runs an INSERT with the key and the blob, so it creates a row. The column name
            // is upper-cased.
            Dictionary<string, object> htc = new Dictionary<string, object>();
            //paramètres
            htc.Add("@id", clePrimaire);
            htc.Add("@file", data);

            using (BRINOREL clSQLRequete = getObjetSQLPourEcritures(cnx))
            {
                string sQuery;
                if (cnx is BRIDATOBddJetCnx) {
                    sQuery = "INSERT INTO " + shema.sNomTable + " (" + shema.rubriqueClePrimaire.sNomRubrique + ", " + nomRubriqueBlob.ToUpper() + ") VALUES (@id, @file)";
                } else {
                    string snombase = clSQLRequete.GetNomBaseActive();
                    if (string.IsNullOrEmpty(snombase)) {
                        throw new BRIDATOException("Aucune base de données sélectionnée");
                    }
                    sQuery = "INSERT INTO " + snombase + "." + shema.sNomTable + " (" + shema.rubriqueClePrimaire.sNomRubrique + ", " + nomRubriqueBlob.ToUpper() + ") VALUES (@id, @file)";
                }
                //Execution de la requete
                if (!clSQLRequete.ExecModifierBlob(sQuery, htc))
                {
                    throw new BRIDATOException("Erreur sur l'ajout du blob");
                }
                // Replication happens only after the blob has been written.
                if (bLogRequete)
                    //replication
                    cnx.getObjectSynchro().SyncBlob(sQuery,BRIDATOSync.BRIDATOSyncTypeRq.REQ_INSERT, shema, clePrimaire);
            }
        }

        /// <summary>
        /// Permet de récupérer le code de délocalisation d'un blob.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle est le blob.</param>
        /// <returns>Renvoi le code de délocalisation s'il existe, string.empty sinon.</returns>
        protected string getCodeDeloc(Int64 clePrimaire, string nomRubriqueBlob)
        {
            bool bExiste = false;
            //paramètres
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                // Both sides of the comparison name the same column, once upper-cased. The test is
                // therefore true only when the value fits within its first 10 characters, and the
                // whole blob is then decoded as UTF-8. A longer value gives an empty string.
                string sRequete = string.Format("SELECT (left({0},10)={1}) FROM {2} WHERE {3}={4}",
                nomRubriqueBlob.ToUpper(), nomRubriqueBlob,
                shema.sNomTable, shema.rubriqueClePrimaire.sNomRubrique, clePrimaire);
                if (clSQLRequete.Exec(sRequete) && clSQLRequete.Suivant()) {
                    bExiste = clSQLRequete.Col(0) == "1";
                }
            }
            if (bExiste)
            {
                // GetString throws ArgumentNullException if getBlob returns null.
                return System.Text.Encoding.UTF8.GetString(getBlob(clePrimaire, nomRubriqueBlob));
            }
            return string.Empty;
        }

        /// <summary>
        /// Permet de récupérer le code de partage Sharepoint stocké en colonne DOCBLOB_BLOB.
        /// </summary>
        /// <param name="idDocBlob">L'id de l'enregistrement DOCBLOB.</param>
        /// <returns>Retourne le code de partage ou string.empty.</returns>
        protected string RecupererCodePartageSharepoint(Int64 idDocBlob)
        {
            string nomColonne = "DOCBLOB_BLOB";

            string sTailleChamps;
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                sTailleChamps = cnx.getSizeRubrique(nomColonne);
                StringBuilder sbRequete = new StringBuilder();

                sbRequete.AppendFormat("SELECT {0}, {1} ", sTailleChamps, nomColonne);
                sbRequete.AppendFormat("FROM {0} ", shema.sNomTable);
                sbRequete.AppendFormat("WHERE {0} = {1}", shema.rubriqueClePrimaire.sNomRubrique, idDocBlob);

                if ((clSQLRequete.Exec(sbRequete.ToString()) && clSQLRequete.Suivant()))
                {
                    // The size column says how many bytes to read from the blob column; those
                    // bytes are decoded as UTF-8.
                    int iTaille = clSQLRequete.ColInt(0);
                    byte[] buffer = clSQLRequete.ColBytes(1, iTaille);
                    return System.Text.Encoding.UTF8.GetString(buffer);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Permet de mettre à jour un blob déjà existant à partir du nom de fichier.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement dans lequel mettre le blob.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="fichier">Le fichier à utiliser pour le blob.</param>
        protected bool setBlob(object clePrimaire, string nomRubriqueBlob, FileInfo fichier)
        {
            // A missing file or any exception returns false; nothing is thrown.
            if (fichier == null || !fichier.Exists)
            {
                return false;
            }
            try
            {
                if (setBlob(clePrimaire, nomRubriqueBlob, (object)fichier)) {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Permet de mettre à jour un blob déjà existant à partir du buffer passé en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement dans lequel mettre le blob.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="buffer">Le buffer à utiliser pour le blob.</param>
        protected bool setBlob(object clePrimaire, string nomRubriqueBlob, byte[] buffer)
        {
            // A null buffer or any exception returns false.
            if (buffer == null) { return false; }
            try
            {
                if (setBlob(clePrimaire, nomRubriqueBlob, (object)buffer)) {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Permet de mettre à jour un blob déjà existant à partir du stream passé en paramètre.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement dans lequel mettre le blob.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="stream">Le stream à utiliser pour le blob.</param>
        protected bool setBlob(object clePrimaire, string nomRubriqueBlob, Stream stream)
        {
            // A null stream or any exception returns false.
            if (stream == null)
            {
                return false;
            }
            try
            {
                if (setBlob(clePrimaire, nomRubriqueBlob, (object)stream)) {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Permet de mettre à jour d'un blob déjà existant.
        /// </summary>
        /// <param name="clePrimaire">La clé primaire de l'enregistrement à mettre à jour.</param>
        /// <param name="nomRubriqueBlob">Le nom de la rubrique dans laquelle mettre le blob.</param>
        /// <param name="data">Les données du blob.</param>
        /// <returns>Retourne Vrai si tout ce passe OK.</returns>
        private bool setBlob(object clePrimaire, string nomRubriqueBlob, object data)
        {
            // Every failure, including the missing database and the failed write, ends as false.
            try
            {
                Dictionary<string, object> htc = new Dictionary<string, object>();
                //paramètres
                htc.Add("@file", data);
                htc.Add("@id", clePrimaire);

                using (BRINOREL clSQLRequete = getObjetSQLPourEcritures(cnx))
                {
                    string sQuery;

                    if (cnx is BRIDATOBddJetCnx) {
                        sQuery = "UPDATE " + shema.sNomTable + " SET " + nomRubriqueBlob.ToUpper() + "=@file" + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                    } else {
                        string snombase = clSQLRequete.GetNomBaseActive();
                        if (string.IsNullOrEmpty(snombase)) {
                            throw new BRIDATOException("Aucune base de données sélectionnée");
                        }
                        sQuery = "UPDATE " + snombase + "." + shema.sNomTable + " SET " + nomRubriqueBlob.ToUpper() + "=@file" + " WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=@id";
                    }

                    //Execution de la requete
                    if (!clSQLRequete.ExecModifierBlob(sQuery, htc))
                    {
                        throw new BRIDATOException("Erreur sur la modification du blob");
                    }
                    if (bLogRequete)
                        //replication
                        cnx.getObjectSynchro().SyncBlob(sQuery,BRIDATOSync.BRIDATOSyncTypeRq.REQ_UPDATE, shema, clePrimaire);
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        protected void delBlob(Int64 clePrimaire)
        {
            try
            {
                using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
                {
                    // This deletes the whole row, not just the blob. Any exception is caught and
                    // ignored.
                    string sRequete = string.Format("DELETE FROM {0} WHERE {1}={2}",
                                        shema.sNomTable, shema.rubriqueClePrimaire.sNomRubrique, clePrimaire);
                    clSQLRequete.ExecClose(sRequete);
                    if (bLogRequete)
                        //replication
                        cnx.getObjectSynchro().SyncBlob(sRequete,BRIDATOSync.BRIDATOSyncTypeRq.REQ_DELETE, shema, clePrimaire);
                }
            }
            catch
            {
            }
        }

        protected void delBlob(Int64 clePrimaire, string nomRubriqueBlob)
        {
            try
            {
                using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
                {
                    // This sets the blob column to NULL and keeps the row. Any exception is caught
                    // and ignored.
                    string sRequete = string.Format("UPDATE {0} SET {1}=NULL WHERE {2}={3}",
                        shema.sNomTable, nomRubriqueBlob.ToUpper(), shema.rubriqueClePrimaire.sNomRubrique, clePrimaire);
                    clSQLRequete.ExecClose(sRequete);
                    if (bLogRequete)
                        //replication
                        cnx.getObjectSynchro().SyncBlob(sRequete,BRIDATOSync.BRIDATOSyncTypeRq.REQ_DELETE, shema, clePrimaire);
                }
            }
            catch
            {
            }
        }

        protected void delBlob(string clePrimaire, string nomRubriqueBlob)
        {
            try
            {
                using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
                {
                    // String keys are quoted and a null key becomes an empty string, whereas the
                    // numeric overloads write the key directly.
                    string sRequete = "UPDATE " + shema.sNomTable + " SET " + nomRubriqueBlob.ToUpper() + "=NULL WHERE " + shema.rubriqueClePrimaire.sNomRubrique + "=" + outilSQL.Quote(clePrimaire ?? string.Empty);
                    clSQLRequete.ExecClose(sRequete);
                    if (bLogRequete)
                        //replication
                        cnx.getObjectSynchro().SyncBlob(sRequete,BRIDATOSync.BRIDATOSyncTypeRq.REQ_DELETE, shema, clePrimaire);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Procedure permettant d'executer une commande SQL
        ///Attention pas de gestion de la réplication actuellement remarquez, dans la version
        ///des classes Connexion: se réferer au message id REQ_NOMADE
        /// </summary>
        /// <param name="commandeSQL"></param>

        protected void ExecuteCommandSQL(string commandeSQL)
        {
            using (BRINOREL clSQLExecute = getObjetSQLPourEcritures(cnx))
            {
                //Execution de la requete
                clSQLExecute.ExecClose(commandeSQL);
            }
        }

        protected object[][] ExecuteFunctionSQL(string snomfunction, object[] parametre = null)
        {
            List<object[]> listeResultat = new List<object[]>();
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                string sRequete = cnx.construitRequeteFonction(snomfunction, parametre);
                //Execution de la requete
                if (clSQLRequete.Exec(sRequete))
                {
                    while (clSQLRequete.Suivant())
                    {
                        listeResultat.Add(clSQLRequete.Colonnes(clSQLRequete.getNbColonnes()));
                    }
                }
            }
            return listeResultat.ToArray();
        }

        protected object[][] ExecuteProcedureSQL(string snomprocedure, object[] parametre = null)
        {
            List<object[]> listeResultat = new List<object[]>();
            using (BRINOREL clSQLRequete = getObjetSQLPourLectures(cnx))
            {
                string sRequete = cnx.construitRequeteProcedure(snomprocedure, parametre);
                //Execution de la requete
                if (clSQLRequete.Exec(sRequete))
                {
                    while (clSQLRequete.Suivant())
                    {
                        listeResultat.Add(clSQLRequete.Colonnes(clSQLRequete.getNbColonnes()));
                    }
                }
            }
            return listeResultat.ToArray();
        }

        protected string getEngine()
        {
            return cnx.getEngine(shema.sNomTable);
        }

        protected bool Exists()
        {
            return cnx.tableexiste(this.getNomTable());
        }

        #region "Evenement SQL"

        /// <summary>
        /// Récupère le checksum de la table.
        /// </summary>
        internal string getChecksum()
        {

            string scheck = "";
           
         using(BRINOREL clSQLRequete=getObjetSQLPourLectures(cnx))
            {
                string sRequete = "Checksum table " + shema.sNomTable; 
                if (clSQLRequete.Exec(sRequete))
                {
                    while (clSQLRequete.Suivant())
                    {
                       // Only the last row's second column is kept; an empty string means no row
                       // came back.
                       scheck=clSQLRequete.Col(1);
                    }
                }
            }
            return scheck;
        }

        protected void prepareblob(string stable)
        {
            BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.Requete, "Verification/Creation de la table " + stable);

            // When the table is missing it is created from this table's model. The schema then
            // points at that name, upper-cased, for every later query of this instance.
            if ((!cnx.tableexiste(stable)))
            {
                if ((!cnx.creetabledepuismodele(this.shema.sNomTable, stable)))
                {
                    throw new BRIDATOException("Erreur lors de la création de la table " + stable);
                }
            }
            this.shema._sNomTable = stable.ToUpper();
        }
        /// <summary>
        /// Permet de désactiver les nomades pour 
        /// un simple update
        /// </summary>
        internal void desactiveLogRequete()
        {
            // Replication logging stays off for this instance until activeLogRequete is called.
            _bLogRequeteSiNomade = false;
        }
        /// <summary>
        /// Permet de réactiver les nomades
        /// après un simple update
        /// </summary>
        internal void activeLogRequete()
        {
            _bLogRequeteSiNomade = true;
        }
        #endregion
        #region ObjetSql
        private BRINOREL getObjetSQLPourLectures(BRIDATOBddCnx cnxAUtiliser)
        {
            // Read and write objects differ only in the events they hook, which decide how each
            // request is logged. Callers dispose them with using.
            BRINOREL clsql = new BRINOREL(cnxAUtiliser);
            clsql.eveSQLRqEnvoi += new BRINOREL.SQLRqEnvoi(requeteLectureEnvoi);
            clsql.eveSQLRqEnvoye += new BRINOREL.SQLRqEnvoye(requeteLectureEnvoye);
            return clsql;
        }
        private BRINOREL getObjetSQLPourEcritures(BRIDATOBddCnx cnxAUtiliser)
        {
            BRINOREL clsql = new BRINOREL(cnxAUtiliser);
            clsql.eveSQLRqEnvoi += new BRINOREL.SQLRqEnvoi(requeteEcritureEnvoi);
            clsql.eveSQLRqEnvoye += new BRINOREL.SQLRqEnvoye(requeteEcritureEnvoye);
            return clsql;
        }
        #endregion

        /// <summary>
        /// fonction permettant de récupérer la valeur stockée soit dans la clé SType soit dans la clé Callback de la classe d'association
        /// si la dernière clé est non présente il retourn null
        /// </summary>
        /// <param name="enregistrement"></param>
        /// <param name="schemaAUtiliser"></param>
        /// <param name="cnxAUtiliser"></param>
        private void remplieValeursCleEtrangereEntite(BRIDATOEnr enregistrement, BRIDATOAttributTableBdd schemaAUtiliser, BRIDATOBddCnx cnxAUtiliser)
        {
            // The join value is stored on the shared linked schema, not on the record. It
            // therefore reflects the last record passed through here.
            foreach (BRIDATOAttributTableBdd tableEncours in schemaAUtiliser.tabTables)
            {
                BRIDATOEnr enregistrementassocieEncours = (BRIDATOEnr)tableEncours.conditionJointure.property.GetValue(enregistrement);
                if (enregistrementassocieEncours != null)
                {
                    //evaluation du caractère existant ou non

                    if (enregistrementassocieEncours.gestionEnr != null)
                    {
                        object oclekeyAssocie = tableEncours.rubriqueClePrimaire.property.GetValue(enregistrementassocieEncours);
                        // A linked record that has gestion must come from the database. It is then
                        // added to the linked cache if missing, and its key becomes the join
                        // value. A linked record not from the database makes this throw.
                        if (enregistrementassocieEncours.gestionEnr.bFromBDD)
                        {
                            if (oclekeyAssocie != null)
                            {
                                if (!tableEncours.enregistrements.ContainsKey(oclekeyAssocie.ToString()))
                                {
                                    tableEncours.enregistrements.Add(oclekeyAssocie.ToString(), enregistrementassocieEncours);
                                }
                                tableEncours.conditionJointure.sValeurJointure = oclekeyAssocie.ToString();
                            }
                        }
                        else
                        {
                            throw new BRIDATOException("La cle " + oclekeyAssocie + " n'existe pas dans la table " + tableEncours.conditionJointure.tableLie.sNomTable);
                        }
                    }
                    else
                    {
                        // A linked record without gestion is used by its key alone and is not
                        // added to the cache.
                        object oclekeyAssocie = tableEncours.rubriqueClePrimaire.property.GetValue(enregistrementassocieEncours);
                        if (oclekeyAssocie != null)
                            tableEncours.conditionJointure.sValeurJointure = oclekeyAssocie.ToString();
                    }
                }
                else
                {
                    //W le paramètre est null
                    tableEncours.conditionJointure.sValeurJointure = null;
                }
                //nouvelle table figé.
                if (enregistrement.gestionEnr != null)
                {
                    // The join value is also copied into each modified foreign key of the record
                    // that names the same local and linked columns.
                    foreach (BRIDATOAttributCleExterneBdd att in enregistrement.gestionEnr.tabClesExternesModifies)
                    {
                        if ((tableEncours.conditionJointure.sNomRubriqueLocal == schemaAUtiliser.replaceTable(att.sNomRubriqueLocal))
                            && (tableEncours.conditionJointure.sNomRubriqueTableLie == tableEncours.replaceTable(att.sNomRubriqueTableLie)))
                        {
                            att.sValeurJointure = tableEncours.conditionJointure.sValeurJointure;
                            att.tableLocal = tableEncours.conditionJointure.tableLocal;
                            att.tableLie = tableEncours.conditionJointure.tableLie;
                        }
                    }
                }
            }
        }
    }
}
