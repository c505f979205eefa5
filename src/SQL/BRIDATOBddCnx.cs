using System;
using System.Linq;
using System.Data;
using BRIDATO.Util;


namespace BRIDATO.SQL
{
    /// <summary>
    /// cnx and enr are not serialized, so both are null after deserialization until set again.
    /// </summary>
    [Serializable]
    public abstract class BRIDATOEntite<T> where T:BRIDATOEnr
    {
        /// <summary>
        /// Connexion utilisé pour enregistrer l'enregistrement enr sur la bases
        /// </summary>
        [NonSerialized] protected BRIDATOBddCnx cnx;
        /// <summary>
        /// Enregistrement sur lequel la classe se base pour enregistrer les modifs 
        /// </summary>
        [NonSerialized]protected T enr;
        /// <summary>
        /// Permet d'accèder à l'enregistrement
        /// converti dans le type demandé
        /// </summary>
        /// <typeparam name="P">Type de conversion</typeparam>
        /// <returns>l'enregistrement</returns>
        public P RecupererEnregistrement<P>()
        {
            // Convert.ChangeType returns enr unchanged only when P is its exact runtime type. A
            // base type or interface throws InvalidCastException unless the record implements
            // IConvertible.
            return (P)Convert.ChangeType(enr, typeof(P));
        }

        /// <summary>
        /// constructeur de la classe
        /// </summary>
        public BRIDATOEntite()
        {
        }

        /// <summary>
        /// constructeur de la classe
        /// </summary>
        /// <param name="enr">Enregistrement lié</param>
        public BRIDATOEntite(T enr)
        {
            this.enr = enr;
        }

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        /// <param name="connexion">Connexion utilisé pour enregistrer l'enregistrement enr sur la bases</param>
        /// <param name="enregistrement">Enregistrement sur lequel la classe se base pour enregistrer les modifs</param>
        public BRIDATOEntite(BRIDATOBddCnx connexion, T enregistrement)
        {
            this.cnx = connexion;
            this.enr = enregistrement;
        }
    }

    /// <summary>
    /// Classe mère des connexions aux bases de données
    /// </summary>
    public abstract class BRIDATOBddCnx : IDisposable
    {
        public string err_DernierMsgErreur;

        #region "gestion des evenement"
        /// <summary>
        /// appel d'evenement pour gérer des log aux niveau du lancement des requêtes
        /// </summary>
        public BRIDATOLogRequete evenementsSQL = new BRIDATOLogRequete();
        #endregion
        #region variable de classe
        protected int protected_iIdServeurMin;
        protected int protected_iIdServeurMax;
        protected string protected_host;
        protected int protected_port;
        protected string protected_nomserveur;
        protected string protected_ipserveur;
        protected string protected_database;
        protected string protected_user;
        #endregion

        #region "implémentation Interface"
        /// <summary>
        /// Récupère une variable d'environnement
        /// </summary>
        /// <param name="nomvariable">nom de la variable</param>
        /// <returns>la valeur de la variable</returns>
        public abstract string getVariable(string nomvariable);
        
        /// <summary>
        /// Définie la valeur d'une variable d'environnement
        /// </summary>
        /// <param name="nomvariable">nom de la variable</param>
        /// <param name="valeur">valeur de la variable</param>
        public abstract void setVariable(string nomvariable, string valeur);
        /// <summary>
        /// supprime les tables de backup
        /// </summary>
        internal abstract void supprimetableBck();
        
        /// <summary>
        /// Verrou des tables pour éviter des intrusions dans les tables lors de la mise a jour pendant les traitements
        /// </summary>
        /// <param name="locks">liste des tables à vérouiller</param>
        internal abstract void locktable(BRIDATOBddCnx.TableLock[] locks);
        /// <summary>
        /// Déverrouille des tables précédemment vérouillé précédemment à l'aide de la méthode lock
        /// </summary>
        /// <param name="unlocks">liste des tables à déverouiller</param>
        internal abstract void unlocktable(BRIDATOBddCnx.TableLock[] unlocks);
        /// <summary>
        /// verrou de classe  permettant de verrouiller une table
        /// </summary>
        internal class TableLock
        {
            /// <summary>
            /// The alias is optional, and write distinguishes a write lock from a read lock.
            /// </summary>
            public string snomTable;//nom de la table
            public string snomAlias;//alias de la table (optionel)
            public bool write;      //true si écriture false si lecture
        }
        /// <summary>
        /// Récupère le nom du mode d'optimisation 
        /// </summary>
        /// <param name="psnomtable">nom de la table</param>
        /// <returns>mode d'optimisation des tables (rq: MyISAM est le modèle non tranactionnel)</returns>
        internal abstract string getEngine(string psnomtable);

        /// <summary>
        /// Modifie le nom du mode d'optimisation 
        /// </summary>
        /// <param name="psnomtable">nom de la table</param>
        /// <param name="engine">mode d'optimisation des tables (rq: MyISAM est le modèle non tranactionnel)</param>
        internal abstract bool setEngine(string psnomtable, string engine);
        /// <summary>
        /// Renomme une table 
        /// </summary>
        /// <param name="tablesource">nom de la table à modifier</param>
        /// <param name="tabledestination">nom de la table à donner</param>
        /// <returns>vrai si renomée</returns>
        internal abstract bool renameTable(string tablesource, string tabledestination);
        /// <summary>
        /// Créé une requête de création de table à partir du schéma d'un ACDenr
        /// </summary>
        /// <param name="snomtable">nom de la table à créer </param>
        /// <param name="tabrubrique">Liste des rubriques à inclure</param>
        /// <param name="tabindex">liste des index pour la table</param>
        /// <param name="taboption">liste des options de crétion à appliquer</param>
        /// <returns>résultat de la création</returns>
        internal abstract bool genererequeteCreatetable(string snomtable, BRIDATODescriptionModele.rubrique[] tabrubrique, BRIDATODescriptionModele.index[] tabindex=null,BRIDATODescriptionModele.option[] taboption=null);
        




        internal abstract bool tableexiste(string nomtable);
        internal abstract bool champexiste(string nomtable, string champ);
        internal abstract bool indexexiste(string nomtable, string index, string nombase);




        ///<summary>
        /// Vide entièrement une table de l enregistrements
        /// /!\ ne prends pas en compte la sécurité sur les enregistrements, il supprime tout
        ///</summary>
        ///<param name="nomtable">descripteur de la table sur laquelle effectuer l'action</param>
        ///<returns>Vrai si la table est videe dedans, faux sinon</returns>
        internal abstract bool ViderTable(string nomtable);
        /// <summary>
        /// permet de crée une table dans la base a partir d'un modele donné
        /// </summary>
        /// <param name="tablesource">table à partir de la quelle le modèle de création va être récupéré</param>
        /// <param name="tabledestination">nom de la table de destination</param>
        /// <returns>vrai si la table est créée</returns>
        internal abstract bool creetabledepuismodele(string tablesource, string tabledestination);

