/*
 * Reads and builds e-mail files with MimeKit, checks French bank account numbers, holds
 * token-validation settings and tests whether a TCP port answers. The reading methods each load
 * the .eml from disk again, and they can render the body, list or extract attachments, or turn the
 * whole message into a BRIDATOParamEmail with inline images embedded as data URIs.
 * PreparerMimeMessage goes the other way: it turns data-URI and local-file images into linked
 * resources referenced by cid, and SauvegarderEmailEML writes the result to disk. Attachment
 * identifiers are positions in msg.Attachments, so RecupererPiecesJointes and
 * TelechargerPieceJointe agree only when both read the same file.
 */
using BRIDATO.Log;
using MimeKit;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static BRIDATO.BRIDATOEnvoiEmail;

namespace BRIDATO.Util
{
    public class BRIDATOEmail
    {
        /// <summary>
        /// A static constructor runs once, before the first use of any static member of the class,
        /// so the resolver is set up before any MimeKit call made here.
        /// </summary>
        static BRIDATOEmail()
        {
            BRIDATOAssemblyResolver.Initialiser();
        }
        /// <summary>
        /// Loads the file on every call and lets the visitor walk the MIME tree; what ends up in
        /// CorpsHTML depends entirely on that visitor.
        /// </summary>
        public static string RecupererCorps(string cheminSortie)
        {
            MimeMessage msg = MimeMessage.Load(cheminSortie);

            // 1) Prépare un visiteur de rendu HTML
            var html = new BRIDATOEmailVisiteurVisualisationHTML();

            // 2) Parcours de l’arbre MIME avec ce visiteur
            msg.Accept(html);

            return html.CorpsHTML;
        }

        public static List<BRIDATOEmailPieceJointe> RecupererPiecesJointes(string cheminSortie)
        {
            MimeMessage msg = MimeMessage.Load(cheminSortie);

            List<BRIDATOEmailPieceJointe> res = new List<BRIDATOEmailPieceJointe>();

            // The identifier is the zero-based position in msg.Attachments, counted the same way
            // as in TelechargerPieceJointe, so the first attachment is 0, the second 1, and so on.
            short i = 0;
            foreach (MimeEntity attachment in msg.Attachments)
            {
                res.Add(new BRIDATOEmailPieceJointe
                {
                    Identifiant = i,
                    Nom = attachment.ContentDisposition.FileName,
                    Taille = BRIDATOEmailVisiteurVisualisationHTML.CalculerTaillePieceJointe(attachment),
                });
                i++;
            }

            return res;
        }

        /// <summary>
        /// Returns null when idPieceJointe is negative or not below the attachment count, for
        /// example 3 on a message with three attachments.
        /// </summary>
        public static BRIDATOEmailPieceJointe TelechargerPieceJointe(string cheminSortie, short idPieceJointe)
        {

            // Charger le message MIME
            MimeMessage msg = MimeMessage.Load(cheminSortie);
            short i = 0;
            // Parcourir les pièces jointes
            foreach (MimeEntity attachment in msg.Attachments)
            {
                if (i == idPieceJointe)
                {
                    // Récupérer le nom
                    string filename = attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name;

                    // Lire les bytes depuis la pièce jointe
                    using (var memoryStream = new MemoryStream())
                    {
                        // An attached message is written out whole as MIME text rather than
                        // decoded; other parts are decoded from their transfer encoding, such as
                        // base64, to raw bytes.
                        if (attachment is MessagePart messagePart)
                        {
                            // attachment.Message : MimeMessage
                            messagePart.Message.WriteTo(memoryStream);
                        }
                        else
                        {
                            // cas standard : MimePart
                            ((MimePart)attachment).Content.DecodeTo(memoryStream);
                        }

                        // The bytes are copied out before the using block disposes the stream.
                        byte[] fileBytes = memoryStream.ToArray();

                        return new BRIDATOEmailPieceJointe
                        {
                            Nom = filename,
                            MimeType = attachment.ContentType.MimeType,
                            Bytes = fileBytes
                        };
                    }
                }
                i++;
            }
            return null;
        }

