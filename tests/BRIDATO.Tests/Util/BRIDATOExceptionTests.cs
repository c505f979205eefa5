/*
 * Checks that creating a BRIDATOException writes an error line to the log, and that its inner
 * exception converts to a SOAP fault. Log lines go to a callback registered under a uuid that is
 * set as the current UuidEnCours value. The test therefore captures exactly the lines written
 * while that uuid is set, then removes both.
 */
using System;
using System.Collections.Concurrent;
using BRIDATO.Log;
using BRIDATO.SQL;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOExceptionTests
    {
        [Fact]
        public void Exception_EstJourniseeEtPorteUneFauteSoap()
        {
            // A fresh uuid keeps this callback apart from those of other tests.
            string uuid = Guid.NewGuid().ToString("N");
            var journal = new ConcurrentQueue<string>();
            BRIDATOLog.callbackLogParUuid[uuid] = (metier, classe, message) => journal.Enqueue($"{metier}/{classe}/{message}");
            BRIDATOLog.UuidEnCours.Value = uuid;
            BRIDATOException erreur, erreurSql;
            try
            {
                erreur = new BRIDATOException("disque plein");
                erreurSql = new BRIDATOException("table absente", "SELECT 1");
            }
            finally
            {
                // Cleared in finally so later log writes in this context stop reaching the
                // callback, even if a constructor throws.
                BRIDATOLog.UuidEnCours.Value = null;
                BRIDATOLog.callbackLogParUuid.TryRemove(uuid, out _);
            }

            Assert.Equal(2, journal.Count);
            // Only the start of the general line is checked; the SQL line must match exactly, with
            // the query appended after the message.
            Assert.StartsWith("Exception/General/ERREUR : disque plein", journal.ToArray()[0]);
            Assert.Equal("Exception/Requete/ERREUR : table absente SELECT 1", journal.ToArray()[1]);
            Assert.Equal("disque plein", erreur.ToString());
            Assert.False(erreur.bSQL);
            Assert.True(erreurSql.bSQL);
            // sSql holds the query followed by CRLF and more text, so only the prefix is asserted.
            Assert.StartsWith("SELECT 1\r\n", Assert.IsType<BRINORELException>(erreurSql.exception).sSql);

            // FaultException<BRIDATOErrorException>, lu par réflexion : les tests ne référencent pas System.ServiceModel
            var faute = Assert.ThrowsAny<Exception>(() => erreur.exception.faultException());
            Assert.Equal("System.ServiceModel.FaultException`1", faute.GetType().GetGenericTypeDefinition().FullName);
            // The fault's Detail must be the very same exception instance.
            Assert.Same(erreur.exception, faute.GetType().GetProperty("Detail").GetValue(faute));
        }
    }
}
