using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization.Json;
using ICSharpCode.SharpZipLib.Zip;
using BRIDATO.Util;

namespace BRIDATO.Util
{
    public class ACDOCR
    {
        /// <summary>
        /// The default WebRequest timeout is 100 000 ms; each request of this client waits 120 000
        /// ms instead.
        /// </summary>
        private class MyOCRWebClient : WebClient
        {
            // Timeout to 2 min
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                w.Timeout = 2 * 60 * 1000;
                return w;
            }
        }

        public class OCRDocumentWCF
        {
            public OCRPage[] pages;
            public string fileBase64;

            public OCRDocumentWCF()
            {
            }

            public OCRDocumentWCF(OCRDocument mydoc)
            {
                FileInfo f = new System.IO.FileInfo(mydoc.file);
                this.pages = mydoc.pages;
                // The PDF is only sent when documentModifié is set and the file exists; otherwise
                // fileBase64 stays null.
                if(mydoc.documentModifié && f.Exists)
                    this.fileBase64 = Convert.ToBase64String(File.ReadAllBytes(mydoc.file));
            }

            public OCRDocument getOCRDocument(FileInfo Out)
            {
                OCRDocument d = new OCRDocument();
                d.pages = this.pages;
                // The flag comes only from the presence of a Base64 payload.
                d.documentModifié = !string.IsNullOrEmpty(fileBase64);
                d.file = "";
                // With no payload or no Out target, file stays "", even when documentModifié is
                // true.
                if(d.documentModifié && Out != null)
                {
                    Byte[] bits = System.Convert.FromBase64String(fileBase64);

                    FileStream s = Out.Open(FileMode.Create);

                    s.Write(bits, 0, bits.Length);

                    s.Close();
                    d.file = Out.FullName;
                }

                return d;
            }
        }

        public const string NomFichierXML = "ACDOCRDocument.xml";
        #region OCRSER