        /// <summary>
        /// créé une copie partielle ou entière d'une table
        /// </summary>
        /// <param name="tablesource">nom de la table à copier entierement</param>
        /// <param name="tabledestination">nom de la table de desination</param>
        /// <param name="tabrubrique">rubriques a lesquelles il faut coper des valeurs</param>
        /// <returns>vrai si la copie a réussi</returns>
        internal abstract bool copietable(string tablesource, string tabledestination, string[] tabrubrique);
        
        /// <summary>
        /// Récupère la taille maximale d'une rubrique
        /// </summary>
        /// <param name="sRubrique">descripteur de la rubrique</param>
        /// <returns>La taille maximale d'une rubrique</returns>
        internal abstract string getSizeRubrique(string sRubrique);

        

       
        
        /// <summary>
        /// Retourne la date et l'heure du serveur MySQL
        /// </summary>
        /// <returns>un tableau avec date et heure</returns>
        internal abstract string getNow();
        /// <summary>
        /// permet de vérifier que la chaine de caractère en paramètre contienne uniquement certain caractère.
        /// </summary>
        /// <param name="psMot">la chaine de caractère à controler</param>
        /// <returns>rien si il n y pas de problème sinon un message</returns>
        public abstract string valideCharacteres(string psMot);
        /// <summary>
        /// Destruction de l'objet
        /// </summary>
        public abstract void Dispose();

        #endregion
        #region "requetes meres"

        /// <summary>
        /// Permet de savoir si la clé primaire passée en paramètre doit sauto incrémenter
        /// </summary>
        /// <param name="valeurchampClePrimaire">la valeur de la clé primaire</param>
        /// <returns>renvoi true ou false</returns>
        public virtual bool isAzUUID(BRIDATOAttributTableBdd shema, object champClePrimaire)
        {
            // Returning true makes every insert replace a non-null primary key with a server
            // identifier.
            return true;
        }

        /// <summary>
        /// Vérifie si Les évènements lors des requêtes doivent être enregistré dans le fichier activé
        /// </summary>
        /// <returns>vrai si les requêtes doivent être enregistrées</returns>
        public virtual bool logRequetes()
        {
            return false;
        }

        /// <summary>
        /// permet de retourner la racine de l'identifiant
        /// </summary>
        /// <returns>identifiant</returns>
        public virtual long getRepId()
        {
            return 0;
        }

        /// <summary>
        /// Permet de récupérer la version de la base de données actuellement sur le serveur
        /// BRIDATO prend en entier pour faciliter les comparaisons
        /// Par convention, liste sous forme : MAJEUR.MINEUR.VERS
        /// L'entier est généré par ce qui suit : VERS + (100 * MINEUR) + (10000 * MAJEUR)
        /// ex : si version bdd : 1.5.0 => (1 * 10000) + (5 * 100) + (0) = 10500
        /// rq : ici on prend en compte que les VERS et MINEUR vont de 0 à 99, 
        /// donc 101 n'est pas possible, il faudra passer en MAJ.MIN+1.0 d'où 201 -> 2.1.0
        /// </summary>
        /// <param name="rafraichir">si true on force la requete, 
        /// si false on récupère la version en cache,le cache est recréé si il n'existe pas
        /// </param>
        /// <returns>version de la base de données</returns>
        public virtual int RecupererVersionBase(bool rafraichir = false)
        {
            // 0 here means no version is known, and the version filters then include every
            // rubrique.
            return 0;
        }
        /// <summary>
        /// permet de savoir si le type est capable de gérer des insert multiple
        /// par défaut il en est capable
        /// </summary>
        /// <returns>true si le type en paramètre sait gérer les insert multiple</returns>
        public virtual bool isMultiInsert()
        {
            // True by default, so callers may use the multi-row insert unless a subclass returns
            // false.
            return true;
        }
        #endregion

        /// <summary>
        /// Permet de retourner l'identifiant de la session à conserver du côté web
        /// C'est à utilser du côté Web (SERVEUR) Et NON SUR LES CLIENTS
        /// </summary>
        /// <returns>identifiant de la session</returns>
        public virtual string getIdentifiantSessionWeb()
        {
            return "";
        }

        /// <summary>
        /// Lower bound of the identifier range passed to getAZUUID. iIdServeurMax is the upper
        /// bound.
        /// </summary>
        public int iIdServeurMin
        {
            get
            {
                return protected_iIdServeurMin;
            }
        }

        public int iIdServeurMax
        {
            get
            {
                return protected_iIdServeurMax;
            }
        }

        public string host
        {
            get { return protected_host; }
        }

        public int port
        {
            get { return protected_port; }
        }

        public string nomserveur
        {
            get { return protected_nomserveur; }
        }

        public string ipserveur
        {
            get { return protected_ipserveur; }
        }

        public string database
        {
            get { return protected_database; }
        }

        /// <summary>
        /// Retourne le nom du profil à configurer pour le logiciel
        /// </summary>
        public virtual string IdentifiantBase
        {
            get;
        }
        /// <summary>
        /// Permet de générer un identifiant de base
        /// </summary>
        /// <returns>id base</returns>
        public virtual string GenererIdentifiantBase()
        {
            // The parts are joined without separator. For example, host "srv", port 3306 and
            // database "compta" give "srv3306compta", provided ValiderNomRepertoire leaves "srv"
            // unchanged.
            return $"{BRIDATOChaine.ValiderNomRepertoire(host)}{port}{database}";
        }
        public string user
        {
            get { return protected_user; }
        }

        /// <summary>
        /// NON UTILS: tentative de recup la date de la base de donnée pour ne pas avoirs de
        /// date incohérnte en réseau (surtout avec les attributs de style ajoutedate etc..)
        /// </summary>
        /// <returns>la date et l'heure locale</returns>
        public virtual DateTime getDateHeureServer()
        {
            // Returns the local machine's clock, not the server's.
            return DateTime.Now;
        }