        /// <summary>
        /// Any exception is logged and turned into a null result. When piecesJointesPath is null,
        /// attachments are listed by name only and nothing is written to disk.
        /// </summary>
        public static BRIDATOParamEmail RecupererEmail(string emlPath, string piecesJointesPath)
        {
            try
            {
                // Each address is rendered with ToString, so display names stay in the strings.
                string[] ConvertInternetAddressList(InternetAddressList list)
                {
                    return list.Select(adresse => adresse.ToString())
                            .ToArray();
                }

                MimeMessage mm = MimeMessage.Load(emlPath);
                BRIDATOParamEmail paramEmail = new BRIDATOParamEmail
                {
                    expediteur = mm.From.ToString(),
                    destinataires = ConvertInternetAddressList(mm.To),
                    sujet = mm.Subject,
                    body = mm.TextBody,
                    CC = ConvertInternetAddressList(mm.Cc),
                    CCi = ConvertInternetAddressList(mm.Bcc),
                    piecesJointes = null
                };

                // Years up to and including 1970 are treated as no date and give an empty string.
                // Otherwise the clock time held in the DateTimeOffset is formatted as it is,
                // without conversion to local time.
                paramEmail.dateEnvoi = mm.Date.Year <= 1970 ? "" : BRIDATODate.DateTimeVersDateChaine(mm.Date.DateTime, BRIDATODate.Format.AAAAMMJJHHMMSS);
                // Rewrites the charset of meta tags while keeping the quote and the rest of the
                // tag. For example, <meta charset="utf-8"> gives group 1 <meta charset=", group 2
                // utf-8 and group 3 ">, so it becomes <meta charset="Windows-1252">. Without an
                // HTML part the text body is used, which can be null.
                paramEmail.bodyHTML = mm.HtmlBody != null
                    ? Regex.Replace(
                        mm.HtmlBody,
                        @"(<meta\b[^>]*\bcharset\s*=\s*[""']?)([^""'>\s]+)([""']?[^>]*>)",
                        "$1Windows-1252$3")
                    : mm.TextBody;

                // Only a multipart body can hold parts referenced by cid; the step is skipped when
                // there is no body text to rewrite.
                if (mm.Body is Multipart && paramEmail.bodyHTML != null)
                {
                    // Builds a map from Content-ID to data URI. Only the first part per Content-ID
                    // is kept, so ToDictionary does not throw on duplicates.
                    var partsByCid = mm.BodyParts
                                        .OfType<MimePart>()
                                        .Where(p => !string.IsNullOrEmpty(p.ContentId))
                                        .GroupBy(p => p.ContentId)
                                        .Select(p => p.First()) // Assurez-vous qu'il n'y a pas de doublons
                                        .ToDictionary(p => p.ContentId, p =>
                                        {
                                            // A base64 part is already encoded, so its encoded
                                            // stream is read as text and reused; other encodings
                                            // are decoded and then base64-encoded. A PNG part
                                            // therefore gives "data:image/png;base64," followed by
                                            // its encoded bytes.
                                            if (p.ContentTransferEncoding == ContentEncoding.Base64)
                                            {
                                                return "data:" + p.ContentType.MimeType + ";base64," + new StreamReader(p.Content.Stream).ReadToEnd();
                                            }
                                            else
                                            {
                                                using (var ms = new MemoryStream())
                                                {
                                                    p.Content.DecodeTo(ms);
                                                    return "data:" + p.ContentType.MimeType + ";base64," + Convert.ToBase64String(ms.ToArray());
                                                }
                                            }
                                        });

                    // Traiter les images intégrées
                    paramEmail.bodyHTML = Regex.Replace(paramEmail.bodyHTML, @"cid:([^""'>\s]+)",
                                                        m =>
                                                        {
                                                            // The id runs up to a quote, '>' or whitespace, so
                                                            // src="cid:logo@x" yields logo@x. The regex ignores
                                                            // case but the dictionary lookup does not, and
                                                            // unknown ids leave the reference unchanged.
                                                            var cid = m.Groups[1].Value;
                                                            if (partsByCid.TryGetValue(cid, out var base64Url))
                                                            {
                                                                return base64Url;
                                                            }
                                                            return m.Value;
                                                        },
                                                        RegexOptions.IgnoreCase);
                }

                // An existing folder is deleted with all its contents and then recreated, so files
                // left by an earlier call are lost.
                if (piecesJointesPath != null)
                {
                    if (Directory.Exists(piecesJointesPath)) Directory.Delete(piecesJointesPath, true);
                    Directory.CreateDirectory(piecesJointesPath);
                }

                List<BRIDATOPieceJointe> piecesJointes = new List<BRIDATOPieceJointe>();
                // Only MimePart attachments are kept; attached messages are skipped and appear
                // neither in the list nor on disk.
                foreach (MimeEntity m in mm.Attachments)
                {
                    if (m is MimePart p)
                    {
                        // The displayed name comes from Content-Disposition, while the file on
                        // disk is named from p.FileName with any directory part stripped by
                        // GetFileName.
                        BRIDATOPieceJointe pieceJointe = new BRIDATOPieceJointe { nom = m.ContentDisposition.FileName };
                        if (piecesJointesPath != null)
                        {
                            string nomFichier = Path.GetFileName(p.FileName);
                            // An unnamed attachment is named from its position in the list, so the
                            // third kept attachment becomes PieceJointe003.
                            if (string.IsNullOrEmpty(nomFichier)) nomFichier = $"PieceJointe{piecesJointes.Count + 1:000}";
                            // If rapport.pdf already exists the loop tries rapport_2.pdf, then
                            // rapport_3.pdf, until it finds a free name.
                            string pathAbsolu = Path.Combine(piecesJointesPath, nomFichier);
                            // Deux pièces jointes de même nom : la seconde reçoit un suffixe
                            for (int i = 2; File.Exists(pathAbsolu); i++)
                                pathAbsolu = Path.Combine(piecesJointesPath, $"{Path.GetFileNameWithoutExtension(nomFichier)}_{i}{Path.GetExtension(nomFichier)}");
                            using (FileStream fs = File.Create(pathAbsolu))
                            {
                                p.Content.DecodeTo(fs);
                            }
                            // fichier is set only when the attachment was actually written;
                            // otherwise it stays unset.
                            pieceJointe.fichier = pathAbsolu;
                        }
                        piecesJointes.Add(pieceJointe);
                    }
                }
                // With no attachments this is an empty array, not null.
                paramEmail.piecesJointes = piecesJointes.ToArray();
                return paramEmail;
            }
            catch (Exception e)
            {
                BRIDATOLog.Log($"EMAIL - Echec de la lecture de l'email {emlPath} : {e.Message}.");
                return null;
            }
        }

