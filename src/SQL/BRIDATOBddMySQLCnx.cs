/*
 * Wraps one MySqlConnector connection for the BRIDATO database layer. It resolves a "host" or
 * "host:port" string, builds a pooled connection string, opens the connection and maps MySQL error
 * numbers to the nested exception types. Almost every other operation opens a BRIDATOBddMySQL
 * query object bound to this instance, so it runs over the single mySQlCnx field and needs a
 * successful Connect first. Many of them first call isConnecte, which pings the server, and return
 * 0, "" or false when that fails. Server variables are cached per instance, and schema versions in
 * a static dictionary shared by all instances. Most helpers swallow errors, while connection,
 * table creation and table copy failures surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BRIDATO.SQL;
using BRIDATO.Util;
using BRIDATO.Log;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;

using MySqlConnector;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Derives from BRIDATOBddCnx and fills its protected_* fields and err_DernierMsgErreur, so the
    /// base class sees the server, database, user and last error of the latest connection attempt.
    /// </summary>
    public class BRIDATOBddMySQLCnx : BRIDATOBddCnx
    {
        /// <summary>Exception custom MySQL</summary>
        public class BRIDATOMySQLException : BRIDATOException
        {
            /// <summary>
            /// Holds the MySQL error number that led to the failure, or 0 when the failure came
            /// from name resolution rather than from the server.
            /// </summary>
            public int CodeErreurSQL = 0;

            /// <summary>
            /// The error number defaults to 0, so callers that pass none get the same value as a
            /// resolution failure.
            /// </summary>
            public BRIDATOMySQLException(string psMessage, int codeErreurSQL = 0) : base(psMessage)
            {
                this.CodeErreurSQL = codeErreurSQL;
            }
        }        

        /// <summary>Exception dédiée au problème d'authentification.</summary>
        public class BRIDATOMySQLAuthentificationException : BRIDATOMySQLException
        {
            public BRIDATOMySQLAuthentificationException(string psMessage, int codeErreurSQL = 0) : base(psMessage, codeErreurSQL) { }
        }

        /// <summary>
        /// Thrown by the private Connect for error 1040, so callers can catch a saturated server
        /// apart from other connection failures.
        /// </summary>
        public class BRIDATOMySQLTooManyConnectionsException : BRIDATOMySQLException
        {
            public BRIDATOMySQLTooManyConnectionsException(string psMessage, int codeErreurSQL = 0) : base(psMessage, codeErreurSQL) { }
        }

        /// <summary>Exception dédiée au problème de disponbilité du serveur SQL</summary>
        public class BRIDATOMySQLServeurIndisponible : BRIDATOMySQLException
        {
            /// <summary>
            /// Thrown for errors 2003 and 1042, the two cases whose log and message describe the
            /// server as unavailable or unreachable rather than misconfigured.
            /// </summary>
            public BRIDATOMySQLServeurIndisponible(string psMessage, int codeErreurSQL = 0) : base(psMessage, codeErreurSQL) { }
        }

        /// <summary>Représentation d'un serveur MySQL. Permet de définir l'hôte et le port au sein du serveur.</summary>
        public class MySQLServeur
        {
            /// <summary>
            /// Once filled by getIPPort, this holds the IPv4 address returned by
            /// ACDDNS.GetIpv4ByName, not the name the caller passed.
            /// </summary>
            public string host;
            /// <summary>
            /// getIPPort sets this to 3306 unless the input string carries an explicit port after a
            /// colon.
            /// </summary>
            public int port;

            /// <summary>Génération d'une représentation textuelle au format host:port.</summary>
            public override string ToString()
            {
                return $"{host}:{port}";
            }
        }

        /// <summary>
        /// The static constructor runs once, before the first instance is created or any static
        /// member such as getIPPort is used, so the resolver setup happens before any connection
        /// work in this class.
        /// </summary>
        static BRIDATOBddMySQLCnx()
        {
            BRIDATOAssemblyResolver.Initialiser();
        }

        #region Connexion

        /// <summary>
        /// The single ADO.NET connection shared by every query object this class creates. It is
        /// null until the first Connect, and each public Connect replaces it with a new object.
        /// </summary>
        [NonSerialized]
        [CLSCompliant(false)]
        // Pour utiliser les fonctions ADO NET
        public MySqlConnection mySQlCnx;
#pragma warning disable IDE1006 // Styles de nommage
        /// <summary>
        /// Gérer ou non la reconnexion automatique
        /// </summary>
        public bool bgereReconnection = false;
#pragma warning restore IDE1006 // Styles de nommage

        #endregion

        #region "Membre prives"

        /// <summary>
        /// Dictionnaire contenant la liste des variables MySQL et valeurs, mise à jour lors du 1er appel
        /// </summary>
        private Dictionary<string, string> variables;

        #endregion

        #region "Propriétés"
        /// <summary>Activation de l'autorisation des variables utilisateurs</summary>
        public bool AllowUserVariables { get; set; }
        #endregion

        #region "Méthodes"

        /// <summary>
        /// Connexion MySQL, lecture de la base automatique
        /// </summary>
        /// <param name="psUser">Nom de login</param>
        /// <param name="psPass">Mot de passe</param>
        /// <param name="psServeur">Serveur</param>
        /// <param name="psBase">Base</param>
        /// <returns></returns>
        public virtual bool Connect(string psUser, string psPass, string psServeur, string psBase)
        {
            // The previous connection is closed before mySQlCnx is replaced by a new object
            // further down.
            if (isConnecte())
            {
                Deconnect();
            }

            BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Debut connexion MySQL");

            // Clearing the last error here means that after a failure err_DernierMsgErreur
            // describes this attempt only.
            err_DernierMsgErreur = "";

            //'On force en minuscule le login mysql. 
            string sUser = psUser.ToLower();
            // Both the login and the password are lowercased. creerUtilisateur lowercases them the
            // same way, so accounts it creates match what is sent here.
            string sPass = psPass.ToLower();

            // Tolérance ADMIN/TEST
            if (sUser == "admin")
            {
                // Only the exact lowercase result "admin" is mapped, so "Admin" and "ADMIN" also
                // become root. creerUtilisateur applies the same rule.
                sUser = "root";
            }

            MySQLServeur serveur;
            // getIPPort raises BRIDATOException for a bad port or an empty host, and those pass
            // through unchanged. Only a SocketException from name resolution is rewrapped below,
            // with error code 0.
            try
            {
                serveur = getIPPort(psServeur);
                // Keeps the name as typed, minus a literal ":3306". For example "db1:3306" becomes
                // "db1", while "db1:3307" is left unchanged.
                protected_nomserveur = psServeur.Replace(":3306", "");
                // The resolved address, not the name, becomes the Server of the connection string,
                // so the driver never does its own lookup.
                protected_ipserveur = serveur.host;
            }
            catch (SocketException rex)
            {
                throw new BRIDATOMySQLException(string.Format("Résolution du nom du serveur SQL impossible ({0})", rex.Message), 0);
            }

            // Surcharger les propriétés avec les paramètres de connexion si nécessaire
            MySqlConnectionStringBuilder zBuilder = new MySqlConnectionStringBuilder()
            {
                Server = protected_ipserveur,
                UserID = sUser,
                Password = sPass,
                Database = psBase,
                Port = (uint)serveur.port,
                ConvertZeroDateTime = true,
                Pooling = true,
                AllowUserVariables = AllowUserVariables
            };

            // Chaine de connexion sans pass
            string connSansPass = string.Format("Server={0};Port={1};Used ID={2};Database={3}",
                zBuilder.Server,
                zBuilder.Port,
                zBuilder.UserID,
                zBuilder.Database);
            // The logged string is built by hand from the builder's fields, so the password never
            // reaches the log.
            BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Chaine de connexion MySQL : " + connSansPass);


            // The private Connect either returns true or throws, so the connection fields below
            // are updated only after Open has succeeded.
            if (Connect(zBuilder.ConnectionString, true))
            {
                protected_database = psBase;
                protected_host = serveur.host;
                protected_user = sUser;
                protected_port = serveur.port;
                return true;
            }
            return false;
        }

        /// <summary>
        /// When pbnew is true, a fresh MySqlConnection is built from connStr. When it is false, the
        /// existing mySQlCnx is reopened with its own connection string and connStr is ignored,
        /// which is why Reconnect can pass "". Every failure ends in an exception.
        /// </summary>
        private bool Connect(string connStr, bool pbnew = true)
        {
            if (pbnew)
            {
                mySQlCnx = new MySqlConnection(connStr);
            }

            try
            {
                // After Open succeeds, getIdConnection pings the server and runs SELECT
                // CONNECTION_ID() on this same connection, so the logged id is this session's id.
                mySQlCnx.Open();
                // Récupère l'ID de la session MySQL, important pour la libération des variables Lock_CSR
                BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, string.Format("MYSQL : ID de connexion MySQL : {0}", getIdConnection()));
            }

            catch (MySqlException mex)
            {
                // Starts from the outer error number and replaces it with the inner exception's
                // number when the inner exception is also a MySqlException.
                int erreur = mex.Number;
                if (mex.InnerException != null)
                {
                    MySqlException mexInterne = mex.InnerException as MySqlException;
                    if (mexInterne != null)
                        erreur = mexInterne.Number;
                }

                // The driver's original text is kept here, because every exception thrown below
                // carries a fixed French message instead.
                err_DernierMsgErreur = mex.Message;
                // Each case throws, so nothing falls through to the return. 1049 maps to the base
                // type, 2003 and 1042 to ServeurIndisponible, 2005 to the base type, 1040 to
                // TooManyConnections, 1044 and 1045 to Authentification, and any other number to
                // the base type with the number in its message.
                switch (erreur)
                {
                    case 1049:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : Base inexistante : " + mex.Message);
                        throw new BRIDATOMySQLException("Connexion impossible, base inexistante, vérifier le nom de la base.", erreur);

                    case 2003:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : impossible de se connecter : " + mex.Message);
                        throw new BRIDATOMySQLServeurIndisponible("Connexion impossible, le serveur de base de données est momentanément indisponible.", erreur);

                    case 1042:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : impossible de se connecter : " + mex.Message);
                        throw new BRIDATOMySQLServeurIndisponible("Connexion impossible, le serveur de base de données est momentanément injoignable.", erreur);

                    case 2005:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : impossible de se connecter : " + mex.Message);
                        throw new BRIDATOMySQLException("Connexion impossible, vérifier le nom du serveur et vos paramètres réseau.", erreur);

                    case 1040:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : TooManyConnections : " + mex.Message);
                        throw new BRIDATOMySQLTooManyConnectionsException($"Connexion impossible, trop de connexions sur le serveur de base de données.", erreur);

                    case 1045:
                    case 1044:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : User/Password Invalide : " + mex.Message);
                        throw new BRIDATOMySQLAuthentificationException("Connexion impossible, authentification invalide.", erreur);

                    default:
                        BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "MYSQL : Connexion MySQL Ko : " + mex.Message);
                        throw new BRIDATOMySQLException($"Connexion impossible au serveur de base de données, erreur : {erreur}", erreur);
                }
            }
            catch (Exception e)
            {
                // Handles any non-MySqlException from Open or from the id logging. Exceptions
                // thrown by the MySqlException handler above are not caught here, because sibling
                // catch clauses never see each other's throws.
                err_DernierMsgErreur = e.Message;
                throw new BRIDATOException("Erreur de connexion au serveur de base de données", err_DernierMsgErreur);
            }

            return true;
        }

        /// <summary>
        /// Déconnexion MySQL
        /// </summary>
        /// <returns></returns>
        public virtual void Deconnect()
        {
            // Returns without doing anything when no connection was ever made or it is already
            // closed. A second call, such as Dispose followed by the finalizer, therefore has no
            // effect.
            if (mySQlCnx == null || mySQlCnx.State == ConnectionState.Closed)
            {
                return;
            }
            try
            {
                // With Pooling=true in the connection string, Close returns the physical
                // connection to the pool rather than ending the server session.
                mySQlCnx.Close();
            }
            catch (Exception e)
            {
                // Close errors are only logged and printed to the console, so Deconnect never
                // throws. Dispose and the finalizer rely on this.
                BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, string.Format("Déconnexion MySQL Ko : {0}", e));

                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Si la connexion n'est plus connectée, on execute une connexion
        /// </summary>
        public override void Reconnect()
        {
            // Does nothing unless bgereReconnection was set to true. Otherwise it reopens the same
            // mySQlCnx object with its original connection string, and a failure raises the same
            // mapped exceptions as the first Connect.
            if (bgereReconnection)
            {
                if (!isConnecte())
                {
                    // Reconnection
                    Connect("", false);
                }
            }
        }

        /// <summary>
        /// Retourne si la cle Id de la table est azUUID ou type double autoincrement.
        /// </summary>
        /// <returns>La cle Id est azUUID</returns>
        public override bool isAzUUID(BRIDATOAttributTableBdd shema, object champClePrimaire)
        {
            // Returns false for every table and key, so callers of this connection always take the
            // non-azUUID path.
            return false;
        }

        /// <summary>Récupération de l'hôte et le port (par défaut à 3306) à partir d'une chaîne</summary>
        /// <param name="serveur">Le serveur au format host ou host:port</param>
        /// <returns>l'objet MySQLServeur</returns>
        public static MySQLServeur getIPPort(string serveur)
        {
            // Définition du port par défaut
            MySQLServeur serveurMySQL;
            serveurMySQL = new MySQLServeur();
            // 3306 is kept whenever the input has no colon.
            serveurMySQL.port = 3306;

            // Récupération du port
            if (serveur.Contains(":"))
            {
                // Droite is given the number of characters after the first colon. For "db1:3307"
                // (length 8, colon at 3) that is 8-3-1 = 4, giving "3307". "db1:" passes 0
                // characters and "db1:33:x" passes "33:x", and both fail TryParse and throw.
                if (!int.TryParse(BRIDATOChaine.Droite(serveur, Math.Max(serveur.Length - serveur.IndexOf(":") - 1, 0)), out serveurMySQL.port))
                {
                    throw new BRIDATOException($"Le format du port du serveur SQL est invalide");
                }
                // Keeps the part before the colon, so ":3307" leaves an empty host that the next
                // check rejects.
                serveur = BRIDATOChaine.Gauche(serveur, serveur.IndexOf(":"));
            }

            // Vérifier si le serveur n'est pas vide
            if (string.IsNullOrWhiteSpace(serveur))
            {
                // An empty or whitespace host is rejected before any DNS lookup is attempted.
                throw new BRIDATOException($"Le nom du serveur SQL est invalide");
            }

            // Résolution de l'IP (si nécessaire)
            serveurMySQL.host = ACDDNS.GetIpv4ByName(serveur);

            return serveurMySQL;
        }

        /// <summary>
        /// Test d'accessibilité du serveur MySQL
        /// </summary>
        /// <param name="hoteEtPort">le dns/ nom du serveur ainsi que le port (au format hote:port). Si le port est absent, la valeur par défaut 3306 est utilisée.</param>
        /// <returns>serveur disponible</returns>
        public static bool isAccessible(string hoteEtPort)
        {
            // Récupère l'ip et le port si besoin.
            MySQLServeur serveurMySQL = getIPPort(hoteEtPort);

            // Vérifie l'accessibité
            return BRIDATOTcp.ServeurEstJoignable(serveurMySQL.host, serveurMySQL.port, 20000);
        }

        /// <summary>
        /// Teste si la connexion est active
        /// </summary>
        /// <returns>connection ouverte</returns>
        public bool isConnecte()
        {
            // The connection counts as connected only if Ping succeeds and the state is Open. Ping
            // is a server round trip, and many methods here call this first, so each such call
            // costs one round trip.
            bool retour = false;

            if (mySQlCnx != null)
            {
                try
                {
                    // A failed or throwing Ping reports false instead of propagating, so a lost
                    // server gives false here rather than an exception.
                    if (!mySQlCnx.Ping()) { return false; }
                }
                catch
                {
                    return false;
                }
                retour = mySQlCnx.State == ConnectionState.Open;
            }

            return retour;
        }

        private void initialiseVariables()
        {
            // The cache is rebuilt from scratch on each call, so values set elsewhere are replaced
            // by what the server reports now.
            variables = new Dictionary<string, string>();
            BRIDATOBddMySQL zQuery = new BRIDATOBddMySQL(this);
            if (zQuery.Exec("show variables;"))
            {
                while (zQuery.Suivant())
                {
                    // Both names and values are lowercased. For example, a variable named
                    // "Version" is stored under "version" with its value lowercased too.
                    variables.Add(zQuery.Col(0).ToLower(), zQuery.Col(1).ToLower());
                }
            }
        }

        /// <summary>
        /// The lookup is case-insensitive. A name missing from the cache triggers a full SHOW
        /// VARIABLES reload on every call, and "" is returned if the name is still absent
        /// afterwards.
        /// </summary>
        public override string getVariable(string nomvariable)
        {
            string sValeur = "";
            if (variables == null || !variables.ContainsKey(nomvariable.ToLower()))
            {
                initialiseVariables();
            }

            if (variables.ContainsKey(nomvariable.ToLower()))
            {
                sValeur = variables[nomvariable.ToLower()];
            }

            return sValeur;

        }

        public override void setVariable(string nomvariable, string valeur)
        {
            using (BRIDATOBddMySQL zQuery = new BRIDATOBddMySQL(this))
            {
                zQuery.ExecClose("set @@" + nomvariable + "=" + valeur + ";");
            }
            // The cache is loaded only if it has never been loaded. Because the SET already ran, a
            // fresh load already contains the new value.
            if (variables == null)
            {
                initialiseVariables();
            }

            if (variables.ContainsKey(nomvariable.ToLower()))
            {
                // Stores valeur exactly as passed, not lowercased, unlike the values loaded by
                // initialiseVariables.
                variables[nomvariable.ToLower()] = valeur;
            }
            else
            {
                variables.Add(nomvariable.ToLower(), valeur);
            }
        }

        /// <summary> Récupère l'ID de la session MySQL, important pour la libération des variables Lock_CSR</summary>
        public Int64 getIdConnection()
        {
            // Returns 0 when the ping fails or the query throws. Otherwise it returns the value of
            // the last row read, which is the single row of CONNECTION_ID().
            Int64 retour = 0;
            if (!isConnecte()) { return 0; }
            try
            {
                using (BRIDATOBddMySQL query = new BRIDATOBddMySQL(this))
                {
                    if (query.Exec("SELECT CONNECTION_ID();"))
                    {
                        while (query.Suivant())
                        {
                            retour = Convert.ToInt64(query.Col(0));
                        }
                    }
                }
            }
            catch { }
            return retour;
        }

        /// <summary>
        /// Invalidation de la connexion actuelle.
        /// </summary>
        ~BRIDATOBddMySQLCnx()
        {
            // Relies on Deconnect's null and closed-state guard and its catch-all, so finalization
            // neither throws nor repeats a close.
            Deconnect();
        }

        /// <summary>Libération des ressources.</summary>
        public override void Dispose()
        {
            // Only closes the connection and keeps mySQlCnx, so Reconnect can still reopen this
            // instance later.
            this.Deconnect();
        }

        /// <summary> Suppression des tables de backup resynchronisation</summary>
        internal override void supprimetableBck()
        {
            if (!isConnecte()) { return; }
            try
            {
                using (BRIDATOBddMySQL zQuery = new BRIDATOBddMySQL(this))
                {
                    // In the LIKE pattern, "\\_" escapes the underscore, so it matches only names
                    // ending in the literal "_bck" rather than any character followed by "bck".
                    if (zQuery.Exec("show tables like '%\\_bck';"))
                    {
                        // All names are read into a list before any DROP, so the SHOW TABLES
                        // result is fully consumed before zQuery is reused for the drops.
                        List<string> tables = new List<string>();
                        while (zQuery.Suivant())
                        {
                            tables.Add(zQuery.Col(0));
                        }
                        foreach (string table in tables)
                        {
                            zQuery.ExecClose("drop table " + table + ";");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary> Locker une table</summary>
        internal override void locktable(TableLock[] locks)
        {
            try
            {
                // Two locks, {clients, alias c, write} and {ventes, no alias, read}, build "LOCK
                // TABLES clients AS c WRITE ,ventes READ," before the trailing comma is cut. An
                // empty array leaves "LOCK TABLES", which fails silently.
                string sQuery = "LOCK TABLES ";
                foreach (TableLock lck in locks)
                {
                    sQuery += lck.snomTable + (string.IsNullOrEmpty(lck.snomAlias) ? "" : (" AS " + lck.snomAlias)) + (lck.write ? " WRITE " : " READ") + ",";
                }
                sQuery = sQuery.Substring(0, sQuery.Length - 1);
                using (BRIDATOBddMySQL szlquery = new BRIDATOBddMySQL(this))
                {
                    // In MySQL, LOCK TABLES first releases any table locks the session already
                    // holds, so each call replaces the previous set. Errors are swallowed and the
                    // caller gets no signal.
                    szlquery.ExecClose(sQuery);
                }
            }
            catch
            { }
        }

        /// <summary> Locker une table</summary>
        internal override void unlocktable(TableLock[] unlocks)
        {
            try
            {
                using (BRIDATOBddMySQL szlquery = new BRIDATOBddMySQL(this))
                {
                    // The unlocks argument is not read. UNLOCK TABLES releases every table lock
                    // held by this session at once.
                    szlquery.ExecClose("UNLOCK TABLES ");
                }
            }
            catch
            { }
        }

        /// <summary> Récupération de l'engine de table</summary>
        internal override string getEngine(string psnomtable)
        {
            if (!isConnecte()) { return ""; }
            try
            {
                using (BRIDATOBddMySQL zQuery = new BRIDATOBddMySQL(this))
                {
                    // The schema is this connection's database property and both names go through
                    // BRIDATOChaineSQL.Quote. Only the first row read is returned.
                    if (zQuery.Exec("SELECT ENGINE FROM information_schema.`TABLES` where table_schema= " + new BRIDATOChaineSQL(this).Quote(database) + " and table_name=" + new BRIDATOChaineSQL(this).Quote(psnomtable) + ";"))
                    {
                        zQuery.Suivant();
                        return zQuery.Col(0);
                    }
                }
            }
            catch
            { }
            return "";
        }

        /// <summary> Changement d'engine sur la table</summary>
        internal override bool setEngine(string psnomtable, string sengine)
        {
            if (!isConnecte()) { return false; }
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Reports true once the ALTER ran without an exception. Any failure, including
                    // the ping check, yields false.
                    szlQuery.ExecClose("ALTER TABLE " + psnomtable + " ENGINE=" + sengine );
                }
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>Renommage d'une table</summary>
        internal override bool renameTable(string tablesource, string tabledestination)
        {
            if (!isConnecte()) { return false; }
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // The destination is dropped first so the rename never meets an existing
                    // table. If the rename then fails, the old destination is already gone and
                    // false is returned.
                    szlQuery.ExecClose("DROP TABLE IF EXISTS " + tabledestination + ";");
                    szlQuery.ExecClose("ALTER TABLE " + tablesource + " RENAME " + tabledestination + ";");
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Génération requête Create table</summary>
        internal override bool genererequeteCreatetable(string snomtable, BRIDATODescriptionModele.rubrique[] tabrubrique, BRIDATODescriptionModele.index[] tabindex = null, BRIDATODescriptionModele.option[] taboption = null)
        {
            if (!isConnecte()) { return false; }
            string szReq = "";
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Columns {id "INT", nom "VARCHAR(20)"} give "CREATE TABLE t (id INT ,nom
                    // VARCHAR(20) ," and the check below turns the final comma into ")". Items
                    // with an empty definition are skipped.
                    szReq = "CREATE TABLE " + snomtable + " (";
                    foreach (BRIDATODescriptionModele.rubrique srub in tabrubrique)
                    {
                        if (!string.IsNullOrEmpty(srub.definition))
                        {
                            szReq = szReq + srub.nom + " " + srub.definition + " ,";
                        }
                    }
                    if (tabindex != null)
                    {
                        foreach (BRIDATODescriptionModele.index sIndex in tabindex)
                        {
                            if (!string.IsNullOrEmpty(sIndex.definition))
                            {
                                szReq = szReq + " " + sIndex.definition + " ,";
                            }
                        }
                    }
                    //remplacer normalement la dernière virgule, pas les supprimées...
                    if (szReq.Substring(szReq.Length - 1, 1) == ",")
                    {
                        szReq = szReq.Substring(0, szReq.Length - 1) + ")";
                    }

                    if (taboption != null)
                    {
                        foreach (BRIDATODescriptionModele.option opt in taboption)
                        {
                            if (!string.IsNullOrEmpty(opt.valeur))
                            {
                                // Each option with a value is appended after the closing
                                // parenthesis, for example " ENGINE = InnoDB", before the final
                                // semicolon.
                                szReq = szReq + " " + opt.nom + " = " + opt.valeur;
                            }
                        }
                    }

                    szReq += ";";

                    szlQuery.ExecClose(szReq);
                }
                return true;
            }
            catch (Exception e)
            {
                // Unlike most helpers here, a failure is rethrown with the table name and the
                // driver message. A lost ping returns false without an exception.
                throw new BRIDATOException("Erreur lors de la création de la table " + snomtable + ".\r\n" + e.Message);
            }
        }

        /// <summary> 
        /// Copie de donnée d'un table à une autre (rubrique obligatoire pour le champs id)
        /// </summary>
        internal override bool copietable(string tablesource, string tabledestination, string[] tabrubrique)
        {
            try
            {
                string sNomRub, sReq;
                // An empty column list copies every column by position, and here a failure returns
                // false instead of throwing.
                if (tabrubrique.Length == 0)
                {
                    try
                    {
                        // INSERT IGNORE skips rows that would break a unique key, so rows already
                        // present in the destination are left as they are.
                        sReq = "INSERT IGNORE INTO " + tabledestination + " SELECT * FROM " + tablesource;

                        using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                        {
                            szlQuery.ExecClose(sReq);
                        }
                    }
                    catch
                    { return false; }
                    return true;
                }

                sNomRub = string.Empty;
                foreach (string srub in tabrubrique)
                {
                    sNomRub = sNomRub + srub + ",";
                }
                sNomRub = sNomRub.Substring(0, sNomRub.Length - 1);

                // With {"id","nom"} this becomes "INSERT IGNORE INTO dst (id,nom) SELECT id,nom
                // FROM src", naming the same columns on both sides.
                sReq = "INSERT IGNORE INTO " + tabledestination + " (" + sNomRub + ") SELECT " + sNomRub + " FROM " + tablesource;

                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    szlQuery.ExecClose(sReq);
                }
                return true;
            }
            catch (Exception e)
            {
                throw new BRIDATOException("Erreur lors de la copie de la table " + tablesource + " vers la table " + tabledestination + ".\r\n" + e.Message);
            }
        }

        /// <summary> Récupération de la taill de la rubrique
        /// </summary>
        internal override string getSizeRubrique(string sRubrique)
        {
            // Returns SQL text, not a value. "nom" becomes "length(nom)", which MySQL evaluates as
            // a length in bytes.
            return "length(" + sRubrique + ")";
        }

        internal override string getNow()
        {
            // Returns SQL text, so the time comes from the database server when the query runs.
            return "now()";
        }

        /// <summary>
        /// The dictionary is created on first access and is static, so every instance shares one
        /// cache keyed by server IP and database name. Entries are only ever added or overwritten.
        /// </summary>
        private static ConcurrentDictionary<(string IpServeur, string Nombase), int> VersionsBases => _versionsBases ??= new ConcurrentDictionary<(string IpServeur, string nombase), int>();
        private static ConcurrentDictionary<(string IpServeur, string Nombase), int> _versionsBases;
        public override int RecupererVersionBase(bool rafraichir = false)
        {
            // A cached version is returned without touching the connection. Passing
            // rafraichir=true forces a fresh query.
            if (!rafraichir && VersionsBases.TryGetValue((ipserveur, database), out var versionBase))
            {
                return versionBase;
            }

            if (!isConnecte())
            {
                // Returns 0 when not connected, the same value as when no row exists or parsing
                // fails, so 0 means the version is unknown.
                return 0;
            }

            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    BRIDATOLog.Log("VERSION BASE : Récupération de la version de la base " + database);
                    string Requete = @"SELECT PAR_VAL FROM parametre WHERE par_section='VERSION' AND par_entree='VERSION_BASE' LIMIT 1;";
                    if (szlQuery.Exec(Requete) && szlQuery.Suivant())
                    {
                        // A non-numeric PAR_VAL throws here, is logged by the catch, and returns 0
                        // without being cached.
                        int dbVersion = Convert.ToInt32(szlQuery.Col(0));
                        VersionsBases.AddOrUpdate((ipserveur, database), dbVersion, (_n, __) => dbVersion);
                        return dbVersion;
                    }
                }
            }
            catch (Exception e)
            {
                BRIDATOLog.Log("VERSION BASE : La récupération de la version de la base a provoqué une exception : " + e.Message);
            }

            return 0;
        }

        /// <summary> 
        /// Contrôle de validité d'un mot pour une requete sql (pour les requête où on insert pas sous forme de param)
        /// des ' et des " sont ajoutés
        /// pour des noms de rubrique il vaut mieux se limiter à 36 caractére Alpha Numérique 
        /// </summary>
        public override string valideCharacteres(string psMot)
        {
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again. For example it's becomes it''s and a"b becomes a\"b. The result
            // is not wrapped in quotes.
            return psMot.Replace("\\", "\\\\").Replace("'", "''").Replace(@"""", @"\""").Replace("\0", "\\0").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\b", "\\b").Replace("\t", "\\t");
        }

        /// <summary> Teste si la table existe</summary>
        internal override bool tableexiste(string nomtable)
        {
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Existence is inferred from the SELECT running without an exception, so any
                    // error, such as missing rights or a dropped connection, also yields false.
                    szlQuery.ExecClose("SELECT 1 from " + nomtable + " LIMIT 1;");
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary> Teste si le champ exite dans la table</summary>
        internal override bool champexiste(string nomtable, string champ)
        {
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Uses the same rule as tableexiste: a query error of any kind on the column
                    // or the table gives false.
                    szlQuery.ExecClose("SELECT " + champ + " from " + nomtable + " LIMIT 1;");
                }
                return true;
            }
            catch
            { }
            return false;
        }

        /// <summary> Test si l'index existe</summary>
        internal override bool indexexiste(string nomtable, string index, string NomBase)
        {
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Returns true when SHOW INDEX yields at least one row for that key name. The
                    // index name is quoted, and the table name is inserted as is.
                    if (szlQuery.Exec("SHOW INDEX from " + nomtable + " WHERE Key_name = " + new BRIDATOChaineSQL(this).Quote(index) + ";"))
                    {
                        if (szlQuery.Suivant())
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            { }
            return false;
        }

        /// <summary> Script de vidage de la table</summary>
        internal override bool ViderTable(string nomtable)
        {
            try
            {
                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // TRUNCATE empties the table. True means only that the statement raised no
                    // exception.
                    szlQuery.ExecClose("TRUNCATE " + nomtable + ";");
                }
                return true;
            }
            catch
            { }
            return false;
        }

        /// <summary> Création de la table à partir du modèle</summary>
        internal override bool creetabledepuismodele(string tablesource, string tabledestination)
        {
            try
            {
                string Requete = "";

                using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
                {
                    // Column 1 of SHOW CREATE TABLE holds the full DDL. The loop keeps the last
                    // row, and there is one row for a single table.
                    if (szlQuery.Exec("SHOW CREATE TABLE " + tablesource))
                    {
                        while (szlQuery.Suivant())
                        {
                            Requete = szlQuery.Col(1);
                        }
                    }

                    if (!string.IsNullOrEmpty(Requete))
                    {
                        // Replaces the backticked source name in the header, ignoring case.
                        // Regex.Escape keeps characters like '.' literal, and the evaluator lambda
                        // stops a '$' in the destination from being read as a substitution. For
                        // example "CREATE TABLE `clients` (" becomes "CREATE TABLE clients_bck (".
                        Requete = Regex.Replace(Requete, "CREATE TABLE `" + Regex.Escape(tablesource) + "`", m => "CREATE TABLE " + tabledestination, RegexOptions.IgnoreCase);
                        szlQuery.ExecClose(Requete);
                        return true;
                    }
                }
            }
            catch
            { }
            return false;
        }

        public override DateTime getDateHeureServer()
        {
            // The client's local time is returned if the query yields no row. Exceptions from the
            // query are not caught here.
            DateTime retour = DateTime.Now;
            using (BRIDATOBddMySQL szlQuery = new BRIDATOBddMySQL(this))
            {
                // In numeric context, CURDATE()+0 gives YYYYMMDD and CURTIME()+0 gives HHMMSS,
                // possibly followed by a fractional part.
                if (szlQuery.Exec("Select CURDATE() + 0 , CURTIME() + 0;"))
                {
                    while (szlQuery.Suivant())
                    {
                        string scurdate = szlQuery.Col(0);
                        string scurtime = szlQuery.Col(1);

                        // Drops any fractional part, then pads the leading zeros the numeric form
                        // loses. For 09:05:07 the value 90507 becomes "090507", giving
                        // "AAAAMMJJ"+"HHMMSS".
                        scurtime = scurtime.Split('.')[0];
                        while (scurtime.Length < 6)
                        {
                            scurtime = "0" + scurtime;
                        }
                        retour = BRIDATODate.DateChaineVersDateTime(scurdate + scurtime, BRIDATODate.Format.AAAAMMJJHHMMSS);
                    }
                }
            }
            return retour;
        }

        #region "Utilisateur"

        /// <summary>
        /// Créer un utilisateur et lui accorder tous les droits (requiert l'utilisation d'un compte ayant les droits de création)
        /// </summary>
        /// <param name="login">Login de l'utilisateur</param>
        /// <param name="spass">Mot de passe de l'utilisateur</param>
        public void creerUtilisateur(string login, string spass)
        {
            // Only a blank login is rejected. The password is lowercased with no check, so a null
            // password throws at the ToLower call.
            if (string.IsNullOrWhiteSpace(login))
            {
                throw new BRIDATOException("Impossible de créer un utilisateur vide!");
            }
            // Tolérance ADMIN/TEST
            string sUser = (login.ToUpper() == "ADMIN" ? "root" : login.ToLower());
            string sPass = spass.ToLower();

            // Keeps the text before the first '-' of the server version, so "5.7.44-log" becomes
            // 5.7.44. A value that is not a dotted number makes the Version constructor throw.
            Version sVersionMySql = new Version(getVariable("version").Split('-')[0]);
            // Servers at or above this version also get accounts for the '::1' host in each branch
            // below.
            Version sVersionHost6 = new Version("5.5.0");

            BRIDATOChaineSQL chsql = new BRIDATOChaineSQL(this);

            using (BRIDATOBddMySQL query = new BRIDATOBddMySQL(this))
            {
                if (sUser == "root")
                {
                    // sinon on ne peut plus s'authentifier
                    query.ExecClose("UPDATE mysql.user set password=password(" + chsql.Quote(sPass) + ") where user='root';");

                    query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                    query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                    query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'127.0.0.1' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                    if (sVersionMySql >= sVersionHost6)
                    {
                        query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'::1' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                    }
                }
                else
                {
                    // La version MySQL 10.3 supporte 'if not exists'
                    Version sVersionMySql103 = new Version("10.3.0");
                    // At or above version 10.3.0, IF NOT EXISTS lets the statement run whether or
                    // not the account exists. Below it, mysql.user is queried first and both
                    // accounts are created only when no row is found.
                    if (sVersionMySql >= sVersionMySql103)
                    {
                        query.ExecClose("CREATE USER IF NOT EXISTS " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + ", " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + " ;");
                    }
                    else
                    {
                        if (query.Exec("SELECT 1 FROM mysql.user WHERE user = " + chsql.Quote(sUser) + " LIMIT 1") && !query.Suivant())
                        {
                            query.ExecClose("CREATE USER " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + ", " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + " ;");
                        }
                    }

                    // A login containing "acdsys" gets the same global rights with grant option as
                    // root. Every other login gets USAGE and EXECUTE globally plus the listed
                    // rights on this connection's current database only.
                    if (sUser.IndexOf("acdsys") >= 0)
                    {
                        query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                        query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                        query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'127.0.0.1' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                        if (sVersionMySql >= sVersionHost6)
                        {
                            query.ExecClose("GRANT ALL ON *.* TO " + chsql.Quote(sUser) + "@'::1' IDENTIFIED BY " + chsql.Quote(sPass) + " WITH GRANT OPTION;");
                        }
                    }
                    else
                    {
                        string sbase = database;
                        query.ExecClose("GRANT USAGE,EXECUTE ON *.* TO " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + ", " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + " ;");

                        query.ExecClose("GRANT SELECT, INSERT, UPDATE, DELETE, CREATE TEMPORARY TABLES, LOCK TABLES, CREATE VIEW,  DROP, EXECUTE ON " + sbase + ".* TO " + chsql.Quote(sUser) + "@'localhost' IDENTIFIED BY " + chsql.Quote(sPass) + ";");
                        query.ExecClose("GRANT SELECT, INSERT, UPDATE, DELETE, CREATE TEMPORARY TABLES, LOCK TABLES, CREATE VIEW,  DROP, EXECUTE ON " + sbase + ".* TO " + chsql.Quote(sUser) + "@'%' IDENTIFIED BY " + chsql.Quote(sPass) + ";");
                        query.ExecClose("GRANT SELECT, INSERT, UPDATE, DELETE, CREATE TEMPORARY TABLES, LOCK TABLES, CREATE VIEW,  DROP, EXECUTE ON " + sbase + ".* TO " + chsql.Quote(sUser) + "@'127.0.0.1' IDENTIFIED BY " + chsql.Quote(sPass) + ";");
                        if (sVersionMySql >= sVersionHost6)
                        {
                            query.ExecClose("GRANT SELECT, INSERT, UPDATE, DELETE, CREATE TEMPORARY TABLES, LOCK TABLES, CREATE VIEW,  DROP, EXECUTE ON " + sbase + ".* TO " + chsql.Quote(sUser) + "@'::1' IDENTIFIED BY " + chsql.Quote(sPass) + ";");
                        }
                    }
                }

                // Runs in every branch, so an account that already existed ends up with the given
                // password on each host.
                query.ExecClose("SET PASSWORD FOR " + chsql.Quote(sUser) + "@'127.0.0.1' = PASSWORD(" + chsql.Quote(sPass) + ");");
                query.ExecClose("SET PASSWORD FOR " + chsql.Quote(sUser) + "@'%' = PASSWORD(" + chsql.Quote(sPass) + ");");
                query.ExecClose("SET PASSWORD FOR " + chsql.Quote(sUser) + "@'localhost' = PASSWORD(" + chsql.Quote(sPass) + ");");
                if (sVersionMySql >= sVersionHost6) { query.ExecClose("SET PASSWORD FOR " + chsql.Quote(sUser) + "@'::1' = PASSWORD(" + chsql.Quote(sPass) + ");"); }

                // Reloads the grant tables so the direct mysql.user update and the new accounts
                // apply without a server restart.
                query.ExecClose("flush privileges;");
            }
        }

        public static void SupprimerConnexionsEnAttente()
        {
            // Empties every connection pool of the process, which also affects other instances of
            // this class.
            MySqlConnection.ClearAllPools();
        }

        public void SupprimerConnexionEnAttente()
        {
            if (mySQlCnx != null)
            {
                // Clears only the pool matching this instance's connection string. It does nothing
                // when Connect was never called.
                MySqlConnection.ClearPool(mySQlCnx);
            }
        }

        #endregion
        #endregion
    }
}