        /// <summary>
        /// Permet de d'établir la connexion
        /// </summary>
        public virtual void Reconnect()
        {

        }
/// <summary>
/// Construit la requête Insert à partir des informations présentes dans l'enregistrement
/// </summary>
/// <param name="enregistrement">l'enregistrement</param>
/// <param name="shemaAUtiliser">le schema de l'enregistrement à utiliser pour créer la requete</param>
/// <returns>La requête permettant d'insérer l'enregistrement en base de données</returns>
        internal virtual string construitRequeteInsert(BRIDATOEnr enregistrement, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            string req = "INSERT INTO " + shemaAUtiliser.sNomTable + " (";
            string reqRub = "";
            string reqVal = "";

            foreach (BRIDATOAttributRubriqueBdd rubV in shemaAUtiliser.tabRubrique)
            {
                // A version of 0 means the base version is unknown, and then every rubrique is
                // written. Otherwise only rubriques whose VersionBase is at or below the base
                // version are written. For example, with base 1.5.0 (10500) a rubrique tagged
                // 10600 is skipped. The same rule is applied everywhere a column list is built, so
                // column and value lists stay aligned.
                if((this.RecupererVersionBase()==0)||(rubV.VersionBase <= this.RecupererVersionBase()))
                {
                    object valeur = rubV.property.GetValue(enregistrement);
                    // A default applies only while the rubrique has not been modified on the
                    // record. The default is converted to the field type, except for BRINORELConst
                    // values and DateTime fields, which are left as they are so that
                    // getValeurPourRq can render them.
                    if (rubV.haveDefaultValue && !enregistrement.gestionEnr.isRubriqueModifiee(rubV.sNomRubrique))
                    {
                        valeur = rubV.ValeurSQL;
                        if (!(rubV.ValeurSQL is BRIDATOAttributRubriqueBdd.BRINORELConst))
                        {
                            if (!(rubV.property.FieldType == typeof(DateTime)))//blocage du changetype sur les date
                            {
                                if (!(rubV.property.FieldType == typeof(DateTime?)))//blocage du changetype sur les date
                                {
                                    valeur = Convert.ChangeType(valeur, rubV.property.FieldType);
                                }
                            }
                        }
                    }
                    // A null value is written as a quoted empty string rather than SQL null. It
                    // also bypasses the primary key handling below, so a null key is never
                    // replaced.
                    if (valeur == null)
                        valeur = "";
                    else
                    {
                        if (rubV == shemaAUtiliser.rubriqueClePrimaire)
                        {
                            // isAzUUID returns true in this class, so every non-null key is
                            // replaced unless a subclass overrides it. Building the query
                            // therefore consumes an identifier from the server.
                            if (isAzUUID(shemaAUtiliser, valeur))
                            {
                                //récupère la valeur auto incrémentée 
                                valeur = getAzUUID(shemaAUtiliser.sNomTable);
                                // getAzUUID returns a long, and the value is converted to the
                                // key's field type. An int key throws OverflowException once the
                                // identifier passes int.MaxValue.
                                valeur = Convert.ChangeType(valeur, shemaAUtiliser.rubriqueClePrimaire.property.FieldType);

                                // The new key is written back onto the record, so after building
                                // the query the caller holds the identifier that will be inserted.
                                rubV.property.SetValue(enregistrement, valeur);
                            }
                        }
                    }
                        reqRub += rubV.sNomRubrique + ",";
                    reqVal += getValeurPourRq(valeur) + ",";
                }
            }

            foreach (BRIDATOAttributTableBdd schemaTable in shemaAUtiliser.tabTables)
            {
                BRIDATOAttributCleExterneBdd condExt = schemaTable.conditionJointure;
                if ((this.RecupererVersionBase() == 0) || (condExt.VersionBase <= this.RecupererVersionBase()))
                {
                    string nomRubrique;
                    // Strips a table prefix, so "t.idClient" becomes "idClient". A dot at position
                    // 0 is not stripped because IndexOf must be greater than 0.
                    if (condExt.sNomRubriqueLocal.IndexOf(".") > 0)
                        nomRubrique = condExt.sNomRubriqueLocal.Substring(condExt.sNomRubriqueLocal.IndexOf(".") + 1);
                    else
                        nomRubrique = condExt.sNomRubriqueLocal;
                    reqRub += nomRubrique + ",";
                    // Uses whatever sValeurJointure the key already holds. Unlike the multi-row
                    // form, this value is not refreshed from the linked record.
                    reqVal += getvalueClefExt(condExt) + ",";
                }
            }

            // Removes the trailing comma from both lists. With no column at all, Length-1 is -1
            // and Substring throws.
            req += reqRub.Substring(0, reqRub.Length-1) + ") VALUES (" + reqVal.Substring(0, reqVal.Length-1) + ")";

            return req;
        }
/// <summary>
/// Construit la requête Insert à partir des informations présentes dans chaque enregistrement du tableau
/// </summary>
/// <param name="enregistrement">les enregistrement</param>
/// <param name="shemaAUtiliser">le schema de l'enregistrement à utiliser pour créer la requete</param>
/// <returns>La requête permettant d'insérer les enregistrements en base de données</returns>
        internal virtual string construitRequeteInsert(BRIDATOEnr[] enregistrements, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            // The column list is built once, and then one value tuple is added per record. Both
            // passes use the same version filter, written as a skip in the second loop, so every
            // tuple matches the column order. The output looks like "INSERT INTO t (a,b) VALUES
            // (1,2),(3,4)".
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            var builder = new System.Text.StringBuilder("INSERT INTO " + shemaAUtiliser.sNomTable + " (");
            string reqRub = "";
            string reqVal = "";

            foreach (BRIDATOAttributRubriqueBdd rubV in shemaAUtiliser.tabRubrique)
            {
                if ((this.RecupererVersionBase() == 0) || (rubV.VersionBase <= this.RecupererVersionBase()))
                {
                    reqRub += rubV.sNomRubrique + ",";
                }
            }

            foreach (BRIDATOAttributTableBdd schemaTable in shemaAUtiliser.tabTables)
            {
                BRIDATOAttributCleExterneBdd condExt = schemaTable.conditionJointure;
                if ((this.RecupererVersionBase() == 0) || (condExt.VersionBase <= this.RecupererVersionBase()))
                {
                    string nomRubrique;
                    if (condExt.sNomRubriqueLocal.IndexOf(".") > 0)
                        nomRubrique = condExt.sNomRubriqueLocal.Substring(condExt.sNomRubriqueLocal.IndexOf(".") + 1);
                    else
                        nomRubrique = condExt.sNomRubriqueLocal;
                    reqRub += nomRubrique + ",";
                }
            }

            builder.Append(reqRub.Substring(0, reqRub.Length - 1) + ") VALUES ");

            
                foreach (BRIDATOEnr enregistrement in enregistrements)
            {
                reqVal = "";
                foreach (BRIDATOAttributRubriqueBdd rubV in shemaAUtiliser.tabRubrique)
                {
                    if ((this.RecupererVersionBase() != 0) && (rubV.VersionBase > this.RecupererVersionBase()))
                        continue;
                    object valeur = rubV.property.GetValue(enregistrement);
                    if (rubV.haveDefaultValue&&!enregistrement.gestionEnr.isRubriqueModifiee(rubV.sNomRubrique))
                    {
                        valeur = rubV.ValeurSQL;
                        if(!(rubV.ValeurSQL is BRIDATOAttributRubriqueBdd.BRINORELConst) && rubV.property.FieldType != typeof(DateTime) && rubV.property.FieldType != typeof(DateTime?))//blocage du changetype sur les date
                        valeur = Convert.ChangeType(valeur, rubV.property.FieldType);
                    }
                    if (valeur != null)
                    {
                        if (rubV == shemaAUtiliser.rubriqueClePrimaire)
                        {
                            if (isAzUUID(shemaAUtiliser, valeur))
                            {
                                //récupère la valeur auto incrémentée 
                                valeur = getAzUUID(shemaAUtiliser.sNomTable);
                                valeur = Convert.ChangeType(valeur, shemaAUtiliser.rubriqueClePrimaire.property.FieldType);

                                rubV.property.SetValue(enregistrement, valeur);
                            }
                        }
                        reqVal += getValeurPourRq(valeur) + ",";
                    }
                    else
                        reqVal += chs.Quote("") + ",";
                }

                foreach (BRIDATOAttributTableBdd schemaTable in shemaAUtiliser.tabTables)
                {
                    BRIDATOAttributCleExterneBdd condExt = schemaTable.conditionJointure;
                    if ((this.RecupererVersionBase() != 0) && (condExt.VersionBase > this.RecupererVersionBase()))
                        continue;
                    object valeur = null;
                    // The foreign key value is read from the linked record's own primary key, and
                    // an unset link becomes an empty value.
                    BRIDATOEnr enregistrementIn = (BRIDATOEnr)schemaTable.conditionJointure.property.GetValue(enregistrement);
                    if (enregistrementIn != null)
                        valeur = schemaTable.rubriqueClePrimaire.property.GetValue(enregistrementIn);
                    if (valeur == null)
                        valeur = "";
                    // The shared key descriptor is overwritten for each record so that
                    // getvalueClefExt reads this record's value. The descriptor keeps the last
                    // record's value afterwards.
                    condExt.sValeurJointure = valeur.ToString();
                    reqVal += getvalueClefExt(condExt) + ",";
                }
                    builder.Append("("+reqVal.Substring(0, reqVal.Length - 1) + "),");
                }

            // Drops the comma after the last tuple. With an empty array it drops the space after
            // VALUES instead.
            return builder.ToString(0,builder.Length-1);
        }
/// <summary>
/// Construit la requête Update à partir des informations présentes dans la bd
/// </summary>
/// <param name="champs">la rubrique set</param>
/// <param name="valeur">la valeur set</param>
/// <param name="condition">la condition where</param>
/// <param name="shemaAUtiliser">le schema à utiliser</param>
/// <param name="securites">les settings de sécurité a ajouter</param>
/// <returns>La requête permettant de faire un Update sur la bd</returns>
        internal virtual string construitRequeteUpdate(string champs, string valeur, string condition, BRIDATOAttributTableBdd shemaAUtiliser, IACDAttributSecurite[] securites=null)
        {
            string req = "UPDATE " + shemaAUtiliser.sNomTable + " AS " + shemaAUtiliser.sNomAlias;
            //traitement des variables de sécurité
            string whereSecurite = "";        
            if (securites != null && securites.Length > 0)
            {
                foreach (IACDAttributSecurite security in securites)
                {
                    // Security joins are placed between the aliased table and SET, so the
                    // statement becomes a multi-table update.
                    req += security.getJointureSecurite(this,shemaAUtiliser) + " ";
                    // Each security's where part is joined with AND, and blank parts are skipped
                    // so that no dangling AND is produced.
                    if (whereSecurite.Trim()=="")
                        whereSecurite = security.getWhereSecurite(this, shemaAUtiliser);
                    else if (security.getWhereSecurite(this, shemaAUtiliser).Trim() != "")
                        whereSecurite += " AND " + security.getWhereSecurite(this, shemaAUtiliser);
                }
            }
            req += " SET " + champs + " = " + valeur;
            var condUsed = condition;
            // An empty condition becomes "1", so the statement always has a WHERE clause to which
            // the security part can be added with AND.
            if (string.IsNullOrEmpty(condUsed))
                condUsed = "1";
            if (!string.IsNullOrEmpty(whereSecurite))
                condUsed += " AND " + whereSecurite;
            req += " WHERE " + transformeNomTableEnAlias(shemaAUtiliser, condUsed); ;
            return req;
        }
/// <summary>
/// Construit une requête de type Update à partir des informations contenu dans l'enregistrement
/// </summary>
/// <param name="enregistrement">l'enregistrement</param>
/// <param name="shemaAUtiliser">le schema à utiliser pour construire la requête</param>
/// <returns>La requête permettant de faire un update</returns>
        internal virtual string construitRequeteUpdate(BRIDATOEnr enregistrement, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            string req = "UPDATE " + shemaAUtiliser.sNomTable + " SET ";

            string reqModifs = "";
            // Only rubriques and foreign keys flagged as modified are written. With nothing
            // modified, the list is empty and the Substring below throws.
            foreach (BRIDATOAttributRubriqueBdd rubV in enregistrement.gestionEnr.tabRubriquesModifies)
            {
                if ((this.RecupererVersionBase() == 0) || (rubV.VersionBase <= this.RecupererVersionBase()))
                {
                    object valeur = rubV.property.GetValue(enregistrement);

                    string rubriqueAModifier;
                    // A null value takes the rubrique's default if it has one, and a quoted empty
                    // string otherwise.
                    if (valeur != null)
                        rubriqueAModifier = getValeurPourRq(valeur);
                    else if (rubV.haveDefaultValue)
                        rubriqueAModifier = getValeurPourRq(rubV.ValeurSQL);
                    else
                        rubriqueAModifier = chs.Quote("");

                    reqModifs += rubV.sNomRubrique + "=" + rubriqueAModifier + ",";
                }
            }

            foreach (BRIDATOAttributCleExterneBdd condExt in enregistrement.gestionEnr.tabClesExternesModifies)
            {
                if ((this.RecupererVersionBase() == 0) || (condExt.VersionBase <= this.RecupererVersionBase()))
                {
                    reqModifs += condExt.sNomRubriqueLocal + "=" + getvalueClefExt(condExt) + ",";
                }
            }

            req += reqModifs.Substring(0, reqModifs.Length - 1);

            // The row is matched by table name and primary key. String keys are quoted and other
            // types are written as text, so a null key makes ToString throw.
            req += " WHERE " + shemaAUtiliser.sNomTable + "." + shemaAUtiliser.rubriqueClePrimaire.sNomRubrique + "=";
            if (shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(string))
                req += chs.Quote(shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement).ToString());
            else
                req += shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement).ToString();

