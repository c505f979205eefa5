/*
 * Exercises the HTTP helper against a local test server built per test. GET paths starting with
 * /fichier return a fixed 1 MiB payload and other paths return 404; POSTs are recorded with their
 * content type and answered with reçu. Single downloads and form posts report completion through
 * FinTransfert, which the constructor routes into a TaskCompletionSource that AttendreFin waits
 * on. The multi-download call is awaited directly and returns its failures by URL. Dispose stops
 * the server and removes the download folder if a test created it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOHttpTests : IDisposable
    {
        /// <summary>
        /// 1 &lt;&lt; 20 = 1,048,576 bytes, each being i*7 truncated to 8 bits, so the payload
        /// varies and a misplaced byte fails the comparison.
        /// </summary>
        private static readonly byte[] Contenu = Enumerable.Range(0, 1 << 20).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// Not created here: download tests expect the helper to create missing folders, and
        /// Dispose deletes it only if it exists.
        /// </summary>
        private readonly string repertoire = Path.Combine(Path.GetTempPath(), "bridato_t5_http_" + Guid.NewGuid().ToString("N"));
        private readonly ServeurHttpTest serveur;
        private readonly ConcurrentBag<string> corpsRecus = new ConcurrentBag<string>();
        private readonly BRIDATOHttp http = new BRIDATOHttp();
        /// <summary>
        /// Only the first FinTransfert counts; TrySetResult ignores later calls instead of
        /// throwing.
        /// </summary>
        private readonly TaskCompletionSource<(bool succes, string message)> fin = new TaskCompletionSource<(bool, string)>();

        public BRIDATOHttpTests()
        {
            serveur = new ServeurHttpTest((requete, corps) =>
            {
                if (requete.HttpMethod == "POST")
                {
                    corpsRecus.Add(requete.ContentType + "\n" + Encoding.UTF8.GetString(corps));
                    return (200, Encoding.UTF8.GetBytes("reçu"));
                }
                // StartsWith lets /fichier1 and /fichier2 share the payload, while /absent gets
                // 404.
                return requete.Url.AbsolutePath.StartsWith("/fichier") ? (200, Contenu) : (404, new byte[0]);
            });
            http.FinTransfert += (succes, message) => fin.TrySetResult((succes, message));
        }

        public void Dispose()
        {
            serveur.Dispose();
            if (Directory.Exists(repertoire)) Directory.Delete(repertoire, true);
        }

        private (bool succes, string message) AttendreFin()
        {
            // Waits at most 30 s, so a missing end event fails the test instead of hanging it.
            Assert.True(fin.Task.Wait(TimeSpan.FromSeconds(30)), "FinTransfert n'est pas arrivé");
            return fin.Task.Result;
        }

        [Fact]
        public void TelechargerFichier_SignaleSaProgressionEtSaFin()
        {
            var progressions = new ConcurrentQueue<(long totale, long enCours)>();
            http.ProgressionChange += (totale, enCours) => progressions.Enqueue((totale, enCours));
            string destination = Path.Combine(repertoire, "sous", "fichier.bin");

            // The sous subfolder does not exist yet, so the helper must create it before writing.
            http.TelechargerFichier(serveur.Url + "fichier", destination);

            Assert.Equal((true, destination), AttendreFin());
            Assert.Equal(Contenu, File.ReadAllBytes(destination));
            // Progress starts at (total, 0) and ends at (total, total), where total is the
            // 1,048,576-byte length.
            Assert.Equal((Contenu.Length, 0L), progressions.First());
            Assert.Equal((Contenu.Length, (long)Contenu.Length), progressions.Last());
        }

        [Fact]
        public void StopTransfert_AnnuleEtSupprimeLeFichier()
        {
            // Cancels on the first progress report, before the payload can finish.
            http.ProgressionChange += (totale, enCours) => http.StopTransfert();
            string destination = Path.Combine(repertoire, "annule.bin");

            http.TelechargerFichier(serveur.Url + "fichier", destination);

            Assert.Equal((false, "Transfert annulé"), AttendreFin());
            // Deletion may complete after the end event, so the check polls for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(destination), 5000));
        }

        [Fact]
        public void TelechargerFichier_UrlInjoignableFinitEnEchec()
        {
            string destination = Path.Combine(repertoire, "injoignable.bin");

            // PortLibre gives a port with no listener, so the connection fails and no file may be
            // left behind.
            http.TelechargerFichier($"http://127.0.0.1:{ServeurHttpTest.PortLibre()}/fichier", destination);

            Assert.False(AttendreFin().succes);
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public async Task TelechargerFichiers_RendLesErreursParUrl()
        {
            var progressionsParUrl = new ConcurrentDictionary<string, long>();
            // Keeps only the latest byte count per URL, so after completion it holds each file's
            // final progress.
            http.ProgressionMultipleChange += (url, totale, enCours) => progressionsParUrl[url] = enCours;
            var destinationParUrl = new Dictionary<string, string>
            {
                [serveur.Url + "fichier1"] = Path.Combine(repertoire, "1.bin"),
                [serveur.Url + "fichier2"] = Path.Combine(repertoire, "2.bin"),
                [serveur.Url + "absent"] = Path.Combine(repertoire, "3.bin"),
            };

            var erreurs = await http.TelechargerFichiers(destinationParUrl);

            // Only the 404 URL appears in the error map; successful downloads are absent from it.
            Assert.Equal(new[] { serveur.Url + "absent" }, erreurs.Keys);
            Assert.Equal(Contenu, File.ReadAllBytes(Path.Combine(repertoire, "1.bin")));
            Assert.Equal(Contenu, File.ReadAllBytes(Path.Combine(repertoire, "2.bin")));
            Assert.Equal(Contenu.Length, progressionsParUrl[serveur.Url + "fichier2"]);
        }

        [Fact]
        public void EnvoyerFormData_ChampsEtFichierArriventAuServeur()
        {
            Directory.CreateDirectory(repertoire);
            string fichier = Path.Combine(repertoire, "piece.txt");
            File.WriteAllText(fichier, "contenu de la pièce");

            // One text field with an accent and one file field; with EstFichier set, the second
            // value is a path whose content is uploaded.
            http.EnvoyerFormData(serveur.Url + "formulaire", new[]
            {
                new BRIDATOHttp.BRIDATOHttpFormData("champ", "valeur é"),
                new BRIDATOHttp.BRIDATOHttpFormData("piece", fichier) { EstFichier = true },
            });

            Assert.Equal((true, "reçu"), AttendreFin());
            string corps = Assert.Single(corpsRecus);
            // Expected multipart layout: a boundary in the content type, CRLF separators, UTF-8
            // text, and a file part carrying its file name and application/octet-stream.
            Assert.StartsWith("multipart/form-data; boundary=", corps);
            Assert.Contains("Content-Disposition: form-data; name=\"champ\"\r\n\r\nvaleur é\r\n", corps);
            Assert.Contains("name=\"piece\"; filename=\"piece.txt\"\r\nContent-Type: application/octet-stream\r\n\r\ncontenu de la pièce\r\n", corps);
        }

        [Fact]
        public void UrlOuDestinationManquante_Levent()
        {
            // Argument checks throw a plain Exception with these exact messages, and an empty or a
            // null URL both count as missing.
            Assert.Equal("Une url est nécessaire.", Assert.Throws<Exception>(() => http.TelechargerFichier("", "x")).Message);
            Assert.Equal("Un fichier de destination est nécessaire.", Assert.Throws<Exception>(() => http.TelechargerFichier(serveur.Url, "")).Message);
            Assert.Equal("Une url est nécessaire.", Assert.Throws<Exception>(() => http.EnvoyerFormData(null, new BRIDATOHttp.BRIDATOHttpFormData[0])).Message);
        }
    }
}
