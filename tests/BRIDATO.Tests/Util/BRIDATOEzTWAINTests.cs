using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BRIDATO.Log;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    // BRIDATOEzTWAIN cherche Eztwain3.dll dans le dossier courant, commun à tout le processus : ces tests passent seuls
    [CollectionDefinition("Dossier courant", DisableParallelization = true)]
    public class DossierCourant { }

    [Collection("Dossier courant")]
    public class BRIDATOEzTWAINTests : IDisposable
    {
        private readonly string _sDossierCourant = Environment.CurrentDirectory;
        private readonly DirectoryInfo _dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bridato_eztwain_" + Guid.NewGuid().ToString("N")));

        public void Dispose()
        {
            Environment.CurrentDirectory = _sDossierCourant;
            _dossier.Delete(true);
        }

        [Fact]
        public void Convert_PdfAvecLesPagesDeLaSource_SourceAbsente_DllAbsente()
        {
            // Eztwain3.dll (stubs/eztwain) est copié à côté de BRIDATO.dll
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(BRIDATOEzTWAIN).Assembly.Location);
            var src = new FileInfo(Path.Combine(_dossier.FullName, "scan.tif"));
            EcrireTiff(src.FullName, 10, 20, 30);
            var dest = new FileInfo(Path.Combine(_dossier.FullName, "scan.pdf"));

            Assert.Equal(BRIDATOEzTWAIN.ConversionResult.Success, new BRIDATOEzTWAIN().Convert(src, dest, 80, BRIDATOEzTWAIN.ConversionType.MULTIPAGE_PDF));
            // pdfimages -list : une ligne par image, avec sa page (colonne 1) et sa largeur (colonne 4)
            var pdfimages = Process.Start(new ProcessStartInfo("pdfimages", "-list \"" + dest.FullName + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            var images = pdfimages.StandardOutput.ReadToEnd().Split('\n').Skip(2).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(c => c.Length > 3);
            Assert.Equal(new[] { "1 10", "2 20", "3 30" }, images.Select(c => c[0] + " " + c[3]));

            // Convert remplace l'erreur par la sienne : le message de la source absente est dans le journal
            var journal = new List<string>();
            BRIDATOLog.UuidEnCours.Value = Guid.NewGuid().ToString();
            BRIDATOLog.callbackLogParUuid[BRIDATOLog.UuidEnCours.Value] = (m, c, s) => journal.Add(s);
            Assert.Throws<BRIDATOException>(() => new BRIDATOEzTWAIN().Convert(new FileInfo(Path.Combine(_dossier.FullName, "absente.tif")), dest, 80, BRIDATOEzTWAIN.ConversionType.MULTIPAGE_PDF));
            BRIDATOLog.callbackLogParUuid.TryRemove(BRIDATOLog.UuidEnCours.Value, out _);
            Assert.Contains(journal, s => s.Contains("Le fichier absente.tif est inexistant ou inaccessible."));

            // Une page illisible fait échouer la conversion, et le fichier de sortie ouvert est refermé
            var illisible = new FileInfo(Path.Combine(_dossier.FullName, "illisible.jpg"));
            File.WriteAllBytes(illisible.FullName, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            Assert.Throws<BRIDATOException>(() => new BRIDATOEzTWAIN().Convert(illisible, dest, 80, BRIDATOEzTWAIN.ConversionType.MULTIPAGE_PDF));
            var ls = Process.Start(new ProcessStartInfo("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd") { RedirectStandardOutput = true, UseShellExecute = false });
            Assert.DoesNotContain(dest.FullName, ls.StandardOutput.ReadToEnd());

            Environment.CurrentDirectory = _dossier.FullName;
            Assert.StartsWith("La ressource 'Eztwain3.dll' est inexistante", Assert.Throws<BRIDATOException>(() => new BRIDATOEzTWAIN()).Message);
        }

        /// <summary>TIFF non compressé, une page en niveaux de gris de 10 lignes par largeur donnée.</summary>
        private static void EcrireTiff(string sChemin, params int[] largeurs)
        {
            using (var w = new BinaryWriter(File.Create(sChemin)))
            {
                w.Write(0x002A4949); // "II*\0"
                w.Write(8);
                for (int p = 0; p < largeurs.Length; p++)
                {
                    int iTaille = largeurs[p] * 10, iDonnees = (int)w.BaseStream.Position + 2 + 8 * 12 + 4;
                    w.Write((short)8);
                    // largeur, hauteur, bits, photométrie, position des pixels, échantillons, lignes par bande, taille
                    foreach (var (iTag, iValeur) in new[] { (256, largeurs[p]), (257, 10), (258, 8), (262, 1), (273, iDonnees), (277, 1), (278, 10), (279, iTaille) })
                    {
                        w.Write((short)iTag);
                        w.Write((short)4); // LONG
                        w.Write(1);
                        w.Write(iValeur);
                    }
                    w.Write(p + 1 < largeurs.Length ? iDonnees + iTaille : 0);
                    w.Write(new byte[iTaille]);
                }
            }
        }
    }
}
