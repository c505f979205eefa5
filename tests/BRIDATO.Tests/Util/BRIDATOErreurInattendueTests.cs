/*
 * Checks the unexpected-error reporter in three ways. It builds a report attachment as a base64
 * zip of the text, compares report models by value, and posts a report to a local HTTP server. The
 * posting test counts requests across two sends to show the retry limit, and decrypts each body to
 * compare it with the model's JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIDATO.Util;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOErreurInattendueTests
    {
        [Fact]
        public void CreerFichierErreur_DonneUnZipBase64DuTexte()
        {
            // The accented input checks that the text is written and read back as UTF-8.
            var fichier = new BRIDATOErreurInattendue().CreerFichierErreur(BRIDATOModelFichier.TypesFichiers.PileAppel, "rapport_t5", "pile d'appel é");

            Assert.Equal(BRIDATOModelFichier.TypesFichiers.PileAppel, fichier.TypeFichier);
            Assert.Equal("rapport_t5", fichier.Nom);
            using (var zip = new ZipInputStream(new MemoryStream(Convert.FromBase64String(fichier.Data))))
            {
                // The zip entry takes the name plus .txt, while Nom keeps it without an extension.
                Assert.Equal("rapport_t5.txt", zip.GetNextEntry().Name);
                Assert.Equal("pile d'appel é", new StreamReader(zip, Encoding.UTF8).ReadToEnd());
            }
        }

        [Fact]
        public void RapportsEgaux_MemeHachage()
        {
            Func<BRIDATOModelErreurInattendue> rapport = () => new BRIDATOModelErreurInattendue { Version = "1.2", NomCabinet = "Cabinet", Message = "Erreur" };

            // A separate but equal instance must be found in a HashSet, which needs Equals and
            // GetHashCode both to compare by value.
            Assert.Contains(rapport(), new HashSet<BRIDATOModelErreurInattendue> { rapport() });
        }

        [Fact]
        public async Task EnvoyerErreurInattendue_PosteLeRapportChiffre_EssaieTroisFois()
        {
            var requetes = new ConcurrentQueue<(string chemin, string corps)>();
            int nombre = 0;
            // Les quatre premières requêtes échouent : le premier envoi abandonne après trois essais, le second réussit au deuxième
            using var serveur = new ServeurHttpTest((requete, corps) =>
            {
                requetes.Enqueue((requete.Url.AbsolutePath, Encoding.UTF8.GetString(corps)));
                // Requests 1 to 4 answer 500 and later ones 200; Interlocked keeps the count
                // correct if handlers run concurrently.
                return (Interlocked.Increment(ref nombre) <= 4 ? 500 : 200, new byte[0]);
            });
            var modele = new BRIDATOModelErreurInattendue
            {
                Programme = BRIDATOInformationClient.BRIDATOEnumProgramme.Comptabilite,
                Version = "1.2",
                NomCabinet = "Cabinet",
                Message = "Erreur inattendue",
                ListeFichiers = new List<BRIDATOModelFichier> { new BRIDATOModelFichier(BRIDATOModelFichier.TypesFichiers.Texte, "log", "ZGF0YQ==") },
            };
            var erreurInattendue = new BRIDATOErreurInattendue(serveur.Url.TrimEnd('/'));

            await erreurInattendue.EnvoyerErreurInattendue(modele);
            Assert.Equal(3, requetes.Count);
            await erreurInattendue.EnvoyerErreurInattendue(modele);

            // 5 = 3 failed attempts of the first send, plus 1 failure and 1 success of the second,
            // which stops retrying once it succeeds.
            Assert.Equal(5, requetes.Count);
            foreach (var (chemin, corps) in requetes)
            {
                Assert.Equal("/apierreursinattendues/ErreurInattendue", chemin);
                // The body is a JSON string; once decrypted, its value must equal the model
                // serialized with the same default settings.
                Assert.Equal(JsonConvert.SerializeObject(modele), BRIDATOCryptographie.DecryptageAES128(JsonConvert.DeserializeObject<string>(corps)));
            }
        }
    }
}
