/*
 * Checks query logging on an ordinary connection: with logging switched on, an insert and a select
 * are written both to sql.log in a fresh temporary directory and to the global BRIDATOLog
 * callback. The per-UUID callback picked by the current UUID gets these two queries and also the
 * DELETE run after logging is switched off. The constructor recreates the test tables for each
 * test, and Dispose disconnects and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIDATO.Log;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.SQL
{
    public class BRIDATOLogRequeteTests : IClassFixture<MariaDBFixture>, IDisposable
    {
        private readonly BRIDATOBddMySQLCnx cnx;
        /// <summary>
        /// A GUID in the name gives each test instance its own directory, so sql.log holds only
        /// this test's queries; Dispose deletes it with its contents.
        /// </summary>
        private readonly DirectoryInfo repertoire = Directory.CreateDirectory(Path.Combine(BRIDATOFile.getRepertoireTemporaire(), "bridato_t4_" + Guid.NewGuid().ToString("N")));

        public BRIDATOLogRequeteTests(MariaDBFixture bdd)
        {
            bdd.Execute(TablesDeTest.Creation);
            cnx = bdd.Connecte();
        }

        public void Dispose()
        {
            cnx.Deconnect();
            repertoire.Delete(true);
        }

        [Fact]
        public void LogRequetes_DansSqlLogEtVersLesRappelsDeBRIDATOLog()
        {
            // The marker ends up in both the INSERT and the SELECT, so the global callback, which
            // is static and may see other tests' messages, keeps only this test's lines.
            string sMarque = "Zoé " + Guid.NewGuid().ToString("N");
            string sUuid = Guid.NewGuid().ToString();
            var lignes = new List<string>();
            var lignesUuid = new List<string>();
            // Each kept line is the job, the class and the first word of the message, which is the
            // SQL verb; the lock guards the list in case the static callback is called from
            // several threads.
            BRIDATOLog.ecritLog rappel = (metier, classe, message) => { if (message.Contains(sMarque)) lock (lignes) lignes.Add(metier + " " + classe + " " + message.Split(' ')[0]); };
            BRIDATOLog.callbackLog += rappel;
            BRIDATOLog.callbackLogParUuid[sUuid] = (metier, classe, message) => lignesUuid.Add(metier + " " + classe + " " + message.Split(' ')[0]);
            // Once this UUID is current, messages are also routed to the callback registered under
            // it in callbackLogParUuid.
            BRIDATOLog.UuidEnCours.Value = sUuid;
            try
            {
                cnx.evenementsSQL.sCheminLog = repertoire.FullName;
                cnx.evenementsSQL.bLogRequetes = true;
                new ClientTable(cnx).SauvegardeEnregistrement(new ClientEnr { sNom = sMarque });
                new ClientTable(cnx).getClientsDeLaVille(sMarque);
                // Logging is off before razTable, so its DELETE is absent from sql.log, yet the
                // assertions expect the per-UUID callback still to receive it.
                cnx.evenementsSQL.bLogRequetes = false;
                new ClientTable(cnx).razTable();
            }
            finally
            {
                // The static hooks are removed in finally so a failing assertion cannot leave them
                // active for later tests.
                BRIDATOLog.callbackLog -= rappel;
                BRIDATOLog.callbackLogParUuid.TryRemove(sUuid, out _);
                BRIDATOLog.UuidEnCours.Value = null;
            }

            string[] journal = File.ReadAllLines(Path.Combine(repertoire.FullName, "sql.log"));
            // Four lines are expected: a header ending in " # SQL .NET ", the INSERT, one line not
            // checked here, then the SELECT with its CLI_VILLE filter.
            Assert.Equal(4, journal.Length);
            Assert.EndsWith(" # SQL .NET ", journal[0]);
            Assert.Contains(" : INSERT INTO CLIENT (CLI_ID,CLI_NOM,CLI_VILLE) VALUES (0,'" + sMarque + "','')", journal[1]);
            Assert.Contains(" : SELECT 0,A.CLI_ID,A.CLI_NOM,A.CLI_VILLE FROM CLIENT as A", journal[3]);
            Assert.Contains("A.CLI_VILLE='" + sMarque + "'", journal[3]);
            Assert.Equal(new[] { "SQL RequeteEcriture INSERT", "SQL RequeteLecture SELECT" }, lignes);
            // The per-UUID list may hold other messages, so only those starting with "SQL Requete"
            // are compared.
            Assert.Equal(new[] { "SQL RequeteEcriture INSERT", "SQL RequeteLecture SELECT", "SQL RequeteEcriture DELETE" }, lignesUuid.Where(a => a.StartsWith("SQL Requete")));
        }
    }
}
