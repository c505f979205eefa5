/*
 * Writes timestamped log lines to an optional file and passes each message to a global callback
 * and to a callback registered for the current asynchronous context's uuid. The three public Log
 * overloads all go through InternalLog, which uses General when no category is given and
 * Information when no class is given. The file is written only after setCheminFichierLog has
 * received a non-empty path, and a lock keeps appends from different threads apart.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BRIDATO.Log
{
    public class BRIDATOLog
    {
        private static string sCheminFichierLog;
        private static readonly object verrouFichierLog = new object();

        public delegate void ecritLog(BRIDATOEnumLogMetier metier, BRIDATOEnumLogClasse classe, string message);

        public static ecritLog callbackLog;

        /// <summary>
        /// Permet de définir un callback spécifique pour l'uuid en cours et ses handlers.
        /// </summary>
        public static ConcurrentDictionary<string, ecritLog> callbackLogParUuid = new ConcurrentDictionary<string, ecritLog>();

        /// <summary>
        /// Permet de définir un uuid associé au thread/contexte en cours.
        /// </summary>
        public static AsyncLocal<String> UuidEnCours = new AsyncLocal<string>();

        public static void setCheminFichierLog(string sCheminFichierLog)
        {
            BRIDATOLog.sCheminFichierLog = sCheminFichierLog;
        }

        public static void Log(BRIDATOEnumLogMetier metier, BRIDATOEnumLogClasse classe, string message)
        {
            InternalLog(metier, classe, message);
        }

        public static void Log(BRIDATOEnumLogMetier metier, string message)
        {
            InternalLog(metier, null, message);
        }

        public static void Log(string message)
        {
            InternalLog(null, null, message);
        }

        /// <summary>
        /// Any exception from the file write or from a callback is swallowed. Because the steps run
        /// in order, a failing file append also skips both callbacks for that message.
        /// </summary>
        private static void InternalLog(BRIDATOEnumLogMetier? metierLog, BRIDATOEnumLogClasse? classeLog, string message)
        {
            try
            {
                var metier = metierLog ?? BRIDATOEnumLogMetier.General;
                var classe = classeLog ?? BRIDATOEnumLogClasse.Information;
                if (!string.IsNullOrEmpty(sCheminFichierLog))
                {
                    lock (verrouFichierLog)
                    {
                        // Each line is day/month/two-digit year -
                        // hours:minutes:seconds:hundredths, followed by the category, the class
                        // and the message, separated by " : ".
                        File.AppendAllText(sCheminFichierLog, DateTime.Now.ToString("dd/MM/yy - HH:mm:ss:ff") + " : " + metier + " : " + classe + " : " + message + Environment.NewLine);
                    }
                }
                callbackLog?.DynamicInvoke(metier, classe, message);
                // An unset uuid becomes the empty string, so a callback stored under "" receives
                // messages from contexts that never set UuidEnCours.
                var uuid = UuidEnCours.Value ?? string.Empty;
                if (callbackLogParUuid != null && callbackLogParUuid.TryGetValue(uuid, out var callbackLogUuid))
                {
                    callbackLogUuid.DynamicInvoke(metier, classe, message);
                }
            }
            catch
            {
                // Capturer l'erreur pour conserver du fonctionnement actuel intact si callback lancée sur une
                // propriété qui n'existe plus.
            }
        }
    }
}