            return req;
        }

/// <summary>
/// Contruit une requête de type Select Distinct avec les paramètres spécifiés
/// </summary>
/// <param name="shemaAUtiliser">schema à utiliser</param>
/// <param name="listeRubriques">listes des rubriques pr la requete</param>
/// <param name="psCondition">condition</param>
/// <param name="psOrderBy">order by</param>
/// <param name="pbAvecJointures">si jointure</param>
/// <returns>la requête voulue</returns>
        internal virtual string construitRequeteDistinct(BRIDATOAttributTableBdd shemaAUtiliser, string[] listeRubriques, string psCondition = "", string psOrderBy = "", bool pbAvecJointures = false)
        {
            string prequete = "SELECT DISTINCT " + this.calculSelect(shemaAUtiliser, listeRubriques);
            if (pbAvecJointures)
            {
                prequete += BRIDATOBddCnx.construitFromEtJointure(shemaAUtiliser);
            }
            else
            {
                prequete += " FROM " + shemaAUtiliser.sNomTable;
            }
            if (psCondition != "")
            {
                prequete += " WHERE " + BRIDATOBddCnx.transformeNomTableEnAlias(shemaAUtiliser, psCondition);
            }
            if (psOrderBy != "")
            {
                prequete += " ORDER BY " + BRIDATOBddCnx.transformeNomTableEnAlias(shemaAUtiliser, psOrderBy);
            }
            return prequete;
        }

