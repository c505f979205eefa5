/*
 * Raises four notifications around SQL reads and writes: one before each is sent and one after it
 * is sent, each invoked only when it has subscribers. Setting bLogRequetes to true attaches a file
 * writer to the two before-sending events, and setting it to false detaches it. Entries are
 * appended to sql.log in sCheminLog, which starts as the user's personal folder.
 */
using System;
using System.IO;

namespace BRIDATO.SQL
{
    /// <summary>
    /// Classe permettant de logé des requetes SQL
    /// </summary>
    public class BRIDATOLogRequete
    {
        #region delegate
        public delegate void SQLRqLectureEnvoi(string psRequete);
        public delegate void SQLRqLectureEnvoye(string psRequete);
        public delegate void SQLRqEcritureEnvoi(string psRequete);
        public delegate void SQLRqEcritureEnvoye(string psRequete);
        #endregion
        #region event
        public event SQLRqLectureEnvoi eveSQLRqLectureEnvoi;
        public event SQLRqLectureEnvoye eveSQLRqLectureEnvoye;
        public event SQLRqEcritureEnvoi eveSQLRqEcritureEnvoi;
        public event SQLRqEcritureEnvoye eveSQLRqEcritureEnvoye;
        #endregion
        #region variable locales
        /// <summary>
        /// Off by default, so no query is written to the file until bLogRequetes is set to true.
        /// </summary>
        private bool _bLogRequetes = false;
        private string _sCheminLog = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        #endregion
        public BRIDATOLogRequete() { }


        internal void requeteLectureEnvoi(string psRequete)
        {
            // An event with no subscribers is null, and invoking it would throw, so each raiser
            // checks first.
            if (eveSQLRqLectureEnvoi != null)
                eveSQLRqLectureEnvoi(psRequete);
        }
        internal void requeteLectureEnvoye(string psRequete)
        {
            if (eveSQLRqLectureEnvoye != null)
                eveSQLRqLectureEnvoye(psRequete);
        }

        internal void requeteEcritureEnvoi(string psRequete)
        {
            if (eveSQLRqEcritureEnvoi != null)
                eveSQLRqEcritureEnvoi(psRequete);
        }

        internal void requeteEcritureEnvoye(string psRequete)
        {
            if (eveSQLRqEcritureEnvoye != null)
                eveSQLRqEcritureEnvoye(psRequete);
        }
        /// <summary>
        /// true si on souhaite loger les requetes passant au niveau de l'objet SQL (automatiquement placé dans sql.log du document)
        /// </summary>
        public bool bLogRequetes
        {
            get
            {
                return _bLogRequetes;
            }
            set
            {
                // Assigning the current value again does nothing, so the file writer is never
                // subscribed twice and a query is never logged twice.
                if (value != _bLogRequetes)
                {
                    _bLogRequetes = value;
                    if (_bLogRequetes)
                    {
                        eveSQLRqEcritureEnvoi += new SQLRqEcritureEnvoi(logRequeteDansFichier);
                        eveSQLRqLectureEnvoi += new SQLRqLectureEnvoi(logRequeteDansFichier);
                    }
                    else
                    {
                        // A new delegate instance still removes the earlier one, because delegates
                        // compare equal by target and method.
                        eveSQLRqEcritureEnvoi -= new SQLRqEcritureEnvoi(logRequeteDansFichier);
                        eveSQLRqLectureEnvoi -= new SQLRqLectureEnvoi(logRequeteDansFichier);
                    }
                }
            }
        }
        /// <summary>
        /// Permet de préciser le chemin des logs des requetes
        /// </summary>
        public string sCheminLog
        {
            get
            {
                return _sCheminLog;
            }
            set
            {
                this._sCheminLog = value;
            }
        }
        /// <summary>
        /// permet de loger le requete dans le fichier sql.log
        /// </summary>
        /// <param name="psRequete">la requête à enregistrer</param>
        private void logRequeteDansFichier(string psRequete)
        {
            // Appends rather than overwrites, and opens and closes the file for every query; the
            // path is joined with a backslash separator.
            using (var streamlog = new System.IO.StreamWriter(_sCheminLog + @"\sql.log", true))
            {
                string timerq = DateTime.Now.ToString("dd/MM/yy - HH:mm:ss:ff");
                // Each entry takes two lines, and both lines carry the same timestamp in
                // hundredths of a second.
                streamlog.WriteLine(timerq + " # SQL .NET " + "\r\n" + timerq + " : " + psRequete);
            }
        }
    }

}
