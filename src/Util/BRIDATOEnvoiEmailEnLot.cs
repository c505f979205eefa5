/*
 * Sends .eml files dropped into a watched directory in batches, over one SMTP connection per
 * batch. Each write event adds the file's path to a shared set under a lock. Once the set reaches
 * the batch size, the whole set is sent: connect, then authenticate by login or by OpenId OAuth2
 * with token refresh, then load, re-encode and send each file. OnEnvoiEnLot is raised for each
 * email, each file is deleted, and failures are recorded in a .err file. DemarrerEnvoiEnLot must
 * run first to set the directory; ArreterEnvoiEnLot stops watching and sends every .eml still
 * there, and RecupererListeErreurs reads the .err files back.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using BRIDATO.Log;

namespace BRIDATO.Util
{
    /// <summary>
    /// Envoi d'emails en lot
    /// </summary>
    public class BRIDATOEnvoiEmailEnLot
    {
        /// <summary>
        /// Batch size; the default 10 is replaced by the value passed to DemarrerEnvoiEnLot.
        /// </summary>
        private int _nombreMailsParEnvoi = 10;
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher();
        /// <summary>
        /// One client is shared by every batch; batches run only under _lockFichiersEML, so one
        /// batch uses it at a time, connecting at its start and disconnecting at its end.
        /// </summary>
        private readonly SmtpClient _client = new SmtpClient();
        /// <summary>
        /// Paths waiting for the next batch, filled by OnEmlChanged and emptied when a batch is
        /// taken; guarded by _lockFichiersEML.
        /// </summary>
        private readonly HashSet<string> _fichiersEML = new HashSet<string>();
        private readonly object _lockFichiersEML = new object();
        private readonly BRIDATOSmtpConfig _smtpConfig;
        /// <summary>
        /// Connection attempts allowed when they end in TimeoutException; any other connection
        /// error stops the batch at once.
        /// </summary>
        private const int _nombreEchecConnexionSmtpMax = 3;
        /// <summary>
        /// Send attempts per email before it is recorded as an error.
        /// </summary>
        private const int _nombreEssaiEnvoiEmailMax = 3;

        /// <summary>
        /// Gestion des statuts de l'envoi des emails
        /// </summary>
        public enum CodeStatut
        {
            /// <summary>
            /// Succes is raised per sent email, ErreurEmail per failed email with its ids, and
            /// ErreurSMTP once per failed connection with both ids set to 0.
            /// </summary>
            Succes = 1,
            ErreurEmail = 2,
            ErreurSMTP = 3
        }

        /// <summary>
        /// Prototype du retour principal du composant
        /// Cf. OnEnvoiEnLot
        /// </summary>
        /// <param name="codeStatut">Code statut du résultat</param>
        /// <param name="message">Message d'information ou détail de l'erreur du résultat</param>
        /// <param name="factId">Identifiant de facture</param>
        /// <param name="corId">Identifiant de correspondant</param>
        public delegate void EnvoiEnLotHandler(CodeStatut codeStatut, string message, long factId, long corId);

        /// <summary>
        /// Evenement levé après chaque envoi d'un email
        /// </summary>
        public event EnvoiEnLotHandler OnEnvoiEnLot;

        /// <summary>
        /// Indique si un nouveau token est disponible par le système d'envoi
        /// </summary>
        public bool NouveauTokenDisponible { get; private set; }

        /// <summary>
        /// Contient le token de sécurité au format json simple ou encrypté
        /// </summary>
        public string BridatoToken => _smtpConfig?.password;

        /// <summary>
        /// estSSL true maps to SSLTLS, which connects with SecureSocketOptions.Auto; false maps to
        /// Aucune, a plain connection.
        /// </summary>
        public BRIDATOEnvoiEmailEnLot(string serveur, int port = 25, bool estSSL = false, string username = "", string password = "") : this(serveur, port, estSSL ? BRIDATOEmailEnumSecurite.SSLTLS : BRIDATOEmailEnumSecurite.Aucune, username, password)
        { }

        /// <summary>
        /// The int is cast without a check; any value other than SSLTLS, TLS or OpenId connects
        /// without security. For OpenId, the two strings later feed the options and token built in
        /// SendEmailEMLenLot.
        /// </summary>
        public BRIDATOEnvoiEmailEnLot(string serveur, int port, int typeSecurite, string usernameOuOptions, string passOuBridatoToken) : this(serveur, port, (BRIDATOEmailEnumSecurite)typeSecurite, usernameOuOptions, passOuBridatoToken)
        { }

        public BRIDATOEnvoiEmailEnLot(string serveur, int port, BRIDATOEmailEnumSecurite typeSecurite, string usernameOuOptions, string passOuBridatoToken)
        {
            _smtpConfig = new BRIDATOSmtpConfig()
            {
                host = serveur,
                port = port,
                typeSecurite = typeSecurite,
                username = usernameOuOptions,
                password = passOuBridatoToken
            };
        }

        /// <summary>
        /// password stays unset here, so BridatoToken returns null until a refreshed token is
        /// written back.
        /// </summary>
        public BRIDATOEnvoiEmailEnLot(string serveur, int port, OpenId.Modeles.BRIDATOOpenIdOptions options, BRIDATOOpenIdTokenEmail token)
        {
            _smtpConfig = new BRIDATOSmtpConfig()
            {
                host = serveur,
                port = port,
                typeSecurite = BRIDATOEmailEnumSecurite.OpenId,
                openIdOptions = options,
                openIdTokenEmail = token
            };
        }

        /// <summary>
        /// Keeps the caller's object, so a token refresh in SendEmailEMLenLot also changes that
        /// object's password and openIdTokenEmail.
        /// </summary>
        public BRIDATOEnvoiEmailEnLot(BRIDATOSmtpConfig smtpConfig)
        {
            _smtpConfig = smtpConfig;
        }

        /// <summary>
        /// Démarrer l'envoi en lot
        /// </summary>
        /// <param name="chemin">Chemin du répertoire à surveiller</param>
        /// <param name="nombreMailsParEnvoi">Nombre de mails à envoyer par lot</param>
        /// <returns></returns>
        public bool DemarrerEnvoiEnLot(string chemin, int nombreMailsParEnvoi)
        {
            // Set before the directory check, so it changes even when the call throws.
            _nombreMailsParEnvoi = nombreMailsParEnvoi;

            if (!Directory.Exists(chemin))
            {
                throw new Exception("Le répertoire à surveiller n'existe pas : " + chemin);
            }

            _watcher.Path = chemin;
            _watcher.Filter = "*.eml";
            // A file can raise several change events while it is written; the set in _fichiersEML
            // keeps each path only once per batch.
            // Only writes: reading a file to send it raises LastAccess (every read under Linux), which queued
            // the sent and deleted file again.
            _watcher.NotifyFilter = NotifyFilters.LastWrite;
            // Removing before adding keeps a single subscription when the method is called again;
            // the delegates compare equal by target and method.
            _watcher.Changed -= new FileSystemEventHandler(OnEmlChanged);
            _watcher.Changed += new FileSystemEventHandler(OnEmlChanged);
            // From here on, OnEmlChanged runs on watcher threads.
            _watcher.EnableRaisingEvents = true;

            return true;
        }

        /// <summary>
        /// Arrêter l'envoi en lot et se termine en envoyant les messages restants
        /// </summary>
        /// <returns></returns>
        public bool ArreterEnvoiEnLot()
        {
            // Disabled first so no new event starts a batch during the final send; the lock then
            // waits for any batch already running.
            _watcher.EnableRaisingEvents = false;

            lock (_lockFichiersEML)
            {
                HashSet<string> emlRestantsAEnvoyer = new HashSet<string>();
                // The directory is rescanned instead of reusing _fichiersEML, so files never
                // queued, or left behind by a failed connection, are sent too. _watcher.Path must
                // already have been set by DemarrerEnvoiEnLot.
                emlRestantsAEnvoyer.UnionWith(Directory.GetFiles(_watcher.Path, "*.eml", SearchOption.TopDirectoryOnly));
                _fichiersEML.Clear();

                SendEmailEMLenLot(emlRestantsAEnvoyer);
            }

            return true;
        }

        /// <summary>
        /// Récupérer les erreurs du répertoire de surveillance
        /// </summary>
        /// <returns>Liste des erreurs</returns>
        public List<BRIDATOErreurEnvoiEmailEnLot> RecupererListeErreurs()
        {
            var erreurs = new List<BRIDATOErreurEnvoiEmailEnLot>();

            // .err files are not removed here, so each call returns every error recorded so far.
            var fichiersErreur = new List<string>(Directory.GetFiles(_watcher.Path, "*.err"));

            foreach (var fileName in fichiersErreur)
            {
                // For example "123_456.eml.err" splits into 123, 456, "eml" and "err", giving
                // factId 123 and correspId 456.
                RecupererIdsDansNomDeFichier(fileName, out long factId, out long correspId);

                var err = new BRIDATOErreurEnvoiEmailEnLot(factId, correspId, File.ReadAllText(fileName));

                erreurs.Add(err);
            }

            return erreurs;
        }

        private void OnEmlChanged(object sender, FileSystemEventArgs e)
        {
            // Envoyer les emails de la liste 
            lock (_lockFichiersEML)
            {
                // Stays empty unless the threshold is reached; SendEmailEMLenLot then returns at
                // once without connecting.
                var emlAEnvoyer = new HashSet<string>();
                // An event raised while a batch held the lock may name a file that batch has since
                // sent and deleted.
                if (File.Exists(e.FullPath))
                {
                    _fichiersEML.Add(e.FullPath);
                }

                // With a batch size of 10, the event for the tenth distinct path sends all ten; a
                // size of 1 sends each file on its first event.
                if (_fichiersEML.Count >= _nombreMailsParEnvoi)
                {
                    BRIDATOLog.Log(BRIDATOEnumLogMetier.Util, BRIDATOEnumLogClasse.Information,
                            $"Déclencheur envoi de {_fichiersEML.Count} mail(s)");

                    emlAEnvoyer.UnionWith(_fichiersEML);
                    _fichiersEML.Clear();
                }

                // Runs inside the lock, so later events wait until this batch, including the
                // OnEnvoiEnLot handlers, has finished.
                SendEmailEMLenLot(emlAEnvoyer);
            }
        }

        /// <summary>
        /// Returns false only when connection or authentication fails; then no file of the set is
        /// sent or deleted, and only a new write to a file or ArreterEnvoiEnLot queues it again.
        /// Failures of single emails still return true.
        /// </summary>
        private bool SendEmailEMLenLot(HashSet<string> emlAEnvoyer)
        {
            int nbTentatives = 0;

            if (emlAEnvoyer.Count < 1)
            {
                return true;
            }

            // Loops only to retry after TimeoutException; success reaches the break at the end,
            // and every other outcome returns.
            for (; ; )
            {
                try
                {
                    // 60 secondes timeout
                    _client.Timeout = 60000;

                    //
                    // Gestion de la sécurité et connexion
                    //
                    switch (_smtpConfig.typeSecurite)
                    {
                        case BRIDATOEmailEnumSecurite.SSLTLS:
                        case BRIDATOEmailEnumSecurite.TLS:
                        case BRIDATOEmailEnumSecurite.OpenId:
                            // Auto lets MailKit choose implicit TLS or STARTTLS from the port and
                            // from what the server offers.
                            _client.Connect(_smtpConfig.host, _smtpConfig.port, SecureSocketOptions.Auto);
                            break;
                        default:
                            // Aucune and any unknown value connect in clear.
                            _client.Connect(_smtpConfig.host, _smtpConfig.port, SecureSocketOptions.None);
                            break;
                    }

                    //
                    // Gestion de l'authentification
                    //
                    if (_smtpConfig.typeSecurite == BRIDATOEmailEnumSecurite.OpenId)
                    {
                        // With the string constructors, the token is built from the password and
                        // the options from the username.
                        if (_smtpConfig.openIdTokenEmail == null)
                        {
                            _smtpConfig.openIdTokenEmail = new BRIDATOOpenIdTokenEmail(_smtpConfig.password);
                        }

                        if (_smtpConfig.openIdOptions == null)
                        {
                            _smtpConfig.openIdOptions = new OpenId.Modeles.BRIDATOOpenIdOptions(_smtpConfig.username);
                        }

                        var myClient = new OpenId.Client.BRIDATOOpenIdClient(_smtpConfig.openIdOptions);

                        // Authentification (Blocant)
                        Task<OpenId.Client.BRIDATOOpenIdResult> task = Task.Run(() => myClient.LoginAsync(_smtpConfig.openIdTokenEmail, false, default(CancellationToken)));

                        task.Wait();

                        OpenId.Client.BRIDATOOpenIdResult result = task.Result;

                        if (!result.Success)
                        {
                            throw new Exception(result.ErrorMessage);
                        }

                        // A refreshed token replaces the stored one and is written back into
                        // password, so BridatoToken exposes it and NouveauTokenDisponible tells
                        // the caller to save it.
                        if (result.Reponse != null)
                        {
                            _smtpConfig.openIdTokenEmail = new BRIDATOOpenIdTokenEmail(result);
                            _smtpConfig.password = _smtpConfig.openIdTokenEmail.GenererJson();
                            NouveauTokenDisponible = true;
                        }
                        // OAuth2 SASL uses the token's address and access token, whether refreshed
                        // or not.
                        _client.Authenticate(new SaslMechanismOAuth2(_smtpConfig.openIdTokenEmail.EmailAddress, _smtpConfig.openIdTokenEmail.AccessToken));
                    }
                    else if (!string.IsNullOrWhiteSpace(_smtpConfig.username) && !string.IsNullOrWhiteSpace(_smtpConfig.password))
                    {
                        _client.Authenticate(_smtpConfig.username, _smtpConfig.password);
                    }
                }
                catch (TimeoutException te)
                {
                    // Disconnect(false) closes without sending QUIT. Trace: a timeout on the first
                    // or second attempt waits 100 ms and retries; a third timeout raises
                    // ErreurSMTP and ends the batch.
                    _client.Disconnect(false);
                    nbTentatives++;

                    if (nbTentatives == _nombreEchecConnexionSmtpMax)
                    {
                        OnEnvoiEnLot?.Invoke(CodeStatut.ErreurSMTP, te.Message, 0, 0);
                        return false;
                    }

                    Thread.Sleep(100);
                    continue;
                }
                catch (Exception e)
                {
                    // Any other error, including a failed OpenId login, ends the batch at once;
                    // the ids are 0 because no single email is involved.
                    _client.Disconnect(false);
                    OnEnvoiEnLot?.Invoke(CodeStatut.ErreurSMTP, e.Message, 0, 0);
                    return false;
                }

                break;
            }

            // The ids are taken from the file name before loading, so a failure can still report
            // them.
            foreach (var item in emlAEnvoyer)
            {
                long factId, correspId;

                RecupererIdsDansNomDeFichier(item, out factId, out correspId);

                try
                {
                    MimeMessage message = MimeMessage.Load(item);

                    // Assigning each value back makes MimeKit re-encode the header from its
                    // decoded text; body part headers get the same treatment below.
                    foreach (var header in message.Headers)
                    {
                        header.Value = header.Value;
                    }

                    foreach (var bloc in message.BodyParts)
                    {
                        foreach (var header in bloc.Headers)
                        {
                            header.Value = header.Value;
                        }
                    }

                    foreach (var part in message.BodyParts.OfType<TextPart>())
                    {
                        // Text parts labelled ISO-8859-1 are relabelled as code page 1252 before
                        // their text is written back.
                        if (part.ContentType.CharsetEncoding == Encoding.GetEncoding("ISO-8859-1"))
                        {
                            part.ContentType.CharsetEncoding = Encoding.GetEncoding(1252);
                        }

                        // Reading the text and assigning it back rewrites the part's content from
                        // its decoded text.
                        part.Text = part.Text;
                    }

                    string retour;

                    // Nombre d'essais en cas d'erreur de transmission (ex : code 474)
                    for (nbTentatives = 0; ; nbTentatives++)
                    {
                        if (EnvoyerMail(message, out retour))
                        {
                            break;
                        }

                        if (nbTentatives == _nombreEssaiEnvoiEmailMax - 1)
                        {
                            throw new Exception(retour);
                        }
                    }

                    // retour holds "OK" here.
                    OnEnvoiEnLot?.Invoke(CodeStatut.Succes, retour, factId, correspId);
                }
                catch (Exception ex)
                {
                    // For "123_456.eml" this writes "123_456.eml.err", which RecupererListeErreurs
                    // reads back; after continue, the finally block still runs.
                    File.WriteAllText(item + ".err", ex.Message);
                    OnEnvoiEnLot?.Invoke(CodeStatut.ErreurEmail, ex.Message, factId, correspId);
                    continue;
                }
                finally
                {
                    // The .eml is deleted whether it was sent or failed, so a failed email is not
                    // retried; its error survives only in the .err file.
                    if (File.Exists(item))
                    {
                        File.Delete(item);
                    }
                }
            }

            // Disconnect(true) sends QUIT; it is reached after every file of the batch has been
            // tried.
            _client.Disconnect(true);

            return true;
        }

        /// <summary>
        /// Called repeatedly for one message by the retry loop, so each step must tolerate a second
        /// run; the Message-ID removal simply finds nothing the second time.
        /// </summary>
        private bool EnvoyerMail(MimeMessage message, out string retour)
        {
            try
            {
                foreach (var part in message.BodyParts.OfType<TextPart>())
                {
                    // Base64, together with the 7-bit constraint below, keeps the text bodies
                    // ASCII on the wire.
                    part.ContentTransferEncoding = ContentEncoding.Base64;
                }

                // Ne dupliquons pas le message id car il existe déja
                message.Headers.Remove("Message-ID");
                message.Prepare(EncodingConstraint.SevenBit);

                _client.Send(message);
                retour = "OK";
                return true;
            }
            catch (Exception x)
            {
                retour = x.Message;
            }
            return false;
        }

        /// <summary>
        /// Takes the first two tokens of the file name split on '_' and '.'; a token that is not a
        /// number gives 0 through TryParse.
        /// </summary>
        private void RecupererIdsDansNomDeFichier(string nomDeFichier, out long factId, out long correspId)
        {
            var ids = Path.GetFileName(nomDeFichier).Split(new char[] { '_', '.' });

            // A name with neither separator has a single token and gives 0 for both ids.
            if (ids.Length > 1)
            {
                long.TryParse(ids[0], out factId);
                long.TryParse(ids[1], out correspId);
            }
            else
            {
                factId = 0;
                correspId = 0;
            }
        }
    }
}
