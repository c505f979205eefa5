/*
 * Exercises the batch mailer end to end against a local test SMTP server. Each test points the
 * mailer at a fresh temp folder, drops .eml files there, then checks three things: what the server
 * received, which files remain, and which status events were raised. Demarrer subscribes the
 * shared _retours queue before starting, so events raised during a run are recorded. Deposer names
 * each file from an invoice id and a recipient id, and the events report those ids back. Sending
 * runs apart from the test thread, so tests poll with Attendre or sleep briefly before asserting.
 * Each test then calls ArreterEnvoiEnLot, which the first test shows still sends a batch smaller
 * than the batch size.
 */
using BRIDATO.Util;
using MimeKit;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static BRIDATO.BRIDATOEnvoiEmail;
using static BRIDATO.Util.BRIDATOEnvoiEmailEnLot;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOEnvoiEmailEnLotTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so tests never share a watched folder; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _dossier = Path.Combine(Path.GetTempPath(), "bridato_lot_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A concurrent queue because events can be enqueued while the test thread is reading it.
        /// </summary>
        private readonly ConcurrentQueue<(CodeStatut code, string message, long factId, long corId)> _retours
            = new ConcurrentQueue<(CodeStatut, string, long, long)>();

        public BRIDATOEnvoiEmailEnLotTests() => Directory.CreateDirectory(_dossier);

        public void Dispose() => Directory.Delete(_dossier, true);

        private BRIDATOEnvoiEmailEnLot Demarrer(BRIDATOEnvoiEmailEnLot envoi, int nombreMailsParEnvoi)
        {
            // Subscribed before DemarrerEnvoiEnLot so that files already in the folder at start,
            // as in the refused-connection test, still produce recorded events.
            envoi.OnEnvoiEnLot += (code, message, factId, corId) => _retours.Enqueue((code, message, factId, corId));
            envoi.DemarrerEnvoiEnLot(_dossier, nombreMailsParEnvoi);
            return envoi;
        }

        /// <summary>
        /// The name passed is factId_corId and the saved file gets a further suffix, which is why a
        /// later check uses the 5_50_*.eml pattern.
        /// </summary>
        private void Deposer(long factId, long corId) => BRIDATOEmail.SauvegarderEmailEML(new BRIDATOParamEmail
        {
            expediteur = "compta@exemple.fr",
            destinataires = new[] { $"client{corId}@exemple.fr" },
            sujet = $"Facture {factId}",
            body = "Veuillez trouver votre facture."
        }, _dossier, $"{factId}_{corId}");

        private static void Attendre(Func<bool> condition)
        {
            // Polls every 50 ms for at most 300 rounds, about 15 seconds; the final assertion
            // re-evaluates the condition, so a timeout fails the test instead of passing silently.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void EmlDeposes_SontEnvoyesParLotsDansUneSessionAuthentifieeEtSupprimes()
        {
            using (var serveur = new ServeurSmtpTest("facturation", "secret"))
            {
                // Batch size 2: nothing is expected on the server until two files are waiting.
                var envoi = Demarrer(new BRIDATOEnvoiEmailEnLot("127.0.0.1", serveur.Port, false, "facturation", "secret"), 2);

                Deposer(1, 10);
                // The pause gives the mailer time to react; with only one file out of a two-file
                // batch, the server must still be empty.
                Thread.Sleep(200);
                Assert.Empty(serveur.Messages);
                Deposer(2, 20);
                // The second file completes the batch, so wait until both are delivered and their
                // .eml files are removed.
                Attendre(() => serveur.Messages.Length == 2 && Directory.GetFiles(_dossier, "*.eml").Length == 0);
                Deposer(3, 30);
                // The third file alone does not fill a batch, so the count must stay at 2 until
                // the stop.
                Thread.Sleep(200);
                Assert.Equal(2, serveur.Messages.Length);

                // Stopping sends the leftover third file, which the following assertions count.
                envoi.ArreterEnvoiEnLot();

                // The first two names share one prefix and the third has another, one prefix per
                // batch as the test name describes.
                Assert.Equal(new[] { "001-001.eml", "001-002.eml", "002-001.eml" }, serveur.Messages.Select(Path.GetFileName));
                Assert.Equal("Facture 3", MimeMessage.Load(serveur.Messages[2]).Subject);
                // Subjects are sorted because the order of messages within the first batch is not
                // asserted.
                Assert.Equal(new[] { "Facture 1", "Facture 2", "Facture 3" }, serveur.Messages.Select(m => MimeMessage.Load(m).Subject).OrderBy(s => s));
                Assert.Empty(Directory.GetFiles(_dossier));
                Assert.All(_retours, r => Assert.Equal(CodeStatut.Succes, r.code));
                // Each pair comes from the name given by Deposer: Deposer(2, 20) saves 2_20, and
                // the event reports factId 2, corId 20. Sorting removes any dependency on event
                // arrival order.
                Assert.Equal(new[] { (1L, 10L), (2L, 20L), (3L, 30L) }, _retours.Select(r => (r.factId, r.corId)).OrderBy(r => r.Item1));
            }
        }

        [Fact]
        public void RedemarreApresArret_ChaqueEmlEstEnvoyeUneSeuleFois()
        {
            using (var serveur = new ServeurSmtpTest())
            {
                // Starting with batch size 1 and stopping at once while the folder is empty means
                // the first stop sends nothing.
                var envoi = Demarrer(new BRIDATOEnvoiEmailEnLot(new BRIDATOSmtpConfig { host = "127.0.0.1", port = serveur.Port }), 1);
                envoi.ArreterEnvoiEnLot();
                // Restarting the same instance must not leave two watchers active; otherwise the
                // single file would be sent or reported twice.
                envoi.DemarrerEnvoiEnLot(_dossier, 1);

                Deposer(302, 8);
                Attendre(() => serveur.Messages.Length == 1 && Directory.GetFiles(_dossier, "*.eml").Length == 0);
                // The extra wait lets any duplicate send show up before the exactly-one
                // assertions.
                Thread.Sleep(500);
                envoi.ArreterEnvoiEnLot();

                Assert.Equal(new[] { (CodeStatut.Succes, 302L, 8L) }, _retours.Select(r => (r.code, r.factId, r.corId)));
                Assert.Empty(envoi.RecupererListeErreurs());
                Assert.Empty(Directory.GetFiles(_dossier));
            }
        }

        [Fact]
        public void EmlReecritPendantSonEnvoi_NEstPasRepris()
        {
            using (var serveur = new ServeurSmtpTest())
            {
                var envoi = new BRIDATOEnvoiEmailEnLot(new BRIDATOSmtpConfig { host = "127.0.0.1", port = serveur.Port });
                // lève un nouvel événement de changement pendant que le lot qui l'envoie tient le verrou
                envoi.OnEnvoiEnLot += (code, message, factId, corId) => { foreach (var eml in Directory.GetFiles(_dossier, "*.eml")) File.AppendAllText(eml, "\r\n"); };
                // With batch size 1 the file is its own batch, and the test expects the rewrite
                // during sending not to queue it again: one Succes and no file left.
                Demarrer(envoi, 1);

                Deposer(7, 70);
                Attendre(() => serveur.Messages.Length == 1 && Directory.GetFiles(_dossier, "*.eml").Length == 0);
                Thread.Sleep(500);
                envoi.ArreterEnvoiEnLot();

                Assert.Equal(new[] { CodeStatut.Succes }, _retours.Select(r => r.code).ToArray());
                Assert.Empty(Directory.GetFiles(_dossier));
            }
        }

        [Fact]
        public void ConnexionRefuseeOuServeurInjoignable_DonneErreurSMTPSansSupprimer()
        {
            // Port 0 lets the system pick a free port, and stopping the listener right away leaves
            // a port where connections are refused.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int portFerme = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            using (var serveur = new ServeurSmtpTest("facturation", "secret"))
            {
                // Deposited before either mailer starts, so both can only pick it up from what
                // already sits in the folder.
                Deposer(5, 50);

                // Wrong password against the authenticating server: the test expects an ErreurSMTP
                // event carrying the server's authentication message, and the file kept.
                Demarrer(new BRIDATOEnvoiEmailEnLot("127.0.0.1", serveur.Port, BRIDATOEmailEnumSecurite.Aucune, "facturation", "faux"), 10).ArreterEnvoiEnLot();
                // The same file sent to the closed port must also give ErreurSMTP.
                Demarrer(new BRIDATOEnvoiEmailEnLot("127.0.0.1", portFerme, 0, "facturation", "secret"), 10).ArreterEnvoiEnLot();

                Assert.Equal(new[] { CodeStatut.ErreurSMTP, CodeStatut.ErreurSMTP }, _retours.Select(r => r.code).ToArray());
                Assert.Contains("Authentication credentials invalid", _retours.First().message);
                Assert.Empty(serveur.Messages);
                // Exactly one match for 5_50 plus a suffix means the file survived both failures
                // without being renamed or copied.
                Assert.Single(Directory.GetFiles(_dossier, "5_50_*.eml"));
            }
        }

        [Fact]
        public void ApresUnEchecDAuthentification_LeLotSuivantSeReconnecteEtEnvoie()
        {
            using (var serveur = new ServeurSmtpTest("facturation", "secret"))
            {
                // The test relies on the mailer reading this same object at each connection, so
                // changing the password later changes the next attempt.
                var config = new BRIDATOSmtpConfig { host = "127.0.0.1", port = serveur.Port, username = "facturation", password = "faux" };
                var envoi = Demarrer(new BRIDATOEnvoiEmailEnLot(config), 10);
                Deposer(6, 60);
                // The first stop tries the batch with the wrong password, gets ErreurSMTP and
                // leaves the file.
                envoi.ArreterEnvoiEnLot();
                config.password = "secret";
                // A second stop after the correction retries the kept file and succeeds, giving
                // the ErreurSMTP then Succes sequence.
                envoi.ArreterEnvoiEnLot();

                Assert.Equal(new[] { CodeStatut.ErreurSMTP, CodeStatut.Succes }, _retours.Select(r => r.code).ToArray());
                Assert.Single(serveur.Messages);
            }
        }

        [Fact]
        public void MessageNonEnvoyable_LaisseUnFichierErrRelu()
        {
            using (var serveur = new ServeurSmtpTest())
            {
                var envoi = Demarrer(new BRIDATOEnvoiEmailEnLot(new BRIDATOSmtpConfig { host = "127.0.0.1", port = serveur.Port }), 10);
                // sans destinataire
                File.WriteAllText(Path.Combine(_dossier, "123_456.eml"), "From: compta@exemple.fr\r\nSubject: Facture 123\r\n\r\nCorps\r\n");
                // A valid file in the same folder, to show that one unsendable message does not
                // block the rest of the batch.
                Deposer(124, 457);

                envoi.ArreterEnvoiEnLot();

                Assert.Single(serveur.Messages);
                Assert.Contains(_retours, r => r.code == CodeStatut.Succes && r.factId == 124);
                var retour = Assert.Single(_retours, r => r.code == CodeStatut.ErreurEmail);
                var erreur = Assert.Single(envoi.RecupererListeErreurs());
                // The recorded error and the event must carry the same ids, read from the name
                // 123_456, and the same message.
                Assert.Equal((123L, 456L, retour.message), (erreur.factId, erreur.correspId, erreur.message));
                Assert.Equal((123L, 456L), (retour.factId, retour.corId));
                // The failed file is renamed with an .err suffix rather than deleted, and the sent
                // one is gone.
                Assert.Equal(new[] { "123_456.eml.err" }, Directory.GetFiles(_dossier).Select(Path.GetFileName));
            }
        }
    }
}
