/*
 * Checks that every BRIDATOLog.Log overload passes metier, classe and message to the static
 * callbackLog and, while UuidEnCours holds a key, also to the matching entry of
 * callbackLogParUuid. It also checks that setCheminFichierLog makes each call append one line to a
 * file until it is set back to null. Callbacks, the current uuid and the file path are shared
 * static state, so each test tags its messages with a fresh GUID and undoes its registrations in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BRIDATO.Log;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOLogTests
    {
        [Fact]
        public void Log_AppelleLeCallbackGlobalEtCeluiDeLUuidEnCours()
        {
            string marque = Guid.NewGuid().ToString("N");
            var global = new ConcurrentQueue<string>();
            var parUuid = new ConcurrentQueue<string>();
            // The global callback keeps only messages that start with this test's mark, because
            // anything else logged at the same time also reaches it.
            BRIDATOLog.ecritLog callbackGlobal = (metier, classe, message) => { if (message.StartsWith(marque)) global.Enqueue($"{metier}/{classe}/{message}"); };
            BRIDATOLog.callbackLog += callbackGlobal;
            BRIDATOLog.callbackLogParUuid[marque] = (metier, classe, message) => parUuid.Enqueue($"{metier}/{classe}/{message}");
            // This callback throws. The fourth expected global entry shows that Log still reaches
            // the global callback and lets no exception escape; otherwise the test would stop
            // before its assertions.
            BRIDATOLog.callbackLogParUuid[marque + "x"] = (metier, classe, message) => throw new InvalidOperationException();
            try
            {
                // No uuid is set yet, so only the global callback receives this message, with the
                // defaults General and Information.
                BRIDATOLog.Log(marque + " hors uuid");
                BRIDATOLog.UuidEnCours.Value = marque;
                BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, marque + " métier");
                BRIDATOLog.Log(BRIDATOEnumLogMetier.Util, BRIDATOEnumLogClasse.Requete, marque + " complet");
                BRIDATOLog.UuidEnCours.Value = marque + "x";
                BRIDATOLog.Log(marque + " callback en erreur");
            }
            finally
            {
                // Clearing the uuid and removing both callbacks stops later logging from reaching
                // lambdas that belong to this test.
                BRIDATOLog.UuidEnCours.Value = null;
                BRIDATOLog.callbackLog -= callbackGlobal;
                BRIDATOLog.callbackLogParUuid.TryRemove(marque, out _);
                BRIDATOLog.callbackLogParUuid.TryRemove(marque + "x", out _);
            }

            Assert.Equal(new[]
            {
                $"General/Information/{marque} hors uuid",
                $"SQL/Information/{marque} métier",
                $"Util/Requete/{marque} complet",
                $"General/Information/{marque} callback en erreur",
            }, global);
            // The per-uuid queue holds only the two messages logged while UuidEnCours equalled the
            // mark. The first message came before any uuid was set, and the last went to the
            // throwing key.
            Assert.Equal(new[] { $"SQL/Information/{marque} métier", $"Util/Requete/{marque} complet" }, parUuid);
        }

        [Fact]
        public void Log_AvecUnCheminDeFichier_AjouteUneLigneParAppel()
        {
            string marque = Guid.NewGuid().ToString("N");
            string fichier = Path.Combine(Path.GetTempPath(), marque + ".log");
            try
            {
                // The path is global, so other code logging at the same time may also write to
                // this file. That is why the lines are filtered by mark below.
                BRIDATOLog.setCheminFichierLog(fichier);
                BRIDATOLog.Log(BRIDATOEnumLogMetier.SQL, BRIDATOEnumLogClasse.Requete, marque + " un");
                BRIDATOLog.Log(marque + " deux");
                BRIDATOLog.setCheminFichierLog(null);
                BRIDATOLog.Log(marque + " sans fichier");
                // Only two lines are expected, because the third message was logged after the path
                // was reset to null.
                var lignes = File.ReadAllLines(fichier).Where(l => l.Contains(marque)).ToArray();
                Assert.Equal(2, lignes.Length);
                // Each line ends with " : metier : classe : message". The prefix before it is not
                // checked.
                Assert.EndsWith($" : SQL : Requete : {marque} un", lignes[0]);
                Assert.EndsWith($" : General : Information : {marque} deux", lignes[1]);
            }
            finally
            {
                // Resetting here as well keeps a failed assertion from leaving later logs pointed
                // at the deleted file.
                BRIDATOLog.setCheminFichierLog(null);
                File.Delete(fichier);
            }
        }
    }
}