        /// <summary>
        /// Sauvegarder l'email au format EML avec un nom horodaté
        /// </summary>
        /// <param name="paramEmail">Paramètres d'email</param>
        /// <param name="tempDir">Dossier de sauvegarde</param>
        /// <param name="nomFichier">Nom du fichier</param>
        public static void SauvegarderEmailEML(BRIDATOParamEmail paramEmail, string tempDir, string nomFichier)
        {
            try
            {
                MimeMessage mail = PreparerMimeMessage(paramEmail);

                // The suffix is day, hours, minutes, seconds and hundredths, so the 5th at
                // 14:30:22.07 gives nom_0514302207.eml; the month and year are not part of it.
                using (var fs = File.Create(Path.Combine(tempDir, $"{nomFichier}_{DateTime.Now:ddHHmmssff}.eml")))
                    mail.WriteTo(fs);
            }
            catch (Exception e)
            {
                // Only the message text is carried into the BRIDATOException.
                throw new BRIDATOException(e.Message);
            }
        }
        /// <summary>
        /// Builds the message from the parameters; any failure is rethrown as a BRIDATOException
        /// carrying the original message.
        /// </summary>
        public static MimeMessage PreparerMimeMessage(BRIDATOParamEmail paramEmail)
        {
            try
            {
                MimeMessage mm = new MimeMessage();
                // The sender goes through Parse, so an invalid sender throws and the whole call
                // fails.
                mm.From.Add(MailboxAddress.Parse(paramEmail.expediteur));
                MailboxAddress mailboxAddress;
                // Recipients use TryParse, so invalid addresses are silently dropped and null
                // lists are skipped.
                if (paramEmail.destinataires != null) foreach (var destinataire in paramEmail.destinataires)
                        if (MailboxAddress.TryParse(destinataire, out mailboxAddress))
                            mm.To.Add(mailboxAddress);
                if (paramEmail.CC != null) foreach (var CC in paramEmail.CC)
                        if (MailboxAddress.TryParse(CC, out mailboxAddress))
                            mm.Cc.Add(mailboxAddress);
                if (paramEmail.CCi != null) foreach (var CCi in paramEmail.CCi)
                        if (MailboxAddress.TryParse(CCi, out mailboxAddress))
                            mm.Bcc.Add(mailboxAddress);

                mm.Subject = paramEmail.sujet;

                BodyBuilder builder = new BodyBuilder();

                if (!string.IsNullOrEmpty(paramEmail.bodyHTML))
                {
                    Dictionary<string, string> imgIDs = new Dictionary<string, string>();
                    // Matches img tags whose src is in double quotes. Group 1 runs up to and
                    // including the opening quote, group 2 is the URL, and group 3 runs from the
                    // closing quote to the end of the tag. Single-quoted src values are not
                    // matched.
                    Regex r = new Regex("(<img.+?src=\\\")([^\"]+)(\\\".+?\\/?>)", RegexOptions.IgnoreCase);
                    // For data:image/png;base64,AAAA the groups are image, png and AAAA.
                    Regex base64Regex = new Regex("data:([^\\/]+)\\/([^;]+);base64,(.*)", RegexOptions.IgnoreCase);
                    int idImage = 1;
                    // The rewritten HTML is stored back into paramEmail, so the caller's object is
                    // changed.
                    paramEmail.bodyHTML = r.Replace(paramEmail.bodyHTML, m =>
                    {
                        // Trouver le contenu de l'image et remplacer par une ID de cid
                        string value = m.Groups[2].Value;
                        try
                        {
                            var base64 = base64Regex.Match(value);

                            // Transformer la base 64 en cid
                            if (base64.Success)
                            {
                                // Duplicates are detected by their base64 text, so an image
                                // repeated in the HTML becomes one linked resource that every
                                // matching tag references by the same cid.
                                if (!imgIDs.ContainsKey(base64.Groups[3].Value))
                                {
                                    byte[] imageBinaire = Convert.FromBase64String(base64.Groups[3].Value);
                                    // Resources are named Image001, Image002 and so on; the
                                    // counter advances only for new data images.
                                    MimeEntity image = builder.LinkedResources.Add($"Image{idImage++:000}", imageBinaire, new ContentType(base64.Groups[1].Value, base64.Groups[2].Value));
                                    image.ContentId = MimeUtils.GenerateMessageId();
                                    imgIDs.Add(base64.Groups[3].Value, image.ContentId);
                                }

                                return string.Concat(m.Groups[1], "cid:", imgIDs[base64.Groups[3].Value], m.Groups[3]);
                            }
                            // Values that are not data URIs must be absolute URIs that point to an
                            // existing local file. Relative or malformed URIs throw into the
                            // catch, and http links return the tag unchanged.
                            Uri uri = new Uri(value);
                            if (uri.IsFile && File.Exists(uri.LocalPath))
                            {
                                value = uri.LocalPath;
                            }
                            else
                            {
                                return m.Value;
                            }
                        }
                        catch
                        {
                            // Also catches invalid base64 from FromBase64String, leaving that tag
                            // as it was.
                            return m.Value;
                        }

                        // Files are deduplicated by local path, and LinkedResources.Add reads the
                        // file from that path.
                        if (!imgIDs.ContainsKey(value))
                        {
                            MimeEntity image = builder.LinkedResources.Add(value);
                            image.ContentId = MimeUtils.GenerateMessageId();
                            imgIDs.Add(value, image.ContentId);
                        }

                        return string.Concat(m.Groups[1], "cid:", imgIDs[value], m.Groups[3]);
                    });
                    // Builds the plain-text alternative by removing comments, script and style
                    // blocks and all tags, then decoding HTML entities.
                    string text = Regex.Replace(paramEmail.bodyHTML, "<!--[\\s\\S]*?-->", "", RegexOptions.Singleline);
                    // Only <script> or <style> tags with no attributes match, and with Singleline
                    // the greedy .* stretches to the last closing tag of the same name.
                    text = Regex.Replace(text, "<(script|style)>[^>]*.*<\\/\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    text = Regex.Replace(text, "<[^>]*>", "");
                    builder.TextBody = System.Net.WebUtility.HtmlDecode(text);
                    // HTML with no visible text, such as an image-only mail, still gets the text
                    // body "-".
                    if (string.IsNullOrWhiteSpace(builder.TextBody)) builder.TextBody = "-";
                    builder.HtmlBody = paramEmail.bodyHTML;
                }

                // A non-empty plain body replaces the text derived from the HTML.
                if (!string.IsNullOrEmpty(paramEmail.body))
                {
                    builder.TextBody = paramEmail.body;
                }

                // An attachment is added only when it has a non-blank name and its file exists;
                // all others are skipped without error.
                if (paramEmail.piecesJointes != null && paramEmail.piecesJointes.Length > 0)
                {
                    foreach (var pieceJointe in paramEmail.piecesJointes)
                    {
                        if (!string.IsNullOrWhiteSpace(pieceJointe.nom))
                        {
                            if (File.Exists(pieceJointe.fichier))
                            {
                                using (var stream = File.OpenRead(pieceJointe.fichier))
                                    builder.Attachments.Add(pieceJointe.nom, stream);
                            }
                        }
                    }
                }

                // ToMessageBody assembles the text, HTML, linked resources and attachments into
                // the final MIME structure.
                mm.Body = builder.ToMessageBody();

                return mm;
            }
            catch (Exception e)
            {
                throw new BRIDATOException(e.Message);
            }
        }
    }
    /// <summary>
    /// Google preset: the key URL is Google's OAuth2 v3 certificates endpoint, and the client id
    /// and token come from the caller.
    /// </summary>
    public class ParametresValidationJetonGoogle : ParametresValidationJeton
    {
        public ParametresValidationJetonGoogle(string clientId, string token) : base()
        {
            this.ClientId = clientId;
            this.Token = token;
            this.UrlClef = $"https://www.googleapis.com/oauth2/v3/certs";
        }
    }