        /// <summary>
        /// Envoi le fichier à l'OCR et retourne un text contenant le document analysé.
        /// </summary>
        /// <param name="file">Fichier à envoyer à l'OCR.</param>
        /// <param name="URL">URL du système OCRSER.</param>
        public static ACDOCR.OCRDocument OCRise(string URL, FileInfo file, FileInfo fileModifie = null)
        {
            if (String.IsNullOrEmpty(URL))
                throw new BRIDATOException("Une url doit être renseignée");

            if (!file.Exists)
                throw new BRIDATOException("Le fichier " + file.Name + " est inexistant");

            if (!isOcerisable(file))
                throw new BRIDATOException("Le fichier " + file.Name + " ne peut être ocerisé.");

            try
            {
                MyOCRWebClient c = new MyOCRWebClient();
                byte[] tabOCR = c.UploadFile("http://" + URL + "/ACDOCR/Ocerise/" + file.Name, file.FullName);

                Stream inputStream = new MemoryStream(tabOCR);

                System.Runtime.Serialization.Json.DataContractJsonSerializer jsonReader = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(OCRDocumentWCF));

                OCRDocumentWCF json= (OCRDocumentWCF)jsonReader.ReadObject(inputStream);
                // Without fileModifie, the returned PDF is not written and file stays "".
                return json.getOCRDocument(fileModifie);
            }
            catch (Exception e)
            {
                // Only the message is kept; the inner exception and its stack trace are dropped.
                // The checks above throw before the try and are not wrapped.
                throw new BRIDATOException("Erreur lors de l'envoi du fichier " + file.Name + " : " + e.Message);
            }

        }
        
        public static void UpdateBDC(string URL, string sirenFacture, FileInfo file)
        {
            if (String.IsNullOrEmpty(URL))
                throw new BRIDATOException("Une URL doit etre reseingée");
            if (!file.Exists)
                throw new BRIDATOException("Fichier " + file.Name + " inexistant");
            MyOCRWebClient c = new MyOCRWebClient();
            try
            {
                // The response body is ignored; success only means the upload did not throw.
                c.UploadFile("http://" + URL + "/ACDOCR/Update/" + sirenFacture, file.FullName);
            }
            catch (Exception)
            {
                throw new BRIDATOException("Erreur lors de l'upload pour la mise à jour de la BDC");
            }
        }

        public static bool isOcerisable(FileInfo file)
        {
            string[] tabExtOCR = { ".pdf" };
            // Case is ignored, so ".PDF" passes. A file with no extension gives "" and fails.
            return tabExtOCR.Contains(file.Extension.ToLower());
        }

        

        #endregion
        /// <summary>
        /// Permet de récupérer un ocrdocument au format OCRDOCUMENT passé en référence de la méthode.
        /// </summary>
        /// <param name="filePDF">Fichier de la lettre de voiture considérée.</param>
        /// <param name="pathRepMir">Repertoire temporaire</param>
        public static ACDOCR.OCRDocument getDocument(FileInfo filePDF, DirectoryInfo pathRepMir)
        {
            // A saved ACDOCRDocument.xml takes precedence over the .mir files, and its stored path
            // is replaced by filePDF. A missing or unreadable XML gives null and falls back to the
            // .mir files.
            if (!pathRepMir.Exists)
                throw new BRIDATOException("Le repertoire " + pathRepMir + " est inexistant.");
            OCRDocument doc = ACDOCR.OCRDocument.loadFromXML(new FileInfo(Path.Combine(pathRepMir.FullName, NomFichierXML)));
            if(doc!=null)
            {
                doc.file = filePDF.FullName;
                return doc;
            }
            else
                doc = new OCRDocument();
            FileInfo[] listFMir = pathRepMir.GetFiles("*.mir");
            if (listFMir != null && listFMir.Length > 0)
            {
                doc.file = filePDF.FullName;
                List<OCRPage> listOCRP = new List<OCRPage>();
                foreach (FileInfo file in listFMir)
                {
                    listOCRP.Add(ChargeMir(file));
                }
                // Pages are ordered by the number parsed from each file name. A name without one
                // gives page 0, which sorts first.
                doc.pages = listOCRP.OrderBy(T => T.numeroPage).ToArray();
                return doc;
            }
            else
                throw new BRIDATOException("Le repertoire " + pathRepMir.FullName + " ne contient ni le fichier xml valide ni de fichiers mir.");

        }

        /// <summary>
        /// Converti un seul fichier .mir en un ocrDocument.
        /// </summary>
        /// <param name="pathFileMir">Chemin du fichier .mir</param>
        public static ACDOCR.OCRDocument pathMirToOCRDocument(string pathFileMir)
        {
            FileInfo fileMir = new System.IO.FileInfo(pathFileMir);
            if (!fileMir.Exists)
                throw new BRIDATOException("Le fichier " + fileMir + " est inexistant.");
            OCRDocument doc = new OCRDocument();
            OCRPage page= ACDOCR.ChargeMir(fileMir);
            doc.ajoutePage(page);
            return doc;
        }

        /// <summary>
        /// Concatène deux documents et retourne le premier de ces deux documents.
        /// </summary>
        /// <param name="docOriginal">Le document de base auquel les nouvelles pages seront concaténés.</param>
        /// <param name="autreDocument">Le document donc les pages qui seront ajutées à la suite du document original.</param>
        /// <returns>Retourne le document originel avec pour nouvelles pages les pages du second OCRDOCUMENT.</returns>
        public static ACDOCR.OCRDocument ConcateneDocument(OCRDocument docOriginal, OCRDocument autreDocument)
        {
            // docOriginal is changed in place and returned. The pages of autreDocument are
            // renumbered in place, so both documents then share those page objects. Numbering
            // continues after the page count, e.g. 3 pages plus 2 gives 4 and 5. docOriginal.pages
            // must not be null.
            OCRDocument docConcat = docOriginal;
            int numeroPage = docOriginal.pages.Count() + 1;
            foreach(OCRPage page in autreDocument.pages)
            {
                page.numeroPage = numeroPage;
                docConcat.ajoutePage(page);
                numeroPage++;
            }
            return docConcat;
        }

        /// <summary>
        /// Retourne le texte en fonction des caractères passés en paramètre. (Inclus les retours à la ligne.)
        /// </summary>
        /// <param name="caracts">caractères dont les caractères seront converti en string.</param>
        public static string getText(OCRCaractere[] caracts)
        {
            StringBuilder stb = new StringBuilder(caracts.Length);
            foreach (OCRCaractere car in caracts)
            {
                // A '?' or a box whose four coordinates sum to 0 stands for a line break. For
                // example, 'A', 'B', a zero box and 'C' give "AB\r\nC". A recognized '?' also
                // comes out as a line break.
                if (car.text == '?' || car.left + car.right + car.bottom + car.top == 0)
                    stb.Append("\r\n");
                else
                    stb.Append(car.text);
            }
            return stb.ToString();
        }

        /// <summary>
        /// Sauvegarde un ocrdocument dans le dossier passé en référence de la méthode.
        /// </summary>
        /// <param name="document">Document à convertir.</param>
        /// <param name="pathRepMir">Repertoire de sauvegarde du document.txt et document.mir</param>
        public static void SauvegardeDocument(OCRDocument document, DirectoryInfo pathRepMir)
        {
            foreach (OCRPage page in document.pages)
            {
                // Files are named "<pdf name>_<page on 4 digits>", e.g. page 12 of facture.pdf
                // gives facture_0012.txt and facture_0012.mir. ChargeMir reads the page number
                // back from the part after the last underscore.
                string nomFichier = Path.GetFileNameWithoutExtension(document.file) + "_" + page.numeroPage.ToString("D4") + ".";
                string adresseFichier = Path.Combine(pathRepMir.FullName, nomFichier);
                FileInfo fileTxt = new FileInfo(adresseFichier + "txt");
                if (fileTxt.Exists)
                    fileTxt.Delete();
                page.writeTextFile(fileTxt);
                FileInfo fileMir = new FileInfo(adresseFichier + "mir");
                // writeMirFile opens its file in append mode, so the old .mir must be deleted
                // first; otherwise a second save adds a second header and character list to the
                // same file.
                if (fileMir.Exists)
                    fileMir.Delete();
                page.writeMirFile(fileMir);
            }
            var settings = new XmlWriterSettings
            {
                Indent = false,
                NewLineHandling = NewLineHandling.None
            };
            var serializer = new XmlSerializer(typeof(OCRDocument));
            using (TextWriter writer = new StreamWriter(Path.Combine(pathRepMir.FullName, NomFichierXML)))
            using (XmlWriter w = XmlWriter.Create(writer, settings))
            {
                serializer.Serialize(w, document);
            }
        }

        /// <summary>
        /// Charge le fichier des cooodonnées des caractères en une page OCRPAGE.
        /// </summary>
        /// <param name="mir">Fichier fichier des coordonnées des caractères (.mir)</param>
        public static OCRPage ChargeMir(FileInfo mir)
        {
            OCRPage page = new OCRPage();
            try
            {
                // The page number is the part of the file name after the last underscore, e.g.
                // "facture_0012.mir" gives 12. Any failure is swallowed and leaves the number at
                // 0.
                string nomFichier = Path.GetFileNameWithoutExtension(mir.FullName);
                string[] tabPage = nomFichier.Split('_');
                page.numeroPage = Convert.ToInt32(tabPage[tabPage.Length - 1]);
            }
            catch { }
            List<OCRCaractere> listCaracs = new List<OCRCaractere>();
            // Read with the system ANSI code page, the same encoding writeMirFile uses.
            string[] tabMir = File.ReadAllText(mir.FullName, Encoding.Default).Split('\n');
            bool isHeader = true;
            foreach (string ligne in tabMir)
            {
                String[] tabMirKey = ligne.Split('\t');
                // The first line is the header written by writeMirFile, e.g. "Width :
                // 1240\tHeight :   1754". The value after the colon keeps its leading spaces,
                // which Convert.ToInt32 accepts. A malformed header throws, because this part is
                // not inside the try.
                if (isHeader)
                {
                    page.width = Convert.ToInt32(tabMirKey[0].Split(':')[1]);
                    page.height = Convert.ToInt32(tabMirKey[1].Split(':')[1]);
                    isHeader = false;
                }
                // Six fields are index, character, left, top, right, bottom. The two-field header
                // and the empty string after the final "\n" match neither branch.
                if (tabMirKey.Length == 6)
                {
                    OCRCaractere carac = new OCRCaractere();
                    // writeMirFile stores the array position here, so after a save and a reload
                    // nbocr equals the index.
                    carac.nbocr = int.Parse(tabMirKey[0]);
                    // The field is already text, decoded with the encoding writeMirFile uses, so
                    // its first character is kept as written, '€' and accented letters included.
                    carac.text = tabMirKey[1][0];

                    carac.left = int.Parse(tabMirKey[2]);
                    carac.top = int.Parse(tabMirKey[3]);
                    carac.right = int.Parse(tabMirKey[4]);
                    carac.bottom = int.Parse(tabMirKey[5]);
                    listCaracs.Add(carac);
                }
                else if (tabMirKey.Length == 7)
                {
                    OCRCaractere carac = new OCRCaractere();
                    carac.nbocr = int.Parse(tabMirKey[0]);
                    carac.text = ' ';
                    carac.left = int.Parse(tabMirKey[3]);
                    carac.top = int.Parse(tabMirKey[4]);
                    carac.right = int.Parse(tabMirKey[5]);
                    carac.bottom = int.Parse(tabMirKey[6]);
                    listCaracs.Add(carac);
                }
            }
            page.caracteres = listCaracs.ToArray();
            return page;
        }

        //Dans le cas ou l'oce détecte le siren
        public class Classification
        {
            public string siren;
            public int page;
            public int confidenceSiren;

            public Classification()
            {
            }
            public Classification(string siren, int page, int confidenceSiren)
            {
                this.siren = siren;
                this.page = page;
                this.confidenceSiren = confidenceSiren;
            }
        }

        public class OCRDocument
        {
            /// <summary>
            /// Liste des pages.
            /// </summary>
            public OCRPage[] pages;
            public string file;
            public bool documentModifié;


            public OCRDocument()
            {

            }
            public OCRDocument(OCRPage[] pages, string file, bool documentModifié)
            {
                this.pages = pages;
                this.file = file;
                this.documentModifié = documentModifié;
            }

            /// <summary>
            /// supprime la page passé en paramètre.
            /// </summary>
            /// <param name="page">Numero de la page à supprimer.</param>
            public void deletePage(int page)
            {
                // ToDictionary throws if two pages share a number. The remaining pages are
                // renumbered from 1 in enumeration order. A number that is absent removes nothing,
                // but the pages are still renumbered.
                Dictionary<int, OCRPage> dicoPages = pages.ToDictionary(T => T.numeroPage, T => T);
                dicoPages.Remove(page);
                int inumpage = 1;
                // The Select changes numeroPage on the page objects themselves, and ToArray runs
                // it exactly once.
                this.pages = dicoPages.Select(T => { T.Value.numeroPage = inumpage++; return T.Value; }).ToArray();
            }
            /// <summary>
            /// Ajoute une page à l'ocrdocument.
            /// </summary>
            /// <param name="newPage">Page à ajouter.</param>
            public void ajoutePage(OCRPage newPage)
            {
                if (pages == null)
                {
                    pages = new OCRPage[] { newPage };
                }
                else
                {
                    // The array is copied with the new page at the end, without renumbering. The
                    // caller sets numeroPage.
                    pages = new List<OCRPage>(pages) { newPage }.ToArray();
                }
            }
            /// <summary>
            /// Déplacer la premiere page à la deuxième position, par exemple.
            /// </summary>
            /// <param name="page1">Page à déplacer.</param>
            /// <param name="page2">Nouvelle position de la page déplacée.</param>
            public void deplacePage(int page1, int page2)
            {
                // The two pages are swapped, not shifted. For example, swapping 1 and 3 among four
                // pages gives the order 3, 2, 1, 4, which is then renumbered 1 to 4. Both numbers
                // must exist, otherwise a KeyNotFoundException is thrown.
                Dictionary<int, OCRPage> dicoPages = pages.ToDictionary(T => T.numeroPage, T => T);
                OCRPage t = dicoPages[page1];
                dicoPages[page1] = dicoPages[page2];
                dicoPages[page2] = t;
                int inumpage = 1;
                this.pages = dicoPages.Select(T => {T.Value.numeroPage = inumpage++; return T.Value; }).ToArray();
            }

            /// <summary>
            /// Returns null both when the file is missing and on any read or format error.
            /// </summary>
            public static OCRDocument loadFromXML(FileInfo filesXml)
            {
                try
                {
                    if (filesXml.Exists)
                    {
                        var reader = new XmlSerializer(typeof(OCRDocument));
                        using (var file = new FileStream(filesXml.FullName, FileMode.Open))
                        {
                            return reader.Deserialize(file) as ACDOCR.OCRDocument;
                        }
                    }
                }
                catch { }
                return null;
            }


            public void genereXml(DirectoryInfo dir)
            {
                var settings = new XmlWriterSettings
                {
                    Indent = false,
                    NewLineHandling = NewLineHandling.None
                };
                var serializer = new XmlSerializer(typeof(OCRDocument));
                // Overwrites any existing ACDOCRDocument.xml in the same format as
                // SauvegardeDocument, so getDocument can read either.
                using (TextWriter writer = new StreamWriter(Path.Combine(dir.FullName, NomFichierXML)))
                using (XmlWriter w = XmlWriter.Create(writer, settings))
                {
                    serializer.Serialize(w, this);
                }
            }

        }
        /// <summary>
        /// Page d'un ocrdocument.
        /// </summary>
        public class OCRPage
        {
            /// <summary>
            /// Informations complémentaires du papier
            /// </summary>
            public Classification informationsFacture;
            /// <summary>
            /// Hauteur de cette page.
            /// </summary>
            public int height;
            /// <summary>
            /// Largeur de cette page.
            /// </summary>
            public int width;
            /// <summary>
            /// Numero de la page.
            /// </summary>
            public int numeroPage;
            /// <summary>
            /// Les caractères qui composent cette page.
            /// </summary>
            public OCRCaractere[] caracteres;
            /// <summary>
            /// Le texte de cette page.
            /// </summary>
            private string _text;
            /// <summary>
            /// Le texte de cette page.
            /// </summary>
            public string text
            {
                get
                {
                    // An empty text counts as not computed, so it is rebuilt from caracteres on
                    // every read. Assigning null or "" brings back the derived text.
                    if (String.IsNullOrEmpty(_text))
                        _text = getText(this.caracteres);
                    return _text;
                }
                set
                {
                    _text = value;
                }
            }

            public OCRPage()
            {

            }
            /// <summary>
            /// Constructeur de la page OCR.
            /// </summary>
            /// <param name="informationsFacture">Informations sur la facture numérisé.</param>
            /// <param name="height">Hauteur de la page.</param>
            /// <param name="width">Largeur la page.</param>
            /// <param name="numeroPage">Numero de la page.</param>
            /// <param name="caracteres">caractères de la page.</param>
            public OCRPage(Classification informationsFacture, int height, int width, int numeroPage, OCRCaractere[] caracteres)
            {
                this.informationsFacture = informationsFacture;
                this.height = height;
                this.width = width;
                this.numeroPage = numeroPage;
                this.caracteres = caracteres;
                // Built eagerly here, so caracteres must not be null.
                this.text = getText(caracteres);
            }
            /// <summary>
            /// Permet de créer un fichier .mir à partir de la page courante.
            /// </summary>
            /// <param name="file">Le fichier qui sera créé en sortie.</param>
            public void writeMirFile(FileInfo file)
            {
                using (StreamWriter sw = new StreamWriter(file.FullName, true, System.Text.Encoding.Default))
                {
                    // Numbers are right-aligned to width 6, e.g. 42 becomes "    42". int.Parse in
                    // ChargeMir accepts the leading spaces.
                    sw.Write("Width : " + this.width.ToString().PadLeft(6) + "\tHeight : " + this.height.ToString().PadLeft(6) + "\n");
                    for (int indexCarac = 0; indexCarac < this.caracteres.Length; indexCarac++)
                    {
                        int left = this.caracteres[indexCarac].left;
                        int top = this.caracteres[indexCarac].top;
                        int right = this.caracteres[indexCarac].right;
                        int bottom = this.caracteres[indexCarac].bottom;
                        string coordonnee = "";
                        string ligne = "";
                        // An all-zero box is written as '?', which getText turns into a line break
                        // after reloading.
                        if (left + top + right + bottom == 0)
                        {
                            ligne = indexCarac.ToString().PadLeft(6) + "\t?\t";
                        }
                        else
                        {
                            ligne = indexCarac.ToString().PadLeft(6) + "\t" + this.caracteres[indexCarac].text.ToString() + "\t";
                        }
                        coordonnee = left.ToString().PadLeft(6);
                        ligne += coordonnee + "\t";
                        coordonnee = top.ToString().PadLeft(6);
                        ligne += coordonnee + "\t";
                        coordonnee = right.ToString().PadLeft(6);
                        ligne += coordonnee + "\t";
                        coordonnee = bottom.ToString().PadLeft(6);
                        ligne += coordonnee + "\n";
                        sw.Write(ligne);
                    }
                }
            }
            /// <summary>
            /// Permet d'écrire le texte de la page en un fichier texte nommée texte de la ocrpage.
            /// </summary>
            /// <param name="file">Le fichier qui sera créé en sortie.</param>
            public void writeTextFile(FileInfo file)
            {
                File.WriteAllText(file.FullName, this.text, System.Text.Encoding.Default);
            }
            public long calculeTailleMemoirePage()
            {
                // For example, 1 000 characters give 23 000.
                return 23 * caracteres.Count(); // Le nombre de caractères multiplié par la taille d'une caractère.
            }
        }
        /// <summary>
        /// Caractère d'une pase.
        /// </summary>
        public class OCRCaractere
        {
            /// <summary>
            ///  numero de caractere ocerisé
            /// </summary>
            public int nbocr;
            /// <summary>
            /// Coordonnées gauche du caractère.
            /// </summary>
            public int left;
            /// <summary>
            /// Coordonnée droite du caractère.
            /// </summary>
            public int right;
            /// <summary>
            /// Coordonnée dessus du caractère.
            /// </summary>
            public int top;
            /// <summary>
            /// Coordonnées dessous du caractère.
            /// </summary>
            public int bottom;
            /// <summary>
            /// Le caractère en question.
            /// </summary>
            public char text;

            public bool isSuspicious;

            public OCRCaractere()
            {
            }
            /// <summary>
            /// Constructeur du caractère ocr.
            /// </summary>
            /// <param name="left">Coordonnées gauche du caractère.</param>
            /// <param name="right">Coordonnée droite du caractère.</param>
            /// <param name="top">Coordonnée dessus du caractère.</param>
            /// <param name="bottom">Coordonnées dessous du caractère.</param>
            /// <param name="text">Caractère.</param>
            public OCRCaractere(int nbocr, int left, int right, int top, int bottom, char text, bool isSuspicious)
            {
                // The parameters run left, right, top, bottom, unlike the .mir order left, top,
                // right, bottom.
                this.nbocr = nbocr;
                this.left = left;
                this.right = right;
                this.top = top;
                this.bottom = bottom;
                this.text = text;
                this.isSuspicious = isSuspicious;
            }
            public override string ToString()
            {
                return "Valeur : " + text.ToString() + " / Position :" + nbocr.ToString();
            }
        }
    }
}