/// <summary>
/// Construit la requête permettant d'effectuer un delete sur l'enregistrement
/// </summary>
/// <param name="enregistrement">l'enregistrement</param>
/// <param name="shemaAUtiliser">le schema permettant de créer la requete</param>
/// <returns>La requête recherchée</returns>
        internal virtual string construitRequeteDelete(BRIDATOEnr enregistrement, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            string req = "DELETE FROM " + shemaAUtiliser.sNomTable + " WHERE ";

            string rubPrimaire = shemaAUtiliser.rubriqueClePrimaire.sNomRubrique;
            object valPrimaire = shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement);

            if (shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(string))
                req += rubPrimaire + "=" + chs.Quote(valPrimaire.ToString());
            else
                req += rubPrimaire + "=" + valPrimaire.ToString();

            return req;
        }

/// <summary>
/// Construit la requête permettant d'effectuer un delete sur les enregistrements
/// </summary>
/// <param name="enregistrements">les enregistrements</param>
/// <param name="shemaAUtiliser">le schema permettant de créer la requete</param>
/// <returns>La requête recherchée</returns>
        internal virtual string construitRequeteDelete(BRIDATOEnr[] enregistrements, BRIDATOAttributTableBdd shemaAUtiliser)
        {
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            string req = "DELETE FROM " + shemaAUtiliser.sNomTable + " WHERE ";

            string rubPrimaire = shemaAUtiliser.rubriqueClePrimaire.sNomRubrique;

            req += rubPrimaire + " in (";

            for (int i = 0; i < enregistrements.Count(); i++)
            {
                var enregistrement = enregistrements[i];
                object valPrimaire = shemaAUtiliser.rubriqueClePrimaire.property.GetValue(enregistrement);
                if (shemaAUtiliser.rubriqueClePrimaire.property.FieldType == typeof(string))
                    req += chs.Quote(valPrimaire.ToString());
                else
                    req += valPrimaire.ToString();
                if (i<enregistrements.Count()-1)
                { req += ","; }
            }

            req += ")";

            return req;
        }

/// <summary>
/// Construit une requête de type Delete en fonction des paramètres donnés
/// </summary>
/// <param name="condition">condition à intégrer a la requête</param>
/// <param name="shemaAUtiliser">le schema à utiliser pour générer la requête</param>
/// <param name="securites">les settings de sécurité à utiliser</param>
/// <returns>La requête permettant de faire un delete</returns>
        internal virtual string construitRequeteDelete(string condition, BRIDATOAttributTableBdd shemaAUtiliser, IACDAttributSecurite[] securites=null)
        {
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            // The "DELETE alias FROM table AS alias" form lets security joins follow the table.
            string req = "DELETE " + shemaAUtiliser.sNomAlias + " FROM " + shemaAUtiliser.sNomTable + " AS " + shemaAUtiliser.sNomAlias;

            string whereSecurite = "";

            if (securites != null && securites.Length > 0)
            {
                foreach (IACDAttributSecurite security in securites)
                {
                    req += security.getJointureSecurite(this, shemaAUtiliser) + " ";
                    if (whereSecurite.Trim() == "")
                        whereSecurite = security.getWhereSecurite(this, shemaAUtiliser);
                    else if (security.getWhereSecurite(this, shemaAUtiliser).Trim() != "")
                        whereSecurite += " AND " + security.getWhereSecurite(this, shemaAUtiliser);
                }
            }

            // Unlike the update, an empty condition is not replaced. Without a condition or a
            // security where part, the WHERE clause is left empty.
            var condUsed = condition;
            if (!string.IsNullOrEmpty(whereSecurite))
                condUsed += (string.IsNullOrEmpty(condUsed) ? "" : " AND ") + whereSecurite;
            req += " WHERE " + transformeNomTableEnAlias(shemaAUtiliser, condUsed);

            return req;
        }