    /// <summary>
    /// Holds one key entry from a provider's key set; the lowercase property names follow the
    /// member names of a JSON Web Key, and issuer is an additional field.
    /// </summary>
    public class CleFournisseurIdentite
    {
        public string kty { get; set; }
        public string use { get; set; }
        public string kid { get; set; }
        public string x5t { get; set; }
        public string n { get; set; }
        public string e { get; set; }
        public string[] x5c { get; set; }
        public string issuer { get; set; }
    }

    /// <summary>
    /// The key URL comes from the caller, and no client id is set.
    /// </summary>
    public class ParametresValidationJetonRCA : ParametresValidationJeton
    {
        public ParametresValidationJetonRCA(string token, string urlClef) : base()
        {
            this.Token = token;
            this.UrlClef = urlClef;
        }
    }
    /// <summary>
    /// Microsoft preset: the key URL is only the base login address, and the client id and token
    /// come from the caller.
    /// </summary>
    public class ParametresValidationJetonMicrosoft : ParametresValidationJeton
    {
        public ParametresValidationJetonMicrosoft(string clientId, string token) : base()
        {
            this.ClientId = clientId;
            this.Token = token;
            this.UrlClef = $"https://login.microsoftonline.com/";
        }
    }
    /// <summary>
    /// Plain settings holder; the subclasses fill in these properties in their constructors.
    /// </summary>
    public class ParametresValidationJeton
    {
        public string ClientId { get; set; }
        public string Token { get; set; }
        public string UrlClef { get; set; }
    }

