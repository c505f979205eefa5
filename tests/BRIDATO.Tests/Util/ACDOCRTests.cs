/*
 * Exercises the OCR helpers in two ways: against a local OCRStub server, and on disk. Tests either
 * write a minimal PDF or build pages in memory, then call OCRise, UpdateBDC, SauvegardeDocument,
 * getDocument, ChargeMir and getText, and check the text, the character boxes and the page order.
 * Each test instance owns a fresh temporary directory, and Dispose removes it with everything
 * written into it, so saved XML, .mir and .txt files stay with their own test. The page-editing
 * test checks that concatenation renumbers pages and changes the first document in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIDATO.Stubs;
using BRIDATO.Util;
using Xunit;
using static BRIDATO.Util.ACDOCR;

namespace BRIDATO.Tests.Util
{
    public class ACDOCRTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so the GUID suffix gives every test its own folder
        /// under the temp path.
        /// </summary>
        private readonly DirectoryInfo _rep = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bridato_t9_" + Guid.NewGuid().ToString("N")));

        public void Dispose() => _rep.Delete(true);

        /// <summary>
        /// PDF d'une page en Helvetica 24, une ligne de texte par chaîne.
        /// </summary>
        private FileInfo EcrirePdf(string nom, params string[] lignes)
        {
            // Each string is placed verbatim inside parentheses as a show-text operation, and
            // every line after the first moves 30 units down from 72,700. With two lines the
            // stream reads BT ... (a) Tj 0 -30 Td (b) Tj ET, so lines must hold no parentheses or
            // backslashes.
            string contenu = "BT /F1 24 Tf 72 700 Td " + string.Join(" 0 -30 Td ", lignes.Select(l => "(" + l + ") Tj")) + " ET";
            // Objects are numbered 1 to 5 by array position, so the references 2 0 R, 3 0 R, 4 0 R
            // and 5 0 R depend on this order.
            string[] objets = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + contenu.Length + " >>\nstream\n" + contenu + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> positions = new List<int>();
            for (int i = 0; i < objets.Length; i++)
            {
                // Each offset is taken before its object is appended, and one ASCII character is
                // one byte. The first object therefore starts at 9, just after the 9-character
                // header line.
                positions.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objets[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The cross-reference table covers object 0 plus the five objects, hence "0 6" and
            // /Size 6. Each offset is written as ten zero-padded digits, so 9 becomes 0000000009.
            pdf.Append("xref\n0 6\n0000000000 65535 f \n").Append(string.Concat(positions.Select(p => p.ToString("D10") + " 00000 n \n")));
            // startxref must hold the offset of the xref keyword, captured just before the table
            // was written.
            pdf.Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            FileInfo fichier = new FileInfo(Path.Combine(_rep.FullName, nom));
            // ASCII encoding keeps character count and byte count equal, which both the /Length
            // value and the xref offsets rely on.
            File.WriteAllText(fichier.FullName, pdf.ToString(), Encoding.ASCII);
            return fichier;
        }

        /// <summary>
        /// Builds a page whose third constructor value is read back as its width (1240). Character
        /// i gets a box from 100+20i to 118+20i, with the other pair fixed at 200 and 230, so index
        /// 2 spans 140 to 158. A newline gets an all-zero box, which getText turns into a line
        /// break.
        /// </summary>
        private static OCRPage Page(int numero, string texte) =>
            new OCRPage(null, 1754, 1240, numero, texte.Select((c, i) => c == '\n' ? new OCRCaractere(i, 0, 0, 0, 0, c, false)
                : new OCRCaractere(i, 100 + 20 * i, 118 + 20 * i, 200, 230, c, false)).ToArray());

        [Fact]
        public void OCRise_RendPagesEtCaracteresEtEcritLePdfRetourne()
        {
            FileInfo pdf = EcrirePdf("facture.pdf", "Facture 2024", "Total 12");
            FileInfo pdfModifie = new FileInfo(Path.Combine(_rep.FullName, "facture_ocr.pdf"));
            // Un fichier de sortie plus long existe déjà : il est remplacé, non recouvert
            File.WriteAllBytes(pdfModifie.FullName, new byte[10000]);
            // The output file is pre-filled with 10000 zero bytes, longer than the PDF, so the
            // final byte comparison can only pass if no leftover bytes remain.
            OCRDocument doc;
            // The stub's URL is only usable inside the using block, before the stub is disposed.
            using (OCRStub ocr = new OCRStub())
                doc = ACDOCR.OCRise(ocr.URL, pdf, pdfModifie);

            OCRPage page = Assert.Single(doc.pages);
            // Recognised lines are joined with CRLF, and one more CRLF follows the last line.
            Assert.Equal("Facture 2024\r\nTotal 12\r\n", page.text);
            Assert.Equal(150, page.caracteres[0].left);
            // Successive characters must not overlap horizontally, and boxes grow downward: bottom
            // is greater than top.
            Assert.True(page.caracteres[1].left >= page.caracteres[0].right && page.caracteres[0].bottom > page.caracteres[0].top);
            Assert.True(doc.documentModifié);
            // The document points at the output file passed in, not at the input PDF.
            Assert.Equal(pdfModifie.FullName, doc.file);
            // The output holds exactly the input bytes, with nothing left of the longer file
            // written before the call.
            Assert.Equal(File.ReadAllBytes(pdf.FullName), File.ReadAllBytes(pdfModifie.FullName));
        }

        [Fact]
        public void OCRise_RefuseNonPdfUrlManquanteEtServeurEnErreur()
        {
            FileInfo texte = new FileInfo(Path.Combine(_rep.FullName, "facture.txt"));
            File.WriteAllText(texte.FullName, "Facture");
            FileInfo pdf = EcrirePdf("facture.pdf", "Facture");

            // An empty URL is rejected with its own message before the file is considered.
            Assert.Equal("Une url doit être renseignée", Assert.Throws<BRIDATOException>(() => ACDOCR.OCRise("", pdf)).Message);
            // A .txt file is refused with a message naming the file, even though an address is
            // given.
            Assert.Equal("Le fichier facture.txt ne peut être ocerisé.", Assert.Throws<BRIDATOException>(() => ACDOCR.OCRise("127.0.0.1:1", texte)).Message);
            // Nothing is expected to listen on port 1 of the loopback address, so sending fails
            // and the message starts with the file name and a colon before the cause.
            Assert.StartsWith("Erreur lors de l'envoi du fichier facture.pdf : ", Assert.Throws<BRIDATOException>(() => ACDOCR.OCRise("127.0.0.1:1", pdf)).Message);
        }

        [Fact]
        public void UpdateBDC_EnvoieLeFichier()
        {
            FileInfo pdf = EcrirePdf("bdc.pdf", "Bon de commande");
            using (OCRStub ocr = new OCRStub())
            {
                // The stub records each uploaded body under the identifier passed here, which the
                // assertion reads back.
                ACDOCR.UpdateBDC(ocr.URL, "552100554", pdf);

                Assert.Equal(File.ReadAllBytes(pdf.FullName), ocr.MisesAJour["552100554"]);
            }
        }

        [Fact]
        public void SauvegardeDocumentPuisGetDocument_RendLeMemeDocumentParXmlEtParMir()
        {
            // Page 1 contains a newline, so its saved text file is expected to contain CRLF.
            OCRDocument doc = new OCRDocument(new[] { Page(1, "Facture\nTotal 12 €"), Page(2, "Page 2") }, Path.Combine(_rep.FullName, "facture.pdf"), false);
            FileInfo autrePdf = new FileInfo(Path.Combine(_rep.FullName, "copie.pdf"));

            // Writes the XML index, the per-page .mir files and per-page text files named after
            // the PDF with a four-digit page number, such as facture_0001.txt.
            ACDOCR.SauvegardeDocument(doc, _rep);
            // getDocument takes the PDF to attach, so the reloaded document reports copie.pdf even
            // though facture.pdf was saved.
            OCRDocument parXml = ACDOCR.getDocument(autrePdf, _rep);
            // Deleting the XML forces the second read to go through the .mir files alone.
            File.Delete(Path.Combine(_rep.FullName, ACDOCR.NomFichierXML));
            OCRDocument parMir = ACDOCR.getDocument(autrePdf, _rep);

            Assert.Equal("Facture\r\nTotal 12 €", File.ReadAllText(Path.Combine(_rep.FullName, "facture_0001.txt")));
            foreach (OCRDocument relu in new[] { parXml, parMir })
            {
                Assert.Equal(autrePdf.FullName, relu.file);
                Assert.Equal(new[] { 1, 2 }, relu.pages.Select(p => p.numeroPage));
                Assert.Equal(new[] { "Facture\r\nTotal 12 €", "Page 2" }, relu.pages.Select(p => ACDOCR.getText(p.caracteres)));
                // Boxes are compared on page 2 only, which has no newline; all four coordinates
                // must survive both read paths.
                Assert.Equal(doc.pages[1].caracteres.Select(c => (c.left, c.top, c.right, c.bottom)), relu.pages[1].caracteres.Select(c => (c.left, c.top, c.right, c.bottom)));
                Assert.Equal(1240, relu.pages[0].width);
            }
        }

        [Fact]
        public void ChargeMir_RendLesLettresAccentueesEcrites()
        {
            FileInfo mir = new FileInfo(Path.Combine(_rep.FullName, "facture_0001.mir"));
            // Accented letters and the euro sign must survive writing and reading the .mir file.
            Page(1, "Réglée è à ç €").writeMirFile(mir);

            Assert.Equal("Réglée è à ç €", ACDOCR.getText(ACDOCR.ChargeMir(mir).caracteres));
        }

        [Fact]
        public void GetText_PointDInterrogationEtBoiteNulleSontDesRetoursALaLigne()
        {
            // Both the zero box ('x') and the question mark become CRLF, and neither character is
            // kept, which leaves A, B and C on three lines.
            OCRCaractere[] caracts = { new OCRCaractere(0, 1, 2, 1, 2, 'A', false), new OCRCaractere(1, 0, 0, 0, 0, 'x', false),
                new OCRCaractere(2, 3, 4, 1, 2, 'B', false), new OCRCaractere(3, 5, 6, 1, 2, '?', false), new OCRCaractere(4, 7, 8, 1, 2, 'C', false) };

            Assert.Equal("A\r\nB\r\nC", ACDOCR.getText(caracts));
        }

        [Fact]
        public void EditionDesPages_ConcateneSupprimeDeplaceEtAjoute()
        {
            OCRDocument doc = new OCRDocument(new[] { Page(1, "un"), Page(2, "deux") }, "a.pdf", false);
            OCRDocument autre = new OCRDocument(new[] { Page(1, "trois"), Page(2, "quatre") }, "b.pdf", false);

            // Concatenation changes and returns the first document, numbering the appended pages 3
            // and 4.
            Assert.Same(doc, ACDOCR.ConcateneDocument(doc, autre));
            Assert.Equal(new[] { 1, 2, 3, 4 }, doc.pages.Select(p => p.numeroPage));
            // Page numbers are 1-based, so removing 2 drops "deux".
            doc.deletePage(2);
            Assert.Equal(new[] { "un", "trois", "quatre" }, doc.pages.Select(p => p.text));
            // Moving 1 to 3 exchanges the first and third pages rather than shifting the middle
            // one, and numbers are reassigned 1 to 3.
            doc.deplacePage(1, 3);
            Assert.Equal(new[] { "quatre", "trois", "un" }, doc.pages.Select(p => p.text));
            Assert.Equal(new[] { 1, 2, 3 }, doc.pages.Select(p => p.numeroPage));
            // The added page goes at the end.
            doc.ajoutePage(Page(4, "cinq"));
            Assert.Equal(new[] { "quatre", "trois", "un", "cinq" }, doc.pages.Select(p => p.text));
        }
    }
}
