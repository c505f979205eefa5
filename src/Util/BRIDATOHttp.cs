/*
 * Wraps HTTP transfers with progress and completion events. A single download and a multipart form
 * POST each run on a background task using HttpWebRequest with a shared cookie container, user
 * agent and timeout, while TelechargerFichiers downloads many files in parallel with HttpClient.
 * The two single-transfer methods share one cancellation source, so starting one cancels the
 * previous, and StopTransfert cancels whichever is current. They return at once and report only
 * through ProgressionChange and FinTransfert, raised on the worker thread; the parallel download
 * reports per URL and returns its failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRIDATO.Util
{
    public class BRIDATOHttp
    {
        public delegate void ProgressionChangeHandler(long tailleTotale, long tailleEnCours);
        public delegate void ProgressionMultipleChangeHandler(string url, long tailleTotale, long tailleEnCours);
        public delegate void FinTransfertHandler(bool success, string message);

        /// <summary>
        /// Describes one form field; the constructor leaves EstFichier false, and when it is set
        /// Valeur is read as a file path.
        /// </summary>
        public class BRIDATOHttpFormData
        {
            public string Nom { get; set; }
            public string Valeur { get; set; }
            public bool EstFichier { get; set; }

            public BRIDATOHttpFormData(string nom, string valeur)
            {
                Nom = nom;
                Valeur = valeur;
            }
        }

        /// <summary>
        /// Accumulates named text and file parts and serializes them as a multipart/form-data body
        /// using the boundary in ContentType. Names are dictionary keys, so adding the same name
        /// twice throws ArgumentException.
        /// </summary>
        private class MultipartFormData
        {
            private const string EnteteModeleTexteFormData = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n";
            private const string EnteteModeleFichierFormData = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n";
            private readonly Dictionary<string, Object> _postData = new Dictionary<string, Object>();
            private readonly string _mimeBoundary;

            public string ContentType { get; }

            public MultipartFormData()
            {
                // The boundary joins dashes, the enclosing class name and the current tick count
                // in hex.
                _mimeBoundary = "----------------" + this.GetType().DeclaringType.Name + DateTime.Now.Ticks.ToString("x");
                ContentType = "multipart/form-data; boundary=" + _mimeBoundary;
            }

            /// <summary>
            /// Each Ajouter overload skips a null value, so an optional field is simply absent from
            /// the body.
            /// </summary>
            public void Ajouter(string nom, int? valeur)
            {
                if (valeur != null)
                {
                    _postData.Add(nom, valeur.Value.ToString());
                }
            }

            public void Ajouter(string nom, long? valeur)
            {
                if (valeur != null)
                {
                    _postData.Add(nom, valeur.Value.ToString());
                }
            }

            public void Ajouter(string nom, string valeur)
            {
                if (valeur != null)
                {
                    _postData.Add(nom, valeur);
                }
            }

            /// <summary>
            /// A null or nonexistent file is skipped without error, and the part's file name falls
            /// back to the file's own name when nomDuFichier is blank.
            /// </summary>
            public void Ajouter(string nom, FileInfo fichier, string nomDuFichier = null)
            {
                if (fichier != null && fichier.Exists)
                {
                    var nomFichier = nomDuFichier;
                    if (string.IsNullOrWhiteSpace(nomFichier))
                    {
                        nomFichier = fichier.Name;
                    }
                    if (!string.IsNullOrWhiteSpace(nomFichier))
                    {
                        _postData.Add(nom, new FichierMultipart(fichier, nomFichier));
                    }
                }
            }

            public void Ajouter(string nom, Stream stream, string nomDuFichier)
            {
                if (stream != null && !string.IsNullOrWhiteSpace(nomDuFichier))
                {
                    _postData.Add(nom, new FichierMultipart(stream, nomDuFichier));
                }
            }

            /// <summary>
            /// Writes parts in dictionary enumeration order, each text part ending with CRLF, then
            /// the closing boundary with no trailing CRLF. Returns false only for a null target; a
            /// value of any other type throws.
            /// </summary>
            public bool EcrireDansLeStream(Stream stream)
            {
                if (stream == null)
                {
                    return false;
                }
                byte[] novaLinha;
                foreach (var nom in _postData.Keys)
                {
                    if (_postData[nom] is string)
                    {
                        novaLinha = Encoding.UTF8.GetBytes(string.Format(EnteteModeleTexteFormData, _mimeBoundary, nom, _postData[nom]));
                        stream.Write(novaLinha, 0, novaLinha.Length);
                    }
                    else
                    {
                        if (_postData[nom] is FichierMultipart fichier)
                        {
                            if (fichier.Fichier is Stream source)
                            {
                                EcrireFichierStream(nom, fichier.NomFichier, source, stream);
                            }
                            else if (fichier.Fichier is FileInfo fileInfo)
                            {
                                // The file is opened only while its part is written, so its
                                // content is read at serialization time, not when it was added.
                                using var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
                                EcrireFichierStream(nom, fichier.NomFichier, fileStream, stream);
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Type inconnu");
                        }
                    }
                }
                novaLinha = Encoding.UTF8.GetBytes("--" + _mimeBoundary + "--");
                stream.Write(novaLinha, 0, novaLinha.Length);
                return true;
            }

            /// <summary>
            /// Every file part is declared application/octet-stream. Seeking to the start requires
            /// a seekable source, and the trailing CRLF separates the content from the next
            /// boundary.
            /// </summary>
            private void EcrireFichierStream(string nom, string streamNom, Stream streamSource, Stream streamCible)
            {
                byte[] entete = Encoding.UTF8.GetBytes(string.Format(EnteteModeleFichierFormData, _mimeBoundary, nom, streamNom, "application/octet-stream"));
                streamCible.Write(entete, 0, entete.Length);
                streamSource.Seek(0, SeekOrigin.Begin);
                streamSource.CopyTo(streamCible);
                entete = Encoding.UTF8.GetBytes("\r\n");
                streamCible.Write(entete, 0, entete.Length);
            }

            private class FichierMultipart
            {
                public object Fichier { get; }
                public string NomFichier { get; }

                public FichierMultipart(object fichier, string nomFichier)
                {
                    Fichier = fichier;
                    NomFichier = nomFichier;
                }
            }
        }

        /// <summary>
        /// Shared by every HttpWebRequest this instance makes, so cookies set by one response go
        /// out with later requests.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly string _userAgent;
        private readonly int _timeout;
        /// <summary>
        /// Token source of the transfer started last by TelechargerFichier or EnvoyerFormData.
        /// </summary>
        private CancellationTokenSource _ctSource;

        public event ProgressionChangeHandler ProgressionChange;
        public event ProgressionMultipleChangeHandler ProgressionMultipleChange;
        public event FinTransfertHandler FinTransfert;

        public BRIDATOHttp()
        {
            // ServicePointManager is process-wide, so this adds TLS 1.1 and 1.2 for every
            // connection in the process while keeping the protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _userAgent = this.GetType().Name + " 1.0";
            // Milliseconds, applied to HttpWebRequest.Timeout.
            _timeout = 20000;
        }

        /// <summary>
        /// Only sets the flag that the copy loops check between buffers; a read already blocked is
        /// not interrupted.
        /// </summary>
        public void StopTransfert()
        {
            _ctSource?.Cancel();
        }

        #region Fichier

        /// <summary>
        /// Checks the arguments and creates the directory synchronously, then downloads in the
        /// background. FinTransfert receives the destination path on success, or a message on
        /// failure or cancellation.
        /// </summary>
        public void TelechargerFichier(string url, string destination)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception("Une url est nécessaire.");
            }
            if (string.IsNullOrEmpty(destination))
            {
                throw new Exception("Un fichier de destination est nécessaire.");
            }
            string path = Path.GetDirectoryName(destination);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Cancelling before replacing makes a transfer still running from an earlier call stop
            // at its next buffer.
            _ctSource?.Cancel();
            var tokenSource = new CancellationTokenSource();
            _ctSource = tokenSource;
            // If the token is cancelled before the task starts, the task never runs and
            // FinTransfert is not raised.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = _userAgent;
                    request.Timeout = _timeout;
                    request.Method = "GET";
                    request.CookieContainer = _cookies;

                    long tailleTotale;
                    long tailleEnCours = 0;
                    using (var response = (HttpWebResponse)request.GetResponseAsync().Result)
                    {
                        // ContentLength is -1 when the server sends no length, and that value is
                        // passed on to the progress events.
                        tailleTotale = response.ContentLength;
                        ProgressionChange?.Invoke(tailleTotale, tailleEnCours);
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (var fileStream = File.Create(destination))
                            {
                                byte[] buffer = new byte[65536];
                                int nLus;
                                int compteurPourReportProgression = 0;
                                while (!tokenSource.Token.IsCancellationRequested && (nLus = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fileStream.Write(buffer, 0, nLus);
                                    tailleEnCours += nLus;
                                    compteurPourReportProgression++;
                                    // Progress is raised every tenth read, which is at most 640
                                    // KiB with the 64 KiB buffer, plus once before and once after
                                    // the loop.
                                    if (compteurPourReportProgression % 10 == 0)
                                    {
                                        ProgressionChange?.Invoke(tailleTotale, tailleEnCours);
                                    }
                                }
                                ProgressionChange?.Invoke(tailleTotale, tailleEnCours);
                            }
                        }
                    }

                    // Cancellation is checked after the streams are closed, so the partial file is
                    // released before the finally block deletes it.
                    if (tokenSource.Token.IsCancellationRequested)
                    {
                        FinTransfert?.Invoke(false, "Transfert annulé");
                    }
                    else
                    {
                        FinTransfert?.Invoke(true, destination);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure deletes the possibly partial file, and the inner exception's
                    // message is joined on a new line.
                    TryDeleteFile(destination);
                    var messageErreur = ex.Message;
                    if (ex.InnerException != null)
                    {
                        messageErreur += Environment.NewLine + ex.InnerException.Message;
                    }
                    FinTransfert?.Invoke(false, messageErreur);
                }
                finally
                {
                    if (tokenSource.Token.IsCancellationRequested)
                    {
                        TryDeleteFile(destination);
                    }
                }
            }, tokenSource.Token);
        }

        /// <summary>
        /// Argument and directory errors from the first pass are recorded per URL, but every entry
        /// is still downloaded, and a later download error replaces the recorded one. An empty
        /// result means all succeeded.
        /// </summary>
        public async Task<ConcurrentDictionary<string, Exception>> TelechargerFichiers(Dictionary<string, string> destinationParUrl)
        {
            var erreurParUrl = new ConcurrentDictionary<string, Exception>();
            
            foreach (var (url, destination) in destinationParUrl.Select(T => (T.Key, T.Value)))
            {
                try
                {
                    if (string.IsNullOrEmpty(url))
                    {
                        throw new Exception("Une url est nécessaire.");
                    }
                    if (string.IsNullOrEmpty(destination))
                    {
                        throw new Exception("Un fichier de destination est nécessaire.");
                    }
                    string path = Path.GetDirectoryName(destination);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception ex)
                {
                    erreurParUrl[url] = ex;
                }
            }
            
            // One HttpClient serves all downloads concurrently; it does not use this instance's
            // cookies, user agent, timeout or cancellation source.
            using var httpClient = new HttpClient();
            await Task.WhenAll(destinationParUrl.Keys
                .Select(url => DownloadSingleFileAsync(httpClient, url, destinationParUrl[url], erreurParUrl)));

            return erreurParUrl;
        }

        /// <summary>
        /// Any failure is stored under its URL instead of thrown, so Task.WhenAll completes
        /// normally.
        /// </summary>
        private async Task DownloadSingleFileAsync(HttpClient httpClient, string url, string destination,
            ConcurrentDictionary<string, Exception> erreurParUrl)
        {
            var fichierCree = false;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk rather than buffered in memory.
                using var reponseHttp = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                reponseHttp.EnsureSuccessStatusCode();

                // -1 tells ProgressionMultipleChange handlers that the length is unknown.
                var tailleTotaleFichier = reponseHttp.Content.Headers.ContentLength ?? -1L;

                const int tailleTampon = 81_920;

                using var fluxEntree = await reponseHttp.Content.ReadAsStreamAsync();
                using var fluxSortie = new FileStream(destination, FileMode.Create, FileAccess.Write,
                    FileShare.None, tailleTampon, true);
                // Set only after the file is opened, so a request that fails earlier never deletes
                // a file already at the destination.
                fichierCree = true;

                var tampon = new byte[tailleTampon];
                long tailleTotaleLue = 0;
                int tailleLue;
                
                while ((tailleLue = await fluxEntree.ReadAsync(tampon, 0, tampon.Length)) > 0)
                {
                    await fluxSortie.WriteAsync(tampon, 0, tailleLue);
                    tailleTotaleLue += tailleLue;
                    // Raised after every chunk, possibly from several downloads at once on
                    // different threads.
                    ProgressionMultipleChange?.Invoke(url, tailleTotaleFichier, tailleTotaleLue);
                }
            }
            catch (Exception ex)
            {
                // The using declarations in the try block are disposed before the catch runs, so
                // the output file is closed by the time it is deleted.
                erreurParUrl[url] = ex;
                if (fichierCree)
                {
                    TryDeleteFile(destination);
                }
            }
        }

        #endregion Fichier

        #region Post Form

        /// <summary>
        /// Builds the body from data, writes it to a temporary file, then uploads that file in the
        /// background; FinTransfert receives the response body on success. A file entry whose path
        /// does not exist is silently left out.
        /// </summary>
        public void EnvoyerFormData(string url, BRIDATOHttpFormData[] data)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception("Une url est nécessaire.");
            }
            _ctSource?.Cancel();
            var tokenSource = new CancellationTokenSource();
            _ctSource = tokenSource;
            string tempFile = null;
            string resultat = string.Empty;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var formData = new MultipartFormData();
                    foreach (var valeur in data)
                    {
                        if (valeur.EstFichier)
                        {
                            formData.Ajouter(valeur.Nom, new FileInfo(valeur.Valeur));
                        }
                        else
                        {
                            formData.Ajouter(valeur.Nom, valeur.Valeur);
                        }
                    }

                    //Creation d'un fichier temp, comme cela nous lisons la taille exacte
                    tempFile = Path.GetTempFileName();
                    using (var fichierTemp = File.OpenWrite(tempFile))
                    {
                        formData.EcrireDansLeStream(fichierTemp);
                    }
                    long tailleEnCours = 0;
                    // The total is the exact body length in bytes, so an upload that is not
                    // cancelled ends with a progress event equal to it.
                    long tailleTotale = new FileInfo(tempFile).Length;
                    ProgressionChange?.Invoke(tailleTotale, tailleEnCours);

                    //Envoi de la requete
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = _userAgent;
                    request.Timeout = _timeout;
                    request.Method = "POST";
                    request.CookieContainer = _cookies;
                    request.ContentType = formData.ContentType;
                    // The request stream is closed before the response is requested, which
                    // completes the body.
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        using (var fichierTemp = File.OpenRead(tempFile))
                        {
                            byte[] buffer = new byte[65536];
                            int bytesRead;
                            int compteurPourReportProgression = 0;
                            // Cancellation only stops sending the rest of the body; the response
                            // is still awaited before FinTransfert reports the cancel.
                            while (!tokenSource.Token.IsCancellationRequested && (bytesRead = fichierTemp.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                requestStream.Write(buffer, 0, bytesRead);
                                tailleEnCours += bytesRead;
                                compteurPourReportProgression++;
                                if ((compteurPourReportProgression % 10) == 0)
                                {
                                    ProgressionChange?.Invoke(tailleTotale, tailleEnCours);
                                }
                            }
                            ProgressionChange?.Invoke(tailleTotale, tailleEnCours);
                        }
                    }

                    //Lecture du contenu
                    using (var response = (HttpWebResponse)request.GetResponseAsync().Result)
                    {
                        using var readerReponse = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                        resultat = readerReponse.ReadToEnd();
                    }

                    if (tokenSource.Token.IsCancellationRequested)
                    {
                        FinTransfert?.Invoke(false, "Transfert annulé");
                    }
                    else
                    {
                        FinTransfert?.Invoke(true, resultat);
                    }
                }
                catch (Exception ex)
                {
                    var messageErreur = ex.Message;
                    if (ex.InnerException != null)
                    {
                        messageErreur += Environment.NewLine + ex.InnerException.Message;
                    }
                    FinTransfert?.Invoke(false, messageErreur);
                }
                finally
                {
                    // Runs on every path; tempFile is still null if the failure came before it was
                    // created, and TryDeleteFile ignores that.
                    TryDeleteFile(tempFile);
                }
            }, tokenSource.Token);
        }
        #endregion Post Form
        /// <summary>
        /// Ignores null or empty names and swallows any exception from File.Delete.
        /// </summary>
        private void TryDeleteFile(string file)
        {
            try
            {
                if (!string.IsNullOrEmpty(file))
                {
                    File.Delete(file);
                }
            }
            catch { }
        }
    }
}