/// <summary>
/// Construit une requête de type Select en fonction des paramètres en entrée
/// </summary>
/// <param name="shemaAUtiliser">schema à utiliser</param>
/// <param name="jointure">condition de jointure</param>
/// <param name="psCondition">condition</param>
/// <param name="psOrderBy">tri</param>
/// <param name="securites">securites à appliquer </param>
/// <param name="psLimit">limite</param>
/// <returns>la requête voulue</returns>
        internal virtual string construitRequeteSelect(BRIDATOAttributTableBdd shemaAUtiliser, string jointure = "", string psCondition = "", string psOrderBy = "", IACDAttributSecurite[] securites = null, string psLimit ="")
        {
            // The leading 0 takes the place of a first column because listeRubriquesTable puts a
            // comma before every column. Readers of the result therefore find the first real
            // rubrique at index 1.
            System.Text.StringBuilder requete = new System.Text.StringBuilder("SELECT 0");
            requete.Append(this.listeRubriquesTable(shemaAUtiliser));
            requete.Append(BRIDATOBddCnx.construitFromEtJointure(shemaAUtiliser, jointure));

            string sSecurite = "";
            if (securites != null && securites.Length > 0)
            {
                foreach (IACDAttributSecurite security in securites)
                {
                    requete.AppendFormat(" {0} ", security.getJointureSecurite(this, shemaAUtiliser));
                    if (sSecurite.Trim() == "")
                        sSecurite = security.getWhereSecurite(this, shemaAUtiliser);
                    else if (security.getWhereSecurite(this, shemaAUtiliser).Trim() != "")
                        sSecurite += " AND " + security.getWhereSecurite(this, shemaAUtiliser);
                }
            }

            if (psCondition != "" || sSecurite.Trim() != "")
            {
                // " AND " is inserted only when both the caller's condition and the security part
                // are present.
                if ((psCondition != "") && (sSecurite.Trim() != ""))
                    sSecurite = " AND " + sSecurite;
                requete.AppendFormat(" WHERE {0}", transformeNomTableEnAlias(shemaAUtiliser, psCondition + sSecurite));
            }

            if (psOrderBy != "")
            {
                requete.AppendFormat(" ORDER BY {0}", transformeNomTableEnAlias(shemaAUtiliser, psOrderBy));

            }
            else if (shemaAUtiliser.rubriqueClePrimaire!=null)//pour ne pas générer d'erreur si chargement par service
            {
                if (shemaAUtiliser.rubriqueClePrimaire.bAvecAliasDeTable)
                    requete.AppendFormat(" ORDER BY {0}.{1}", shemaAUtiliser.sNomAlias, shemaAUtiliser.rubriqueClePrimaire.sNomRubrique);
                else
                    requete.AppendFormat(" ORDER BY {0}", shemaAUtiliser.rubriqueClePrimaire.sNomRubrique);
            }
            if (psLimit != "")
            {
                // The limit clause is appended as given, after the ORDER BY.
                requete.AppendFormat(" {0}", psLimit);
            }

            return requete.ToString();
        }

/// <summary>
/// Construit une requête sous la forme d'une fonction opérateur sur une base de donnée pour obtenir un résultat numérique
/// </summary>
/// <param name="shemaAUtiliser">le schema à utiliser pour créer la requête</param>
/// <param name="psRubrique">le nom de la rubrique sur laquelle on veut appliquer l'opération</param>
/// <param name="psCondition">la condition</param>
/// <param name="psOperateur">l'opérateur à utiliser</param>
/// <returns>La requête permettant de créer une fonction opérateur sur une bd</returns>
        internal virtual string ConstruitRequeteOperation(BRIDATOAttributTableBdd shemaAUtiliser, string psRubrique, string psCondition, string psOperateur)
        {
            return "SELECT " + psOperateur + "(" + psRubrique + ") " + BRIDATOBddCnx.construitFromEtJointure(shemaAUtiliser) + this.calculWhere(shemaAUtiliser, psCondition);
        }
/// <summary>
/// Construit une requête sous la forme d'une fonction opérateur sur une base de donnée pour obtenir un résultat numérique
/// </summary>
/// <param name="shemaAUtiliser">le schema à utiliser pour créer la requête</param>
/// <param name="psRubrique">le nom de la rubrique sur laquelle on veut appliquer l'opération</param>
/// <param name="rubriquesRegroupement">la liste des rubriques de regroupement</param>
/// <param name="psCondition">la condition</param>
/// <param name="psOperateur">l'opérateur à utiliser</param>
/// <returns>La requête permettant de créer une fonction opérateur sur une bd</returns>
        internal virtual string ConstruitRequeteOperation(BRIDATOAttributTableBdd shemaAUtiliser, string psRubrique, string[] rubriquesRegroupement, string psCondition, string psOperateur)
        {
            // The regrouping rubriques are selected, grouped on and sorted on in the same order,
            // followed by the aggregate. The list must not be empty, otherwise the statement
            // starts "SELECT , ".
            return "SELECT " + calculSelect(shemaAUtiliser, rubriquesRegroupement) + ", " + psOperateur + "(" + transformeNomTableEnAlias(shemaAUtiliser, psRubrique) + ") " + BRIDATOBddCnx.construitFromEtJointure(shemaAUtiliser) + this.calculWhere(shemaAUtiliser, psCondition) +
                this.calculGroupBy(shemaAUtiliser, rubriquesRegroupement) + this.calculOrderBy(shemaAUtiliser, rubriquesRegroupement);
        }

/// <summary>
/// Construit une requête de type fonction
/// </summary>
/// <param name="snomfonction">nom de la fonction</param>
/// <param name="parametre">le tableau de paramètre éventuel</param>
/// <returns>La requête permettant d'exécuter un appel de fonction</returns>
        internal virtual string construitRequeteFonction(string snomfonction, object[] parametre)
        {
            string req = "SELECT " + snomfonction + " (";
            // A null parameter array is treated as empty. The trailing comma is cut only if one
            // was added. For example, ("f", {1, 2.5}) gives "SELECT f (1,2.5);" and no parameter
            // gives "SELECT f ();".
            foreach (object cle in parametre ?? new object[0])
            {
                req += getValeurPourRq(cle) + ",";
            }
            req = (req.EndsWith(",") ? req.Substring(0, req.Length - 1) : req) + ");";

            return req;
        }