    public static class BRIDATORib
    {
        // Vérifie la validité d'un RIB (French Bank Account)
        public static bool isValideRib(string rib)
        {
            // Supprimer les espaces et les tirets éventuels dans le RIB
            string ribTemp = rib.Replace(" ", "").Replace("-", "");

            // Expression régulière pour extraire les composantes du RIB
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"(?<B>\d{5})(?<G>\d{5})(?<C>\w{11})(?<K>\d{2})", System.Text.RegularExpressions.RegexOptions.Compiled);
            // The pattern is not anchored, so the first 23-character run that fits is used and any
            // surrounding characters are ignored.
            System.Text.RegularExpressions.Match m = regex.Match(ribTemp);
            if (!m.Success)
            {
                return false; // Format du RIB invalide
            }

            // Récupérer les valeurs des composantes du RIB
            string B = m.Groups["B"].Value; // Code banque
            string G = m.Groups["G"].Value; // Code guichet
            string C = m.Groups["C"].Value; // Numéro de compte
            string K = m.Groups["K"].Value;  // Clé RIB

            // Migrer les lettres en chiffre obligatoirement pour le calcul des clé
            StringBuilder stringBuilder = new StringBuilder();
            // The account part may contain letters, which are mapped to digits so it can be parsed
            // as a number.
            foreach (char c in C.ToUpper())
            {
                if (char.IsDigit(c))
                {
                    stringBuilder.Append(c);
                }
                else
                {
                    stringBuilder.Append(RibLetterToDigit(c));
                }
            }
            C = stringBuilder.ToString();

