using System;
using System.Text;
using System.IO;
using System.Linq;
using BRIDATO.SQL;
using BRIDATO.Util;
using System.Reflection;
using BRIDATO.Log;
using System.Collections.Generic;
using System.Globalization;

namespace BRIDATO.SQL
{
    [CLSCompliant(false)]
    public class BRIDATOOutilsMySqlFiltre
    {
        public string nomBase;
        public BRIDATOEnumMode mode;
    }

    [CLSCompliant(false)]
    public class BRIDATOOutilsMySqlFiltreSauvegarde : BRIDATOOutilsMySqlFiltre
    {
        public DirectoryInfo repertoire;
        public string fichierDestination;        
    }

    [CLSCompliant(false)]
    public class BRIDATOOutilsMySqlFiltreRestauration : BRIDATOOutilsMySqlFiltre
    {
        public FileInfo fichier;
    }

    #region classes outils

    /// <summary>
    /// classe mere des outils databases
    /// </summary>
    internal abstract class BRIDATOOutilBDD:IDisposable
    {
        /// <summary>
        /// permet de sauvegarder une base de données MySQL
        /// </summary>
        /// <param name="filtre">le filtre</param>
        /// <returns>vrai si la sauvegarde a réussi</returns>
        public abstract bool Sauvegarde(BRIDATOOutilsMySqlFiltreSauvegarde filtre);
        /// <summary>
        /// Permet de restaurer une base de données MySQl
        /// </summary>
        /// <param name="filtre">le filtre</param>
        /// <returns>vrai si la restauration a réussi</returns>
        public abstract bool Restauration(BRIDATOOutilsMySqlFiltreRestauration filtre);
        /// <summary>
        /// Vérifie l'existence d'une database sur le serveur
        /// </summary>
        /// <param name="sNombase">le nom de la base de données</param>
        /// <returns>vrai si la base existe</returns>
        public abstract bool IsBaseExiste(string sNombase);
        /// <summary>
        /// Permet de supprimer une Database du serveur
        /// </summary>
        /// <param name="sNombase">le nom de la base de données à supprimer</param>
        /// <returns>vrai si la base est supprimée</returns>
        public abstract bool SuppressionBase(string sNombase);
        /// <summary>
        /// mèthode de classe mère implémentant IDisposable
        /// </summary>
        public abstract void Dispose();


    }
    #endregion

    class BRIDATOOutilsMySql : BRIDATOOutilBDD
    {
        // L'utilisateur qui sera crée pour le nom utilisateur !Attention a rajouter le "ACDSYS" pour que l'outil fonctionne correctement !
        public static readonly string NOM_UTILISATEUR_ADMIN = "ADMIN";

        // Initialisation de la connection
        private BRIDATOBddMySQLCnx _cnx;

        // Sauvegarde du mot de passe
        private string _pass;

        // Initialisation du constructeur de outils SQL avec l'utilisateur root login et pass
        public BRIDATOOutilsMySql(string user, string pass, string serveur)
        {
            // Vérifie que le login est ADMIN.
            if (user.ToLower() == "admin" || user.ToLower() == "root")
            {
                // Both "admin" and "root", in any case, connect as the MySQL root account.
                user = "root";
            }
            else if (user.Length >= 6)
            {
                // Any other login must start with "acdsys" in any case. Names shorter than 6
                // characters are rejected below, so Substring never runs past the end.
                if (user.ToLower().Substring(0, 6) != "acdsys")
                    throw new BRIDATOException("Connexion impossible avec l'utilisateur " + user + ". Une connexion ADMIN est necessaire.");
            }
            else
            {
               throw new BRIDATOException("Connexion impossible avec l'utilisateur " + user + ". Une connexion ADMIN est necessaire.");
            }

            _cnx = new BRIDATOBddMySQLCnx();
            _cnx.Connect(user, pass, serveur, "mysql");
            if (_cnx.isConnecte())
            {
                // The password is stored lowercased. That copy is what goes into the tool option
                // files, so backup and restore log in with the lowercased form.
                _pass = pass.ToLower();
            }
            else
                throw new BRIDATOException(_cnx.err_DernierMsgErreur);
        }