/// <summary>
/// Construit une requête de type procedure
/// </summary>
/// <param name="snomfonction">nom de la procédure</param>
/// <param name="parametre">le tableau de paramètre éventuel</param>
/// <returns>La requête permettant d'appeler une procédure</returns>
        internal virtual string construitRequeteProcedure(string snomfonction, object[] parametre)
        {
            string req = "CALL " + snomfonction + " (";
            // Same rules as construitRequeteFonction, with CALL. For example, ("p", null) gives
            // "CALL p ();".
            foreach (object cle in parametre ?? new object[0])
            {
                req += getValeurPourRq(cle) + ",";
            }
            req = (req.EndsWith(",") ? req.Substring(0, req.Length - 1) : req) + ");";

            return req;
        }




        #region API ReqConstruction
        // On construit les éléments de la requête  à partir du schéma
        private string calculSelect(BRIDATOAttributTableBdd shemaAUtiliser, string[] rubriquesRegroupement)
        {
            string presult = "";
            foreach (string sel in rubriquesRegroupement)
            {
                if (presult == "")
                    presult = " " + sel;
                else
                    presult = presult + ", " + sel;
            }
            return transformeNomTableEnAlias(shemaAUtiliser, presult);
        }
        // On construit les éléments de la requête en fonction des paramètres
        private string calculOrderBy(BRIDATOAttributTableBdd shemaAUtiliser, string[] rubriquesRegroupement)
        {
            string presult = "";
            foreach (string ord in rubriquesRegroupement)
            {
                if (presult == "")
                    presult = " ORDER BY " + ord;
                else
                    presult = presult + ", " + ord;
            }
            return transformeNomTableEnAlias(shemaAUtiliser, presult);
        }
        // On construit les éléments de la requête en fonction des paramètres
        private string calculGroupBy(BRIDATOAttributTableBdd shemaAUtiliser, string[] rubriquesRegroupement)
        {
            string presult = "";
            foreach (string grp in rubriquesRegroupement)
            {
                if (string.IsNullOrEmpty(presult))
                    presult = " GROUP BY " + grp;
                else
                    presult = presult + ", " + grp;
            }
            return transformeNomTableEnAlias(shemaAUtiliser, presult);
        }
        // On construit les éléments de la requête en fonction des paramètres
        private string calculWhere(BRIDATOAttributTableBdd shemaAUtiliser, string psCondition)
        {
            string presult;
            if (psCondition != "")
                presult = " WHERE " + psCondition;
            else
                presult = "";
            return transformeNomTableEnAlias(shemaAUtiliser, presult);
        }

        // Récupère une string contenant la liste des rubriques en fonction du schéma passé en paramètre
        private string listeRubriquesTable(BRIDATOAttributTableBdd schema)
        {
            System.Text.StringBuilder psql = new System.Text.StringBuilder();
            foreach (var rubrique in schema.tabRubrique)
            {
                if ((this.RecupererVersionBase() == 0) || (rubrique.VersionBase <= this.RecupererVersionBase()))
                {
                    if (rubrique.bAvecAliasDeTable)
                        psql.AppendFormat(",{0}.{1}", schema.sNomAlias, rubrique.sNomRubrique);
                    else
                        psql.AppendFormat(",{0}", rubrique.sNomRubrique);
                }
                else
                {
                    // A rubrique newer than the base version is still selected, as an empty
                    // literal, so that column positions in the result stay the same whatever the
                    // base version.
                    psql.Append(",''");
                }
            }
            if (schema.tabTables != null)
            {
                foreach (BRIDATOAttributTableBdd nextschema in schema.tabTables)
                {
                    psql.Append(this.listeRubriquesTable(nextschema));
                }
            }
            return psql.ToString();
        }

/// <summary>
/// Construit une phrase SQL de where en utilisant les rubriques modifiées de l'enregistrement donné en paramètre
/// </summary>
/// <param name="shemaAUtiliser">schema de la table à utiliser dans le where</param>
/// <param name="enr">enregistrement donnée en entrée</param>
/// <returns>la phrase SQL de condition</returns>
        internal virtual string construitConditionFiltre(BRIDATOAttributTableBdd shemaAUtiliser, BRIDATOEnr enr)
        {
            string psql = "";
            BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
            foreach (BRIDATOAttributRubriqueBdd rubV in shemaAUtiliser.tabRubrique)
            {
                if (enr.gestionEnr.isRubriqueModifiee(rubV.sNomRubrique))
                {
                    if ((RecupererVersionBase() == 0) || (rubV.VersionBase <= RecupererVersionBase()))
                    {
                        if (rubV.bAvecAliasDeTable)
                        {
                            // A value containing % is compared with like, any other value with =.
                            // A null value converts to "", so it never takes the like branch and
                            // is compared with a quoted empty string.
                            if (Convert.ToString(rubV.property.GetValue(enr)).IndexOf('%') >= 0)
                                psql = chs.ajouteCondition(psql, shemaAUtiliser.sNomAlias + "." + rubV.sNomRubrique + " like " + getValeurPourRq(rubV.property.GetValue(enr)), "AND");
                            else
                                psql = chs.ajouteCondition(psql, shemaAUtiliser.sNomAlias + "." + rubV.sNomRubrique + " = " + getValeurPourRq(rubV.property.GetValue(enr) ?? ""), "AND");
                        }
                        else
                        {
                            // Without a table alias, the rubrique name is used as a format string,
                            // so a "{0}" inside it is replaced by the alias.
                            if (Convert.ToString(rubV.property.GetValue(enr)).IndexOf('%') >= 0)
                                psql = chs.ajouteCondition(psql, string.Format(rubV.sNomRubrique, shemaAUtiliser.sNomAlias) + " like " + getValeurPourRq(rubV.property.GetValue(enr)), "AND");
                            else
                                psql = chs.ajouteCondition(psql, string.Format(rubV.sNomRubrique, shemaAUtiliser.sNomAlias) + " = " + getValeurPourRq(rubV.property.GetValue(enr) ?? ""), "AND");
                        }
                    }
                }
            }
            if (shemaAUtiliser.tabTables != null)
            {
                foreach (BRIDATOAttributTableBdd nextschema in shemaAUtiliser.tabTables)
                {
                    // Modified rubriques of linked records are added recursively with AND, and
                    // links left null add nothing.
                    BRIDATOEnr enrFils = (BRIDATOEnr)nextschema.conditionJointure.property.GetValue(enr);
                    if (enrFils != null)
                        psql = chs.ajouteCondition(psql, construitConditionFiltre(nextschema, enrFils), "AND");
                }
            }
            return psql;
        }

/// <summary>
/// Construit une phrase SQL contenant la liste des jointures à utiliser en fonction des jointures dans le schème
/// </summary>
/// <param name="shemaAUtiliser">schéma de la table à utiliser pour la construction de la requête et des jointures</param>
/// <param name="pinbjointure">On utilise cette variable pour connaître le nombre de jointures à utiliser</param>
/// <returns>La partie SQL des jointures</returns>
        private static string listeJointuresTable(BRIDATOAttributTableBdd shemaAUtiliser, ref int pinbjointure)
        {
            string psql = " ";
            if (shemaAUtiliser.tabTables != null)
            {
                foreach (BRIDATOAttributTableBdd nextschema in shemaAUtiliser.tabTables)
                {
                    pinbjointure++;
                    // Each join closes with its own ")" so that construitFromEtJointure can nest
                    // all joins but the last in opening parentheses. Recursion is depth-first, so
                    // a joined table's own joins follow it directly, and pinbjointure counts every
                    // level.
                    psql = psql + nextschema.conditionJointure.getTypeJointure() + nextschema.sNomTable + " as " + nextschema.sNomAlias + " ON " + nextschema.conditionJointure.sConditionJointure + ") ";
                    psql += listeJointuresTable(nextschema, ref pinbjointure);
                }
            }
            return psql;
        }