            // Calculer la clé RIB
            string debutCompte = C.Substring(0, 6); // Numéro de compte
            // The 11-digit account is split into 6 and 5 digits so every term fits in an int; 76 ×
            // 999999 is about 76 million.
            C = C.Substring(6, 5); // Numéro de compte
            int iBanque = int.Parse(B);
            int iGuichet = int.Parse(G);
            int iDebutCompte = int.Parse(debutCompte);
            int iFinCompte = int.Parse(C);
            int iCleRib = int.Parse(K);
            // The key is 97 − (89·B + 15·G + 76·first6 + 3·last5) mod 97, which always lies
            // between 1 and 97. For example, bank 00001, branch 00001 and account 00000000001 give
            // 89 + 15 + 3 = 107, and 107 mod 97 = 10, so the key is 87.
            int cle = 97 - ((89 * iBanque + 15 * iGuichet + 76 * iDebutCompte + 3 * iFinCompte) % 97);

            return iCleRib == cle;
        }

        public static char RibLetterToDigit(char letter)
        {
            if (letter >= 'A' && letter <= 'I')
            {
                return (char)((letter - 'A') + '1');
            }
            if (letter >= 'J' && letter <= 'R')
            {
                return (char)((letter - 'J') + '1');
            }
            if (letter >= 'S' && letter <= 'Z')
            {
                return (char)((letter - 'S') + '2');
            }
            throw new ArgumentOutOfRangeException("Le caractère à convertir doit être une lettre majuscule dans la plage A-Z");
        }