        // Echappe une valeur destinée à une chaîne SQL entre apostrophes
        private static string EchapperChaine(string valeur)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. For example O'B\x becomes O\'B\\x. Null stays null.
            return valeur == null ? null : valeur.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Protège un nom de base ou de table dans une requête SQL
        private static string ProtegerIdentifiant(string valeur)
        {
            // A backtick inside the name is doubled: a`b becomes `a``b`. Null gives the empty
            // identifier ``.
            return "`" + (valeur ?? string.Empty).Replace("`", "``") + "`";
        }

        // Protège un argument placé dans un fichier batch
        private static string ProtegerArgument(string valeur)
        {
            // Double quotes are removed, since they cannot be nested inside the quoted argument.
            // Percent signs are doubled so cmd does not expand them as variables. For example
            // 50%"x becomes "50%%x".
            return "\"" + (valeur ?? string.Empty).Replace("\"", string.Empty).Replace("%", "%%") + "\"";
        }

        /// <summary>
        /// Vérifie l'existance d'une base
        /// </summary>
        /// <param name="sNombase">Nom de la base</param>
        /// <returns>VRAI si la base existe</returns>
        public override bool IsBaseExiste(string sNombase)
        {
            try
            {
                using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(_cnx))
                {
                    // LIKE treats _ and % in the name as wildcards, so only the first returned row
                    // is compared exactly below.
                    if (sql.Exec("show DATABASES LIKE '" + EchapperChaine(sNombase) + "'"))
                    {
                        if (sql.Suivant())
                        {
                            // The comparison is against the lowercased requested name. A name the
                            // server returns with uppercase letters is reported as missing.
                            if (sql.Col(0) == sNombase.ToLower())
                            {
                                sql.dataReader.Close();
                                return true;
                            }
                            else
                            {
                                sql.dataReader.Close();
                                return false;
                            }
                        }
                        else
                        {
                            sql.dataReader.Close();
                            return false;
                        }
                    }
                    else
                        return false;
                }
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la détection de l'existance d'une base : " + exc.Message);
            }
        }

        /// <summary>
        /// Suppression d'une base
        /// </summary>
        /// <param name="sNombase">Nom de la base</param>
        /// <returns>VRAI si suppression OK</returns>
        public override bool SuppressionBase(string sNombase)
        {
            return SuppressionBase(sNombase, _cnx);
        }

        /// <summary>
        /// This overload lets a caller drop the base through a connection other than the one this
        /// tool holds.
        /// </summary>
        public bool SuppressionBase(string sNombase, BRIDATOBddMySQLCnx cnx)
        {
            try
            {
                using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(cnx))
                {
                    // IF EXISTS makes dropping a missing base succeed instead of raising an error.
                    if (sql.Exec("DROP DATABASE IF EXISTS " + ProtegerIdentifiant(sNombase)))
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la suppression de la base " + sNombase + " : " + exc.Message);
            }
        }

        /// <summary>
        /// Création d'une base
        /// </summary>
        /// <param name="sNombase">Nom de la base</param>
        /// <returns>VRAI si création OK</returns>
        internal bool CreationBase(string sNombase)
        {
            try
            {
                using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(_cnx))
                {
                    // IF NOT EXISTS leaves an existing base and its tables as they are. A restore
                    // then loads into that base.
                    if (sql.Exec("CREATE DATABASE IF NOT EXISTS " + ProtegerIdentifiant(sNombase)))
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la création de la base " + sNombase + " : " + exc.Message);
            }
        }

