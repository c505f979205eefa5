// Stand-in for the OCR server that ACDOCR calls: an HttpListener on 127.0.0.1 (free port). /ACDOCR/Ocerise/{nom} reads the
// uploaded PDF's words and positions with pdftotext -bbox-layout (poppler-utils) and answers the JSON OCR document with
// the PDF; /ACDOCR/Update/{siren} keeps the upload in MisesAJour.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BRIDATO.Util;

namespace BRIDATO.Stubs
{
    public class OCRStub : ServeurHttpStub
    {
        // Les positions sont rendues en pixels d'une image à 150 points par pouce, comme un OCR
        private const double Echelle = 150.0 / 72.0;
        private static readonly XNamespace Xhtml = "http://www.w3.org/1999/xhtml";

        /// <summary>
        /// Adresse à donner à ACDOCR, par exemple 127.0.0.1:41234
        /// </summary>
        public string URL => sAdresse.Substring("http://".Length);

        /// <summary>
        /// Fichiers reçus par /ACDOCR/Update, par siren.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> MisesAJour { get; } = new ConcurrentDictionary<string, byte[]>();

        public OCRStub()
        {
        }

        protected override void Traiter(HttpListenerContext contexte)
        {
            byte[] reponse;
            try
            {
                string[] chemin = contexte.Request.Url.AbsolutePath.Split('/');
                byte[] fichier = LireFichierEnvoye(contexte.Request);
                if (chemin.Length == 4 && chemin[1] == "ACDOCR" && chemin[2] == "Ocerise")
                    reponse = Ocerise(fichier);
                else if (chemin.Length == 4 && chemin[1] == "ACDOCR" && chemin[2] == "Update")
                {
                    MisesAJour[Uri.UnescapeDataString(chemin[3])] = fichier;
                    reponse = new byte[0];
                }
                else
                {
                    contexte.Response.StatusCode = 404;
                    reponse = new byte[0];
                }
            }
            catch (Exception e)
            {
                contexte.Response.StatusCode = 500;
                reponse = Encoding.UTF8.GetBytes(e.Message);
            }
            contexte.Response.OutputStream.Write(reponse, 0, reponse.Length);
            contexte.Response.Close();
        }

        /// <summary>
        /// Contenu de la partie fichier du corps multipart/form-data envoyé par WebClient.UploadFile.
        /// </summary>
        private static byte[] LireFichierEnvoye(HttpListenerRequest requete)
        {
            MemoryStream corps = new MemoryStream();
            requete.InputStream.CopyTo(corps);
            byte[] octets = corps.ToArray();
            // Latin-1 garde un caractère par octet, les positions dans la chaîne sont celles des octets
            string sCorps = Encoding.GetEncoding(28591).GetString(octets);
            string sLimite = "\r\n--" + requete.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            int iDebut = sCorps.IndexOf("\r\n\r\n") + 4;
            int iFin = sCorps.IndexOf(sLimite, iDebut);
            return octets.Skip(iDebut).Take(iFin - iDebut).ToArray();
        }

        private static byte[] Ocerise(byte[] pdf)
        {
            string sPdf = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(sPdf, pdf);
                ProcessStartInfo info = new ProcessStartInfo("pdftotext", "-bbox-layout -enc UTF-8 \"" + sPdf + "\" -")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                XDocument xhtml;
                using (Process pdftotext = Process.Start(info))
                {
                    xhtml = XDocument.Load(XmlReader.Create(pdftotext.StandardOutput, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }));
                    pdftotext.WaitForExit();
                    if (pdftotext.ExitCode != 0)
                        throw new InvalidOperationException("pdftotext a échoué (" + pdftotext.ExitCode + ")");
                }
                int iPage = 0;
                ACDOCR.OCRPage[] pages = xhtml.Descendants(Xhtml + "page").Select(p => new ACDOCR.OCRPage(null,
                    Pixels(p, "height"), Pixels(p, "width"), ++iPage, Caracteres(p).ToArray())).ToArray();
                ACDOCR.OCRDocumentWCF document = new ACDOCR.OCRDocumentWCF(new ACDOCR.OCRDocument(pages, sPdf, true));
                MemoryStream json = new MemoryStream();
                new DataContractJsonSerializer(typeof(ACDOCR.OCRDocumentWCF)).WriteObject(json, document);
                return json.ToArray();
            }
            finally
            {
                File.Delete(sPdf);
            }
        }

        /// <summary>
        /// Caractères d'une page : la boîte de chaque mot est partagée entre ses lettres, un espace sépare les mots,
        /// et chaque ligne finit par un caractère de boîte nulle (retour à la ligne pour ACDOCR.getText).
        /// </summary>
        private static IEnumerable<ACDOCR.OCRCaractere> Caracteres(XElement page)
        {
            int iNumero = 0;
            foreach (XElement ligne in page.Descendants(Xhtml + "line"))
            {
                XElement precedent = null;
                foreach (XElement mot in ligne.Elements(Xhtml + "word"))
                {
                    int iHaut = Pixels(mot, "yMin"), iBas = Pixels(mot, "yMax");
                    if (precedent != null)
                        yield return new ACDOCR.OCRCaractere(iNumero++, Pixels(precedent, "xMax"), Pixels(mot, "xMin"), iHaut, iBas, ' ', false);
                    double dGauche = Points(mot, "xMin"), dLargeur = (Points(mot, "xMax") - dGauche) / mot.Value.Length;
                    for (int i = 0; i < mot.Value.Length; i++)
                        yield return new ACDOCR.OCRCaractere(iNumero++, (int)Math.Round((dGauche + i * dLargeur) * Echelle),
                            (int)Math.Round((dGauche + (i + 1) * dLargeur) * Echelle), iHaut, iBas, mot.Value[i], false);
                    precedent = mot;
                }
                yield return new ACDOCR.OCRCaractere(iNumero++, 0, 0, 0, 0, '\n', false);
            }
        }

        private static double Points(XElement element, string sAttribut) => double.Parse(element.Attribute(sAttribut).Value, CultureInfo.InvariantCulture);

        private static int Pixels(XElement element, string sAttribut) => (int)Math.Round(Points(element, sAttribut) * Echelle);
    }
}