/// <summary>
/// Construit une phrase SQL contenant la partie FROM de la requête
/// </summary>
/// <param name="shemaAUtiliser">schéma de la table à utiliser pour la construction de la requête et du from</param>
/// <param name="jointure">permet d'ajouter des phrases SQL à la fin du from</param>
/// <returns>la phrase SQL contenant le FROM</returns>
        private static string construitFromEtJointure(BRIDATOAttributTableBdd shemaAUtiliser, string jointure = "")
        {
            int nbjointure = 0;
            System.Text.StringBuilder psql = new System.Text.StringBuilder();
            string jointures = listeJointuresTable(shemaAUtiliser, ref nbjointure);
            // Every join piece ends with ") " and the innermost recursion adds one more " ".
            // Cutting three characters removes the closing parenthesis of the last join. A length
            // of 1 means only the initial " " came back, so there is no join and nothing is cut.
            if (jointures.Length > 1)
                jointures = jointures.Substring(0, jointures.Length - 3);

            psql.Append(" FROM ");

            // Opens one parenthesis fewer than there are joins, because the last join lost its
            // closing parenthesis just above. With two joins the result is " FROM (t1 as a JOIN t2
            // as b ON c1) JOIN t3 as c ON c2", where the join keyword comes from getTypeJointure.
            // With one join there is no parenthesis at all.
            for (int n = 1; n < nbjointure; n++)
                psql.Append("(");

            psql.AppendFormat("{0} as {1}{2}", shemaAUtiliser.sNomTable, shemaAUtiliser.sNomAlias, jointures);

            psql.Append(transformeNomTableEnAlias(shemaAUtiliser, jointure));
            return psql.ToString();
        }

/// <summary>
/// Renomme la table en paramètre par son alias dans une phrase SQL donnée NOTAMENT les jointures
/// </summary>
/// <param name="shemaAUtiliser">schéma de la table à utiliser et contenant le nom de la table et son alias à utiliser dans la requête</param>
/// <param name="p">la phrase SQL où il faut remplacer le nom de la table en paramètre par l'alias</param>
/// <returns>la phrase SQL avec le nom des tables remplacés par l'alias</returns>
        internal static string transformeNomTableEnAlias(BRIDATOAttributTableBdd shemaAUtiliser, string p)
        {
            // The root table is rewritten first, then each joined table depth-first.
            string resultat = shemaAUtiliser.replaceTable(p);
            foreach (BRIDATOAttributTableBdd nextSchema in shemaAUtiliser.tabTables)
            {
                resultat = transformeNomTableEnAlias(nextSchema, resultat);
            }
            return resultat;
        }
        #endregion

        #region API outils
/// <summary>
/// Envoi à l'API le nom de la table pour savoir quelle ID on peut renvoyer, on a un range du pas défini par le serveur ide l'api
/// </summary>
/// <param name="sNomTable">nom de la table</param>
/// <param name="iPasIncrementation">pas d'incrémentation</param>
/// <returns>identifiant attribué</returns>
        /* ******************* Serveur API Auto Incrément ******************* */
        public long getAzUUID(string sNomTable, int iPasIncrementation = 1)
        {
            using (BRINOREL psql = new BRINOREL(this))
            {
                // Each call opens and disposes its own BRINOREL. It passes the server identifier
                // range and the step, so identifiers stay within iIdServeurMin and iIdServeurMax.
                return psql.getAZUUID(sNomTable, iIdServeurMin, iIdServeurMax, iPasIncrementation);
            }
        }
        /* ****************** FIN Serveur API Auto Incrément ***************** */
        #endregion

        public string getValeurPourRq(object oValeur)
        {
            // Null gives an empty string, not the SQL null keyword. BRINORELConst.Null is the way
            // to write null.
            if (oValeur == null)
                return "";

            string psResultat;
            if (oValeur is BRIDATOAttributRubriqueBdd.BRINORELConst)
            {
                switch ((BRIDATOAttributRubriqueBdd.BRINORELConst)oValeur)
                {
                    case BRIDATOAttributRubriqueBdd.BRINORELConst.NOW:
                        // NOW is resolved through getNow, so the date comes from the database
                        // side.
                        psResultat = getNow();
                        break;
                    case BRIDATOAttributRubriqueBdd.BRINORELConst.Null:
                        psResultat = "null";
                        break;
                    default:
                        // Any other constant value throws, so new BRINORELConst members need a
                        // case here.
                        throw new BRIDATOException("Constante BRINOREL non définit.");
                }
            }
            else
            {
                // Invariant culture keeps the dot as decimal separator whatever the local culture,
                // so 1234.5 is written "1234.5" and never "1234,5".
                if (oValeur is double || oValeur is decimal || oValeur is float)
                    psResultat = Convert.ToString(oValeur, System.Globalization.CultureInfo.InvariantCulture);
                else if (oValeur is bool)
                {
                    if ((bool)oValeur)
                        psResultat = "1";
                    else
                        psResultat = "0";
                }
                else if (oValeur is int || oValeur is long)
                    psResultat = oValeur.ToString();
                else if (oValeur is DateTime)
                {
                    BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
                    // Seconds precision only, so milliseconds are dropped. A boxed non-null
                    // DateTime? arrives here as a DateTime.
                    psResultat = chs.Quote(((DateTime)oValeur).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
                    psResultat = chs.Quote(oValeur.ToString());
                }

            }
            return psResultat;
        }
        private string getvalueClefExt(BRIDATOAttributCleExterneBdd maCleExt)
        {
            // Join type 1 is strict, so an empty value is refused with an exception instead of
            // being written.
            if (maCleExt.iTypeJointure == 1 && maCleExt.sValeurJointure == "")
                throw new BRIDATOException("La rubrique " + maCleExt.sNomRubriqueLocal + " est obligatoire. (jointure stricte)");
            else
            {
                string valeur = maCleExt.sValeurJointure;
                string typeValeur = maCleExt.tableLie.rubriqueClePrimaire.property.FieldType.Name;
                // The type is compared by CLR name. An empty numeric key is written as 0, and keys
                // of any other type are quoted.
                if (typeValeur == "Int64" || typeValeur == "Int32"||typeValeur=="Int")
                {
                    return (string.IsNullOrEmpty(valeur)) ? "0" : valeur;
                }
                else
                {
                    BRIDATOChaineSQL chs = new BRIDATOChaineSQL(this);
                    return chs.Quote(valeur);
                }
            }
        }
        internal BRIDATOSync getObjectSynchro()
        {
            // Created on first call and then reused for as long as this connection lives.
            if (_sync == null)
                _sync = new BRIDATOSync(this);
            return _sync;
        }
        private BRIDATOSync _sync;

    }

}
