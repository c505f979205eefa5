/*
 * Builds messages with MimeKit and writes them to .eml files in a per-test temporary folder. It
 * reads them back through BRIDATOEmail: the HTML body, the attachment list, one attachment by
 * index, and the full parameter set with attachments saved to disk. The last test goes the other
 * way, saving a BRIDATOParamEmail as .eml with SauvegarderEmailEML and rereading it. Together the
 * tests pin down which parts count as attachments, how they are numbered and named, and how inline
 * images move between cid references and data URIs.
 */
using BRIDATO.Util;
using MimeKit;
using System;
using System.IO;
using System.Text;
using Xunit;
using static BRIDATO.BRIDATOEnvoiEmail;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOEmailTests : IDisposable
    {
        /// <summary>
        /// Fixed bytes used as inline image content; their Base64 form is searched for in the
        /// rebuilt HTML.
        /// </summary>
        private static readonly byte[] Image = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 1, 2, 3 };
        /// <summary>
        /// The GUID gives each test instance its own folder, created in the constructor and deleted
        /// with its contents in Dispose.
        /// </summary>
        private readonly string _dossier = Path.Combine(Path.GetTempPath(), "bridato_email_" + Guid.NewGuid().ToString("N"));

        public BRIDATOEmailTests() => Directory.CreateDirectory(_dossier);

        public void Dispose() => Directory.Delete(_dossier, true);

        /// <summary>
        /// Builds an attachment part with Base64 transfer encoding and attachment disposition;
        /// callers either set a file name or leave it absent.
        /// </summary>
        private static MimePart PieceJointe(string type, string sousType, string contenu) => new MimePart(type, sousType)
        {
            Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(contenu))),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64
        };

        [Fact]
        public void EmlEnregistre_DonneCorpsPiecesJointesEtParametres()
        {
            var facture = PieceJointe("application", "pdf", "%PDF facture");
            facture.ContentDisposition.FileName = "facture.pdf";
            // nom seulement dans le Content-Type
            var releve = PieceJointe("text", "csv", "date;montant");
            // Here the name lives only in the Content-Type name parameter, with no file name in
            // the disposition, and it must still be found.
            releve.ContentType.Name = "releve.csv";
            // This part has no disposition and a Content-ID referenced by cid:logo in the HTML, so
            // it is an inline image and is not listed among attachments.
            var image = new MimePart("image", "png") { Content = new MimeContent(new MemoryStream(Image)), ContentId = "logo", ContentTransferEncoding = ContentEncoding.Base64 };
            var mm = new MimeMessage();
            mm.From.Add(MailboxAddress.Parse("compta@exemple.fr"));
            mm.To.Add(MailboxAddress.Parse("client1@exemple.fr"));
            mm.To.Add(MailboxAddress.Parse("client2@exemple.fr"));
            mm.Cc.Add(MailboxAddress.Parse("copie@exemple.fr"));
            mm.Subject = "Votre facture";
            // A mixed part holds an alternative (plain text, then related HTML plus image),
            // followed by the two attachments.
            mm.Body = new Multipart("mixed")
            {
                new MultipartAlternative
                {
                    new TextPart("plain") { Text = "Bonjour" },
                    new MultipartRelated { new TextPart("html") { Text = "<html><head><meta charset=\"utf-8\"></head><body><p>Bonjour</p><img src=\"cid:logo\"></body></html>" }, image }
                },
                facture,
                releve
            };
            string eml = Path.Combine(_dossier, "message.eml");
            mm.WriteTo(eml);

            // RecupererCorps returns the HTML alternative rather than the plain text.
            Assert.Contains("<p>Bonjour</p>", BRIDATOEmail.RecupererCorps(eml));

            var pieces = BRIDATOEmail.RecupererPiecesJointes(eml);
            // Only the two disposition attachments are listed, numbered from 0 in order. Taille 12
            // is the decoded length of "%PDF facture", not the length of its Base64 text.
            Assert.Equal(2, pieces.Count);
            Assert.Equal((short)0, pieces[0].Identifiant);
            Assert.Equal("facture.pdf", pieces[0].Nom);
            Assert.Equal(12, pieces[0].Taille);

            // Index 1 is the second listed attachment, and MimeType joins type and subtype with a
            // slash.
            var telechargee = BRIDATOEmail.TelechargerPieceJointe(eml, 1);
            Assert.Equal("releve.csv", telechargee.Nom);
            Assert.Equal("text/csv", telechargee.MimeType);
            Assert.Equal("date;montant", Encoding.UTF8.GetString(telechargee.Bytes));

            string dossierPJ = Path.Combine(_dossier, "pj");
            // Attachments are written into dossierPJ under their names. body takes the plain
            // alternative and bodyHTML takes the HTML one.
            BRIDATOParamEmail param = BRIDATOEmail.RecupererEmail(eml, dossierPJ);
            Assert.Equal("compta@exemple.fr", param.expediteur);
            Assert.Equal(new[] { "client1@exemple.fr", "client2@exemple.fr" }, param.destinataires);
            Assert.Equal(new[] { "copie@exemple.fr" }, param.CC);
            Assert.Equal("Votre facture", param.sujet);
            Assert.Equal("Bonjour", param.body);
            // The cid:logo reference is replaced by a data URI holding the image bytes, and the
            // meta charset is rewritten to Windows-1252.
            Assert.Contains("src=\"data:image/png;base64," + Convert.ToBase64String(Image), param.bodyHTML);
            Assert.Contains("charset=\"Windows-1252\"", param.bodyHTML);
            Assert.Equal(2, param.piecesJointes.Length);
            Assert.Equal("facture.pdf", param.piecesJointes[0].nom);
            Assert.Equal("%PDF facture", File.ReadAllText(Path.Combine(dossierPJ, "facture.pdf")));
            Assert.Equal("date;montant", File.ReadAllText(Path.Combine(dossierPJ, "releve.csv")));
        }

        [Fact]
        public void MessageJoint_EstListeAvecLaTailleDuMessage()
        {
            var transfere = new MimeMessage { Subject = "Transféré", Body = new TextPart("plain") { Text = "Message d'origine" } };
            var facture = PieceJointe("application", "pdf", "%PDF facture");
            facture.ContentDisposition.FileName = "facture.pdf";
            var mm = new MimeMessage { Body = new Multipart("mixed") { new TextPart("plain") { Text = "Bonjour" },
                new MessagePart { Message = transfere, ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = "origine.eml" } }, facture } };
            string eml = Path.Combine(_dossier, "transfert.eml");
            mm.WriteTo(eml);

            // An attached message counts as an attachment, numbered by position ahead of the PDF.
            var pieces = BRIDATOEmail.RecupererPiecesJointes(eml);
            Assert.Equal(new short[] { 0, 1 }, new[] { pieces[0].Identifiant, pieces[1].Identifiant });
            Assert.Equal(new[] { "origine.eml", "facture.pdf" }, new[] { pieces[0].Nom, pieces[1].Nom });
            // Its listed size equals the length of the bytes downloaded for it, so both use the
            // same serialized form.
            Assert.Equal(BRIDATOEmail.TelechargerPieceJointe(eml, 0).Bytes.Length, pieces[0].Taille);
            Assert.Equal(12, pieces[1].Taille);
        }

        [Fact]
        public void DestinataireDontLeNomContientUneVirgule_ResteEntier()
        {
            var mm = new MimeMessage { Subject = "Facture", Body = new TextPart("plain") { Text = "Bonjour" } };
            mm.From.Add(MailboxAddress.Parse("compta@exemple.fr"));
            // The display name contains a comma; splitting the To header on commas would cut this
            // recipient in two.
            mm.To.Add(new MailboxAddress("Dupont, Jean", "jean@exemple.fr"));
            mm.To.Add(MailboxAddress.Parse("client2@exemple.fr"));
            string eml = Path.Combine(_dossier, "virgule.eml");
            mm.WriteTo(eml);

            // A recipient with a display name comes back quoted, with the address in angle
            // brackets; a bare address stays bare.
            Assert.Equal(new[] { "\"Dupont, Jean\" <jean@exemple.fr>", "client2@exemple.fr" }, BRIDATOEmail.RecupererEmail(eml, null).destinataires);
        }

        [Fact]
        public void PiecesJointesSansNomOuDeMemeNom_SontToutesEnregistrees()
        {
            // Two attachments share the name facture.pdf, and a third has no name at all.
            var premiere = PieceJointe("application", "pdf", "%PDF 1");
            premiere.ContentDisposition.FileName = "facture.pdf";
            var seconde = PieceJointe("application", "pdf", "%PDF 2");
            seconde.ContentDisposition.FileName = "facture.pdf";
            var mm = new MimeMessage { Body = new Multipart("mixed") { new TextPart("plain") { Text = "Bonjour" }, premiere, seconde, PieceJointe("text", "plain", "sans nom") } };
            string eml = Path.Combine(_dossier, "doublons.eml");
            mm.WriteTo(eml);

            var pieces = BRIDATOEmail.RecupererEmail(eml, Path.Combine(_dossier, "pj")).piecesJointes;
            // Each attachment gets its own file, in message order, so no content overwrites
            // another.
            Assert.Equal(new[] { "%PDF 1", "%PDF 2", "sans nom" }, Array.ConvertAll(pieces, p => File.ReadAllText(p.fichier)));
        }

        [Fact]
        public void EmailSansCorps_EstReluAvecSaPieceJointe()
        {
            var facture = PieceJointe("application", "pdf", "%PDF facture");
            facture.ContentDisposition.FileName = "facture.pdf";
            string eml = Path.Combine(_dossier, "sans_corps.eml");
            // The only part is the attachment; the message has no text part at all.
            new MimeMessage { Body = new Multipart("mixed") { facture } }.WriteTo(eml);

            Assert.Equal("facture.pdf", Assert.Single(BRIDATOEmail.RecupererEmail(eml, null).piecesJointes).nom);
        }

        [Fact]
        public void ParametresSauvegardesEnEml_SontRelusAvecImageEtPieceJointe()
        {
            string fichier = Path.Combine(_dossier, "annexe.txt");
            File.WriteAllText(fichier, "contenu de l'annexe");
            string image = Convert.ToBase64String(Image);
            // Only bodyHTML is set; the plain body is expected to be derived from it when reread.
            var param = new BRIDATOParamEmail
            {
                expediteur = "compta@exemple.fr",
                destinataires = new[] { "client@exemple.fr" },
                CC = new[] { "copie@exemple.fr" },
                sujet = "Relance é",
                bodyHTML = $"<p>Veuillez trouver <b>l'annexe</b></p><img src=\"data:image/png;base64,{image}\" />",
                piecesJointes = new[] { new BRIDATOPieceJointe { nom = "annexe.txt", fichier = fichier } }
            };

            // The saved file name starts with the given prefix and an underscore, which is why the
            // test finds it with the pattern relance_*.eml.
            BRIDATOEmail.SauvegarderEmailEML(param, _dossier, "relance");

            string eml = Assert.Single(Directory.GetFiles(_dossier, "relance_*.eml"));
            BRIDATOParamEmail relu = BRIDATOEmail.RecupererEmail(eml, Path.Combine(_dossier, "pj"));
            Assert.Equal("Relance é", relu.sujet);
            Assert.Equal(new[] { "client@exemple.fr" }, relu.destinataires);
            Assert.Equal(new[] { "copie@exemple.fr" }, relu.CC);
            // Markup is removed from the plain body, so the bold tags around l'annexe disappear.
            Assert.Contains("Veuillez trouver l'annexe", relu.body);
            // The data URI image survives saving and reloading unchanged.
            Assert.Contains("src=\"data:image/png;base64," + image, relu.bodyHTML);
            Assert.Equal("annexe.txt", Assert.Single(relu.piecesJointes).nom);
            // The attachment is copied from its source file into the message and written back
            // under its name.
            Assert.Equal("contenu de l'annexe", File.ReadAllText(Path.Combine(_dossier, "pj", "annexe.txt")));
        }
    }
}