        /// <summary>
        /// Writes an option file so the user and password never appear on the tool command line.
        /// true writes the [mysqldump] group and false the [client] group read by mysql.exe. The
        /// GUID name is drawn again until it is unused. The caller must delete the file.
        /// </summary>
        private string CreerFichierSauvRestauration(string user, string pwd, bool Sauv_restaure)
        {
            string bloc = Sauv_restaure ? "mysqldump" : "client";
            string fichierTemp = (Util.BRIDATOFile.getRepertoireTemporaire()) + "\\" + Guid.NewGuid().ToString();
            while (File.Exists(fichierTemp))
                fichierTemp = (Util.BRIDATOFile.getRepertoireTemporaire()) + "\\" + Guid.NewGuid().ToString();
            try
            {
                // UTF-8 without BOM, so the first line of the file is exactly the group header.
                using (StreamWriter writer = new StreamWriter(fichierTemp, false, new UTF8Encoding(false)))
                {
                    writer.WriteLine("[" + bloc + "]");
                    writer.WriteLine("user=" + user);
                    writer.WriteLine("password=\"" + pwd + "\"");
                }
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de création du fichier de configuration de la sauvegarde : Fichier " + fichierTemp + " " + Environment.NewLine + exc.Message);
            }
            return fichierTemp;
        }
        /// <summary>
        /// Sauvegarde en GZIP d'une base
        /// </summary>
        /// <param name="filtre">Paramètres de la sauvegarde</param>
        /// <returns>VRAI si  OK</returns>
        public override bool Sauvegarde(BRIDATOOutilsMySqlFiltreSauvegarde filtre)
        {
            // Empty until the config file is created, so the finally block's File.Exists is false
            // if it never was.
            string fichierConfig = string.Empty;
            FileInfo monfichierInfo = new FileInfo(BRIDATO.Util.BRIDATOFile.getFichierTemporaire(".bat").FullName);
            try
            {
                if (!IsBaseExiste(filtre.nomBase))
                {
                    throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la sauvegarde : La base " + filtre.nomBase + " n'existe pas sur le serveur : " + _cnx.host);
                }

                // With no destination name, the file is named after the base.
                if (string.IsNullOrEmpty(filtre.fichierDestination))
                {
                    filtre.fichierDestination = filtre.nomBase;
                }
             
                string cheminDossier = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string cheminMysqlExe; 
                string cheminGzipExe; 
                string cheminMySqlDumpExe; 

                // Fails before any file is written if one of the three tools is missing. The
                // returned paths are not used; the batch builds its paths from BINDir.
                VerifiePrerequis(cheminDossier, out cheminMysqlExe, out cheminGzipExe, out cheminMySqlDumpExe);

                string sErreur = "";
                string guillemet = "\"";
                string fileName = "";  // chemin complet du fichier sauvegarde
                string BINDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                // CHCP 1252 sets the console code page to match the encoding the batch file is
                // written in. Non-ASCII characters in paths then reach the tools unchanged.
                string batchCommands = "CHCP 1252 " + Environment.NewLine;
                // Création du fichier Temporaire pour pourvoir faire les lancements sans politiques
                fichierConfig = CreerFichierSauvRestauration(_cnx.user, _pass, true);

                batchCommands += guillemet + BINDir + @"\mysqldump.exe" + guillemet;

                // Défini dans une fichier de config le nom d'utilisateur le password et le nom du shema a sauvegarger
                batchCommands += "  --defaults-file=" + guillemet + fichierConfig + guillemet;

                batchCommands += " --host=" + _cnx.host;
                batchCommands += " --port=" + _cnx.port.ToString();

                // Commande d'exportation
                batchCommands += " --skip-opt --add-drop-table --add-locks --create-options -K -e -q  ";
                batchCommands += " --default_character_set=latin1  --max_allowed_packet=2000M";
                batchCommands += " --routines=true " + ProtegerArgument(filtre.nomBase);


                // Si le mode est celui par défaut ou gzip
                if (filtre.mode == default(BRIDATOEnumMode) || filtre.mode == BRIDATOEnumMode._GZIP)
                {
                    fileName = filtre.repertoire + "\\" + filtre.fichierDestination + ".gz";
                    // On pousse la sauvegarde dans le gz
                    batchCommands += " | " + guillemet + BINDir + @"gzip.exe" + guillemet + " -f >" + ProtegerArgument(fileName);
                }

                // Si le mode est dump
                if (filtre.mode == BRIDATOEnumMode._DUMP)
                {
                    fileName = filtre.repertoire + "\\" + filtre.fichierDestination + ".sql";
                    batchCommands += " > " + ProtegerArgument(fileName);
                }
               
                // On crée le fichier Batch qui contiendra la commandes précédement défini
                File.WriteAllText(monfichierInfo.FullName, batchCommands, Encoding.GetEncoding(1252));


                System.Diagnostics.Process ownProcess = new System.Diagnostics.Process();
                ownProcess.StartInfo.UseShellExecute = false;
                ownProcess.StartInfo.WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                ownProcess.StartInfo.RedirectStandardError = true;
                ownProcess.StartInfo.RedirectStandardInput = true;
                ownProcess.StartInfo.RedirectStandardOutput = true;
                ownProcess.StartInfo.CreateNoWindow = true;
                ownProcess.StartInfo.FileName = monfichierInfo.FullName;
                ownProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                ownProcess.Start();
                ownProcess.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // Lines starting with WARNING, in any case, are only logged. Any other
                        // stderr text fails the backup.
                        if (e.Data.Length < 7 || e.Data.Substring(0, 7).ToUpper() != "WARNING")
                            sErreur += e.Data;
                    }
                    BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "Sauvegarde : " + e.Data);
                };
                ownProcess.BeginOutputReadLine();
                ownProcess.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to finish,
                // so sErreur is complete when it is checked.
                ownProcess.WaitForExit();
                if (sErreur != "")
                    throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la sauvegarde : " + sErreur);
                if (fileName.Length == 0)
                    throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la sauvegarde : Fichier " + fileName + " anormalement vide.");
                return true;
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la sauvegarde : " + exc.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the option file holding the password and
                // the batch file do not remain in the temp folder.
                if (File.Exists(fichierConfig))
                    File.Delete(fichierConfig);
                monfichierInfo.Delete();
            }
        }

        ///<summary>
        /// Etape 2 : Restaurations des arches en GZ par SQL
        ///</summary>
        /// <returns>VRAI si restauration correcte</returns>
        public override bool Restauration(BRIDATOOutilsMySqlFiltreRestauration filtre)
        {
            string fichierConfig = string.Empty;
            FileInfo monfichierBatInfo = new FileInfo(BRIDATO.Util.BRIDATOFile.getFichierTemporaire(".bat").FullName);
            try
            {
                string cheminDossier = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string cheminMysqlExe;
                string cheminGzipExe;
                string cheminMySqlDumpExe;
                VerifiePrerequis(cheminDossier, out cheminMysqlExe, out cheminGzipExe, out cheminMySqlDumpExe);

                // Si la base existe pas on crée, sinon on fait rien! Car cela supprimerait la base
                CreationBase(filtre.nomBase);

                // Création du fichier Temporaire pour pourvoir faire les lancement sans stratégies
                fichierConfig = CreerFichierSauvRestauration(_cnx.user, _pass, false);

                string guillemet = "\"";
                string BINDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
                string batchCommands = "CHCP 1252 " + Environment.NewLine;
                string cheminFichErreur = BRIDATO.Util.BRIDATOFile.getFichierTemporaire().FullName;
                string sErreur = "";

                // Gzip mode decompresses to stdout and pipes it into mysql. Dump mode instead
                // redirects the .sql file into mysql's stdin below.
                if (filtre.mode == BRIDATOEnumMode._GZIP)
                    batchCommands = batchCommands + guillemet + BINDir + "gzip.exe" + guillemet + " -c -d " + ProtegerArgument(filtre.fichier.FullName) + " | ";
                batchCommands += guillemet + BINDir + "mysql.exe" + guillemet;
                // Defini dans une fichier de config le nom d'utilisateur le password et le nom du shema a sauvegarger
                batchCommands = batchCommands + " --defaults-file=" + guillemet + fichierConfig + guillemet;
                batchCommands = batchCommands + " --host=" + _cnx.host;
                batchCommands = batchCommands + " --port=" + _cnx.port.ToString();
                batchCommands = batchCommands + " --default_character_set=latin1 --database=" + ProtegerArgument(filtre.nomBase);

                if (filtre.mode == BRIDATOEnumMode._DUMP)
                    batchCommands = batchCommands + " <" + ProtegerArgument(filtre.fichier.FullName);

                // On crée le fichier Batch qui contiendra la commande précédements défini
                File.WriteAllText(monfichierBatInfo.FullName, batchCommands, Encoding.GetEncoding(1252));

                // On Appelle le fichier batch qui contient la commandes de restauration qu'on exécute  
                System.Diagnostics.Process ownProcess = new System.Diagnostics.Process();
                ownProcess.StartInfo.UseShellExecute = false;
                ownProcess.StartInfo.RedirectStandardError = true;
                ownProcess.StartInfo.RedirectStandardInput = true;
                ownProcess.StartInfo.RedirectStandardOutput = true;
                ownProcess.StartInfo.CreateNoWindow = true;
                ownProcess.StartInfo.FileName = monfichierBatInfo.FullName;
                ownProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                // Démarrage du processus faisant la restauration.
                ownProcess.Start();
                // Unlike backup, any stderr line at all, warnings included, fails the restore.
                ownProcess.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        sErreur += e.Data;
                    BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.General, "Restauration  : " + e.Data);
                };
                ownProcess.BeginOutputReadLine();
                ownProcess.BeginErrorReadLine();
                ownProcess.WaitForExit();
                if (sErreur != "")
                    throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la restauration : " + sErreur);
                monfichierBatInfo.Delete();

                monfichierBatInfo = new FileInfo(cheminFichErreur);
                monfichierBatInfo.Delete();
                if (File.Exists(cheminFichErreur))
                {
                    throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException(string.Format(
                      "Erreur lors de la restauration : {0}",
                      File.ReadAllLines(cheminFichErreur)));
                }
                return true;
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur lors de la restauration : " + exc.Message);
            }
            finally
            {
                if (File.Exists(fichierConfig))
                    File.Delete(fichierConfig);
                monfichierBatInfo.Delete();
            }
        }

        /// <summary>
        /// All three tools are required, even though each operation only runs two of them.
        /// </summary>
        private void VerifiePrerequis(string cheminDossier, out string cheminMysqlExe, out string cheminGzipExe, out string cheminMySqlDumpExe)
        {
            cheminMysqlExe = Path.Combine(cheminDossier, "Mysql.exe");
            if (!File.Exists(cheminMysqlExe))
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Le fichier Mysql.exe n'existe pas dans : " + cheminDossier);
            cheminGzipExe = Path.Combine(cheminDossier, "gzip.exe");
            if (!File.Exists(cheminGzipExe))
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Le fichier gzip.exe n'existe pas dans : " + cheminDossier);
            cheminMySqlDumpExe = Path.Combine(cheminDossier, "mysqldump.exe");
            if (!File.Exists(cheminMySqlDumpExe))
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Le fichier mysqldump.exe n'existe pas dans : " + cheminDossier);
        }

        /// <summary>
        /// Values read from the comment header at the start of a backup file. Any field not found
        /// stays null.
        /// </summary>
        public class BRIDATOInfoSauvegarde
        {
            public string version;
            public string typeBase;
            public string datetSauvegarde;
            public string[] listeTables;
        }

        public static BRIDATOInfoSauvegarde GetInfoSauvegarde(FileInfo fichierSauvegarde)
        {
            string message = "";
            bool fichierOldVersion = false;
            BRIDATOInfoSauvegarde info = new BRIDATOInfoSauvegarde();
            try
            {
                string ligne = "";
                var zipFile = new System.IO.Compression.GZipStream(fichierSauvegarde.OpenRead(), System.IO.Compression.CompressionMode.Decompress);
                StreamReader reader = new StreamReader(zipFile, System.Text.Encoding.Default);

                // Scanning stops at the first table structure, at "-- FIN INFO", or at end of
                // file. Each field keeps the text after the first '=', and a later line overwrites
                // an earlier one. For example "-- TYPE=X" gives "X".
                while ((ligne = reader.ReadLine()) != null && !(ligne.Contains("-- Table structure for")))
                {
                    if (ligne.Contains("-- FIN INFO"))
                        break;

                    // An old-format marker makes the method throw after reading, even if the other
                    // fields were found.
                    if (ligne.Contains("-- SAUVEGARDE BRIDATO --"))
                        fichierOldVersion = true;

                    if (ligne.Contains("-- VERSION="))
                        info.version = ligne.Split('=')[1];

                    if (ligne.Contains("-- TYPE="))
                        info.typeBase = ligne.Split('=')[1];

                    if (ligne.Contains("-- DATE="))
                        info.datetSauvegarde = ligne.Split('=')[1];

                    if (ligne.Contains("-- LISTETABLE="))
                        info.listeTables = ligne.Split('=')[1].Split(',');
                }
                reader.Close();
                zipFile.Close();
                if (fichierOldVersion)
                    message = "Le fichier de sauvegarde " + fichierSauvegarde.FullName + " n'est pas dans la bonne version.Veuillez le sauvegarder à nouveau";
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Erreur sur la récupération des informations sur le fichier de sauvegarde :" + fichierSauvegarde.FullName + "\n" + exc.Message);
            }
            if (message != "")
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException(message);
            return info;
        }

        /// <summary>
        /// Builds a dump file holding the header lines plus the blocks of the requested tables
        /// only, then restores it in dump mode into sbase.
        /// </summary>
        public bool RestaurationPartielle(FileInfo sFichGZ, string[] listeTable_a_Restaurer, string sbase)
        {
            string lignecourante;
            string sNomtableCourante;
            bool restaure = false; // indique si une restauration à lieu
            bool lance = false; // indique que la création en cours à eu lieu donc la restauration est lancer
            FileInfo monfichierdbinfo = new FileInfo(BRIDATO.Util.BRIDATOFile.getFichierTemporaire().FullName);
            StreamWriter FichCommande = new StreamWriter(monfichierdbinfo.OpenWrite(), System.Text.Encoding.Default);
            var zipFile = new System.IO.Compression.GZipStream(sFichGZ.OpenRead(), System.IO.Compression.CompressionMode.Decompress);
            StreamReader reader = new StreamReader(zipFile, System.Text.Encoding.Default);
            while ((lignecourante = reader.ReadLine()) != null)
            {
                // Before the first table block, preamble lines are copied so the session settings
                // still apply. Lines shorter than 20 characters are not copied.
                if (!restaure && (lignecourante.Length >= 20 && lignecourante.Substring(0, 20).ToUpper() != "DROP TABLE IF EXISTS"))
                    FichCommande.WriteLine(lignecourante);

                // Début On est dans la table il faut trouvé la table courante
                if (lignecourante.Length >= 20 && lignecourante.Substring(0, 20).ToUpper() == "DROP TABLE IF EXISTS")
                {
                    restaure = true;
                    // The table name is taken between the first and last backtick. For example
                    // DROP TABLE IF EXISTS `CLIENT`; gives CLIENT. Matching against the list is
                    // exact and case-sensitive.
                    sNomtableCourante = lignecourante.Substring(lignecourante.IndexOf('`', 0) + 1, lignecourante.LastIndexOf('`', lignecourante.Length - 1) - 1 - lignecourante.IndexOf('`', 0));
                    // Verif si la table actuel est dans la liste des tables a restaurer
                    if (listeTable_a_Restaurer.Count(t => t.Equals(sNomtableCourante)) != 0)
                    {
                        lance = true;
                        FichCommande.WriteLine(lignecourante);
                        // Ecriture de la commande de suppression de la table et création de cette dernière
                        while ((lignecourante = reader.ReadLine()) != null && lignecourante != "UNLOCK TABLES;")
                            FichCommande.WriteLine(lignecourante);

                        FichCommande.WriteLine(lignecourante);
                    }
                }
            }
            reader.Close();
            zipFile.Close();
            FichCommande.Close();
            // Si on n'a pas pu effectué de restauration
            if (!lance)
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException("Restauration partielle: Aucune tables demandées trouvées. restauration non effectuée.");
            // On restaure la base avec le fichier gen
            try
            {
                BRIDATOOutilsMySqlFiltreRestauration filtre = new BRIDATOOutilsMySqlFiltreRestauration();
                filtre.nomBase = sbase;
                filtre.fichier = monfichierdbinfo;
                filtre.mode = BRIDATOEnumMode._DUMP;
                // Restauration creates the base if it is missing, so a partial restore can target
                // a new base.
                Restauration(filtre);
                monfichierdbinfo.Delete();
            }
            catch (Exception exc)
            {
                throw new BRIDATOBddMySQLCnx.BRIDATOMySQLException(exc.Message);
            }
            return true;
        }

        /// <summary>
        /// Vérifie si la structure de la base est conforme au modèle chargé.
        /// </summary>
        /// <param name="sBase">Nom de la base à vérifier</param>
        /// <param name="oFicIni">Fichier ini représentant le model de la base</param>
        /// <returns></returns>
        public BRIDATODescriptionModele.ErreurTable[] verifStructure(BRIDATOFichierIni oFicIni, string sBase)
        {
            BRIDATODescriptionModele modele = new BRIDATODescriptionModele(_cnx);
            return modele.verifStructure(oFicIni, sBase);
        }

        public List<string> RecupererBasesServeur()
        {
            List<string> bases = new List<string>();

            using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(_cnx))
            {
                sql.Exec("SHOW DATABASES");

                while (sql.Suivant())
                {
                    bases.Add(sql.Col(0));
                }
            }

            return bases;
        }

        /// <summary>
        /// Creer un utilisateur admin
        /// </summary>
        /// <param name="nomUtilisateur"></param>
        /// <param name="motDePasse"></param>
        /// <returns></returns>
        public bool CreerUtilisateurAdmin(string nomUtilisateur, string motDePasse)
        {
            if (string.IsNullOrEmpty(nomUtilisateur) || string.IsNullOrEmpty(motDePasse))
                return false;
            // Lowercased to match how the constructor stores the password.
            motDePasse = motDePasse.ToLowerInvariant();
            // Connexion à MySQL
            using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(_cnx))
            {
                // Only the exact-case "ADMIN" skips account creation and goes straight to the
                // password update.
                if (nomUtilisateur == NOM_UTILISATEUR_ADMIN)
                {
                    MettreAJourMotDePasseAdmin(nomUtilisateur, motDePasse);
                    return true;
                }
                nomUtilisateur = nomUtilisateur.ToLowerInvariant();

                // Créer utilisateur si inexistant (AKA prmiere installation).
                sql.Exec($@"
                        CREATE USER
                        '{EchapperChaine(nomUtilisateur)}'@""%"" IDENTIFIED BY '{EchapperChaine(motDePasse)}',
                        '{EchapperChaine(nomUtilisateur)}'@""localhost"" IDENTIFIED BY '{EchapperChaine(motDePasse)}'
                    ");

                sql.Exec($@"
                        GRANT USAGE, EXECUTE ON *.* TO
                        '{EchapperChaine(nomUtilisateur)}'@""%"" IDENTIFIED BY '{EchapperChaine(motDePasse)}',
                        '{EchapperChaine(nomUtilisateur)}'@""localhost"" IDENTIFIED BY '{EchapperChaine(motDePasse)}'
                    ");

                MettreAJourMotDePasseAdmin(nomUtilisateur, motDePasse);

            }

            return true;
        }

        /// <summary>
        /// Modifier le mot de passe de l'utilisateur admin.
        /// </summary>
        /// <param name="nomUtilisateur"></param>
        /// <param name="motDePasse"></param>
        /// <returns></returns>
        public bool MettreAJourMotDePasseAdmin(string nomUtilisateur, string motDePasse, string baseDeDonnees = null)
        {
            if (string.IsNullOrEmpty(nomUtilisateur) || string.IsNullOrEmpty(motDePasse))
                return false;

            nomUtilisateur = nomUtilisateur.ToLowerInvariant();
            motDePasse = motDePasse.ToLowerInvariant();

            string GenererRequeteUtilisateurIdentifiedBy() => $@"
                    '{EchapperChaine(nomUtilisateur)}'@'%' IDENTIFIED BY '{EchapperChaine(motDePasse)}',
                    '{EchapperChaine(nomUtilisateur)}'@'localhost' IDENTIFIED BY '{EchapperChaine(motDePasse)}',
                    '{EchapperChaine(nomUtilisateur)}'@'127.0.0.1' IDENTIFIED BY '{EchapperChaine(motDePasse)}',
                    '{EchapperChaine(nomUtilisateur)}'@'::1' IDENTIFIED BY '{EchapperChaine(motDePasse)}'            
                ";

            // Connexion à MySQL
            using (BRIDATOBddMySQL sql = new BRIDATOBddMySQL(_cnx))
            {
                // ADMIN is matched ignoring case and accents, then mapped to root before the grant
                // text is built.
                if (string.Compare(nomUtilisateur.Trim(), NOM_UTILISATEUR_ADMIN, CultureInfo.CurrentCulture,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0 )
                {
                    nomUtilisateur = "root";
                    sql.Exec("GRANT ALL ON *.* TO " + GenererRequeteUtilisateurIdentifiedBy() + " WITH GRANT OPTION");
                }
                else if (!string.IsNullOrEmpty(baseDeDonnees))
                {
                    // Droits sur la base de données
                    var suiteRequete = GenererRequeteUtilisateurIdentifiedBy();
                    sql.Exec("GRANT SELECT, INSERT, UPDATE, DELETE, CREATE TEMPORARY TABLES, LOCK TABLES, CREATE VIEW, DROP, EXECUTE ON " + ProtegerIdentifiant(baseDeDonnees) + ".* TO " + suiteRequete);

                    // PROCESS is a global privilege, so it is granted on *.* rather than on the
                    // base.
                    sql.Exec("GRANT PROCESS ON *.* TO " + suiteRequete);

                    // Création de base de données
                    sql.Exec("GRANT CREATE ON " + ProtegerIdentifiant(baseDeDonnees) + ".* TO " + suiteRequete);
                }

                MettreAJourMotDePasseUtilisateur(nomUtilisateur, motDePasse, sql);
            }

            return true;
        }

        /// <summary>
        /// Pour chaque utilisateur dont le nom est concerné, on modifie tout les mots de passes 
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="nomUtilisateur"></param>
        /// <param name="nouveauMotDePasse"></param>
        public void MettreAJourMotDePasseUtilisateur(string nomUtilisateur, string nouveauMotDePasse, BRIDATOBddMySQL sql = null)
        {
            // Reuses the caller's command object when given. Otherwise it opens one and disposes
            // it after the update.
            if (sql == null)
                using (sql = new BRIDATOBddMySQL(_cnx))
                    mettreAJourHotes();
            else
                mettreAJourHotes();

            void mettreAJourHotes()
            {
                // Only accounts on these four hosts are updated. Rows for other hosts keep their
                // password.
                var matchHost = new[] { "%", "localhost", "127.0.0.1", "::1" };

                var hostToBeModified = new List<string>();

                // On récupère tous les user dont le nom est l'user concerné
                sql.Exec($"SELECT host FROM mysql.user WHERE user = '{EchapperChaine(nomUtilisateur)}'");
                // Hosts are collected first, and the updates run after reading ends, because the
                // same sql object serves both.
                while (sql.Suivant())
                {
                    string host = sql.Col(0);
                    // Si le host est l'une des variantes
                    if (matchHost.Contains(host))
                        hostToBeModified.Add(host);
                }

                // On change le mdp de l'utilisateur sur chaque host
                foreach (var host in hostToBeModified)
                    sql.Exec($"SET password FOR '{EchapperChaine(nomUtilisateur)}'@'{host}' = password('{EchapperChaine(nouveauMotDePasse)}')");
            }
        }

        ~BRIDATOOutilsMySql()
        {
            // The finalizer releases the connection if Dispose was not called.
            Dispose();
        }

        // On libère les ressources de la connexion MySQL
        public override void Dispose()
        {
            if (_cnx != null)
            {
                _cnx.Deconnect();
                // Setting the field to null makes a second Dispose, for example from the
                // finalizer, do nothing.
                _cnx = null;
            }
        }
    }
}
