/*
 * Sends an unexpected-error report to a remote HTTP endpoint and packages error text as a zipped,
 * Base64-encoded attachment. The report is serialized with Json.NET, encrypted by
 * BRIDATOCryptographie.CryptageAES128, wrapped in quotes and posted to the server address plus a
 * fixed path, with up to three attempts. CreerFichierErreur writes the text into a temporary zip,
 * reads it back as Base64 into a BRIDATOModelFichier and deletes the file.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace BRIDATO.Util
{
    public class BRIDATOErreurInattendue
    {
        private readonly string _urlServeur;

        private const string URL_API = "/apierreursinattendues/ErreurInattendue";

        public BRIDATOErreurInattendue(string urlServeur = "")
        {
            this._urlServeur = "https://www.support-portal.example";
            if (string.IsNullOrEmpty(urlServeur))
                return;
            this._urlServeur = urlServeur;
            if (this._urlServeur.StartsWith("https://") || this._urlServeur.StartsWith("http://"))
                return;
            this._urlServeur = "https://" + this._urlServeur;
        }

        public async Task EnvoyerErreurInattendue(BRIDATOModelErreurInattendue erreurInattendue)
        {
            string content = JsonConvert.SerializeObject(erreurInattendue);
            // The surrounding quotes make the body a JSON string literal holding the encrypted
            // text.
            content = "\"" + BRIDATO.Util.BRIDATOCryptographie.CryptageAES128(content) + "\"";
            using (HttpClient client = new HttpClient())
            {
                int i = 0;
                // Posts at most three times. A non-success status and an exception both count as a
                // failed attempt, and after the third failure the method returns without reporting
                // any error.
                while (i < 3)
                {
                    try
                    {
                        StringContent httpContent = new StringContent(content, Encoding.UTF8, "application/json");
                        if ((await client.PostAsync(this._urlServeur + URL_API, httpContent)).IsSuccessStatusCode)
                            return;
                    }
                    catch
                    {
                    }
                    i++;
                }
            }
        }


        public BRIDATOModelFichier CreerFichierErreur(
          BRIDATOModelFichier.TypesFichiers type,
          string nom,
          string erreur)
        {
            // The temporary zip is named after the entry and built with a backslash separator
            // inside the directory from BRIDATOFile.getRepertoireTemporaire.
            string path = $"{BRIDATOFile.getRepertoireTemporaire()}\\{nom}.zip";
            string base64;
            try
            {
                using (FileStream baseOutputStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    using (ZipOutputStream zipOutputStream = new ZipOutputStream(baseOutputStream))
                    {
                        zipOutputStream.SetLevel(5);
                        ZipEntry entry = new ZipEntry(nom + ".txt")
                        {
                            DateTime = DateTime.Now
                        };
                        zipOutputStream.PutNextEntry(entry);
                        // leaveOpen is true so that disposing the writer does not close the zip
                        // stream before CloseEntry and Finish run.
                        using (StreamWriter streamWriter = new StreamWriter(zipOutputStream, Encoding.UTF8, 1024, true))
                        {
                            streamWriter.Write(erreur);
                            streamWriter.Flush();
                        }
                        zipOutputStream.CloseEntry();
                        zipOutputStream.Finish();
                    }
                }
                // The file is read only after both streams are disposed, so the complete archive
                // is encoded.
                base64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
            }
            finally
            {
                // The temporary file is removed whether zipping succeeded or not; any exception
                // still propagates to the caller.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            return new BRIDATOModelFichier(type, nom, base64);
        }
    }
}