        // Vérifie la validité d'un IBAN
        public static bool isValideIban(string sIban)
        {
            // Vérifier le format de l'IBAN avec une expression régulière
            if (System.Text.RegularExpressions.Regex.IsMatch(sIban, @"^[A-Z0-9]( *[A-Z0-9]){3}[A-Z0-9 ]*\z"))
            {
                // Supprimer les espaces dans l'IBAN
                sIban = sIban.Replace(" ", string.Empty);

                // Déplacer les 4 premiers caractères à la fin de l'IBAN
                string strTemp = sIban.Substring(4, sIban.Length - 4) + sIban.Substring(0, 4);

                // Subtracting 55 maps 'A' to 10 and 'Z' to 35; the format check lets only
                // uppercase letters reach this point.
                int asciiShift = 55;
                StringBuilder sb = new StringBuilder();

                // Convertir les lettres en nombres
                foreach (char c in strTemp)
                {
                    int v;
                    if (char.IsLetter(c))
                    {
                        v = c - asciiShift;
                    }
                    else
                    {
                        v = int.Parse(c.ToString());
                    }
                    // Letters append two digits, so a rearranged tail ending in FR76 becomes
                    // …152776.
                    sb.Append(v);
                }

                string strIbanNumber = sb.ToString();

                // Calculer l'opération modulo 97
                int iModResult = int.Parse(strIbanNumber.Substring(0, 1));

                // The remainder is reduced one digit at a time, so the long number never has to
                // fit in an int.
                for (int i = 1; i < strIbanNumber.Length; i++)
                {
                    int ix = int.Parse(strIbanNumber.Substring(i, 1));
                    iModResult *= 10;
                    iModResult += ix;
                    iModResult %= 97;
                }

                // Vérifier la validité de l'IBAN
                return iModResult == 1;
            }
            else
            {
                // Rejects lowercase letters, other symbols and strings with fewer than four
                // alphanumeric characters.
                return false; // Format de l'IBAN invalide
            }
        }
        public static string ConvertRIBToIBAN(string rib)
        {
            // Dots are skipped, and every other character is treated as a digit by subtracting
            // '0'.
            long CalculerMod97(string number)
            {
                long remainder = 0;
                foreach (char c in number.Replace(".", ""))
                {
                    remainder = (remainder * 10 + (c - '0')) % 97;
                }
                return remainder;
            }
            // The first four characters are moved behind the rest for the check and are not copied
            // into the result, where "FR" and new check digits take their place.
            string extractedPart = rib.AsSpan(4).ToString() + rib.AsSpan(0, 4).ToString();
            extractedPart = extractedPart.ToUpper();

            // Convert letters to numbers
            for (int i = 0; i < extractedPart.Length; i++)
            {
                if (char.IsLetter(extractedPart[i]))
                {
                    // Each letter becomes two digits, so the string grows during the loop; the
                    // inserted characters are digits and are not converted again.
                    int charValue = extractedPart[i] - 55;
                    extractedPart = extractedPart.AsSpan(0, i).ToString() + charValue.ToString("00") + extractedPart.AsSpan(i + 1).ToString();
                }
            }
            // Calculate mod 97
            long remainder = CalculerMod97(extractedPart);
            // Calculate check digits
            int checkDigits = 98 - (int)remainder;
            // Construct IBAN
            string iban = "FR" + checkDigits.ToString("00") + rib.AsSpan(4).ToString();
            
            return iban.Replace(".","");
        }

        public static (string b, string g, string c, string k) ConvertIBANToRIB(string iban)
        {
            // Accepts only a 27-character string starting with FR, with no spaces. The key is not
            // verified; the fields are sliced at fixed offsets 4, 9, 14 and 25.
            if (iban.Length != 27 || !iban.StartsWith("FR"))
            {
                throw new BRIDATOException("L'IBAN fourni n'est pas valide pour la France.");
            }

            string b = iban.Substring(4, 5); // Code banque
            string g = iban.Substring(9, 5); // Code guichet
            string c = iban.Substring(14, 11); // Numéro de compte
            string k = iban.Substring(25, 2); // Clé RIB

            return (b,g,c,k);
        }

    }

    public static class BRIDATOTcp
    {
        /// <summary>
        /// Returns false when the connection does not complete within the delay, and in that case
        /// nothing is logged. Refused or failed connections throw from EndConnect, are logged and
        /// also give false.
        /// </summary>
        public static bool ServeurEstJoignable(string hote, int port, int delaiExpirationMs)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connectionAsync = client.BeginConnect(hote, port, null, null);
                    var delaiExpire = System.TimeSpan.FromMilliseconds(delaiExpirationMs);
                    if (!connectionAsync.AsyncWaitHandle.WaitOne(delaiExpire))
                    {
                        return false;
                    }
                    // EndConnect rethrows any error from the attempt, which is why a signalled
                    // wait alone does not prove the connection succeeded.
                    client.EndConnect(connectionAsync);
                }

                return true;
            }
            catch (Exception e)
            {
                BRIDATOLog.Log($"RESEAU - Echec de la tentative de ping TCP vers l'instance SQL {hote}:{port} : {e.Message}.");
                return false;
            }
        }
    }
}
