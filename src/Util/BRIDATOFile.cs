using System;
using System.IO;

namespace BRIDATO.Util
{
    /// <summary>
    /// Outils sur les fichiers et répertoires temporaires
    /// </summary>
    public static class BRIDATOFile
    {
        /// <summary>
        /// Donne un nouveau fichier temporaire, pas encore créé, avec l'extension demandée
        /// </summary>
        public static FileInfo getFichierTemporaire(string extension = "")
        {
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            return new FileInfo(Path.Combine(getRepertoireTemporaire(), $"BRIDATO_{Guid.NewGuid():N}{extension}"));
        }

        public static string getRepertoireTemporaire()
        {
            return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Remplace les caractères interdits dans un nom de fichier et le coupe à la longueur donnée
        /// </summary>
        public static string valideNomFichier(string sNomFichier, int iLongueurMax)
        {
            return BRIDATOChaine.Gauche(BRIDATOChaine.ValiderNomRepertoire(sNomFichier), iLongueurMax);
        }
    }
}
